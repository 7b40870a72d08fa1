using System.Reactive.Concurrency;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared;

public static class Schedulers
{
    public static IScheduler TaskPool => TaskPoolScheduler.Default;
}

public static class JsonExtensions
{
    public static string ToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);
}
