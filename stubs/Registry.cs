/*
 * Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), whose real
 * classes only throw off Windows. It keeps in memory, for the life of the process, the values that
 * src/Services/WindowsStartup.cs gives it. Only the members the project calls.
 */
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
}

public sealed class RegistryKey(string name) : IDisposable
{
    private static readonly Dictionary<string, Dictionary<string, object>> Keys = new(StringComparer.OrdinalIgnoreCase);

    public RegistryKey? OpenSubKey(string path, bool writable)
    {
        lock (Keys) return Keys.ContainsKey(name + "\\" + path) ? new RegistryKey(name + "\\" + path) : null;
    }

    public RegistryKey CreateSubKey(string path, bool writable)
    {
        lock (Keys) Keys.TryAdd(name + "\\" + path, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        return new RegistryKey(name + "\\" + path);
    }

    public object? GetValue(string value)
    {
        lock (Keys) return Keys.TryGetValue(name, out var values) ? values.GetValueOrDefault(value) : null;
    }

    public void SetValue(string value, object data)
    {
        lock (Keys) Keys[name][value] = data;
    }

    public void DeleteValue(string value, bool throwOnMissingValue)
    {
        lock (Keys)
        {
            if (!Keys[name].Remove(value) && throwOnMissingValue) throw new ArgumentException("Valeur absente : " + value);
        }
    }

    public void Dispose()
    {
    }
}
