using System.Collections.Concurrent;
using System.Reflection;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// Finds the UI request type by name among the types of the loaded assemblies that carry
/// [UiRequest]; null when none.
/// </summary>
public class RequestTypeCache
{
    private readonly ConcurrentDictionary<string, Type?> _types = new();

    public Type? GetType(string requestName)
        => _types.GetOrAdd(requestName, name => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(GetLoadableTypes)
            .FirstOrDefault(t => t.Name == name && t.GetCustomAttribute<UiRequestAttribute>(false) != null));

    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.OfType<Type>();
        }
    }
}
