namespace Oblatix.ManicTime.Shared.TimeProviders;

public sealed class Clock(TimeProvider timeProvider)
{
    public static Clock System { get; } = new(TimeProvider.System);

    public DateTime DateTimeNow() => timeProvider.GetLocalNow().DateTime;
}
