/*
 * Stand-in for the System.Management package (WMI), whose real classes only throw off Windows.
 * It answers the root\wmi queries of src/Services/InternalPanelBridge.cs from the screens file
 * that stubs/native/windows.c describes (XTREMLIGHT_SCREENS): each line with a wmi= field is an
 * instance of WmiMonitorBrightness (CurrentBrightness from wmilevel=), WmiMonitorBrightnessMethods
 * (WmiSetBrightness writes wmilevel= back), WmiMonitorID (UserFriendlyName from name=) and
 * WmiMonitorConnectionParams (VideoOutputTechnology from tech=). Only the members the project calls.
 */
using System.Collections;
using System.Globalization;

namespace System.Management;

public class ManagementException(string message) : Exception(message);

public sealed class InvokeMethodOptions;

public sealed class PropertyData(object? value)
{
    public object? Value { get; } = value;
}

public sealed class PropertyDataCollection(Dictionary<string, object?> values)
{
    public PropertyData? this[string name] => values.TryGetValue(name, out var value) ? new PropertyData(value) : null;
}

public class ManagementBaseObject : IDisposable
{
    internal readonly Dictionary<string, object?> Values = new(StringComparer.OrdinalIgnoreCase);

    public PropertyDataCollection Properties => new(Values);

    public object? this[string name]
    {
        get => Values.GetValueOrDefault(name);
        set => Values[name] = value;
    }

    public void Dispose()
    {
    }
}

public sealed class ManagementObject : ManagementBaseObject
{
    public ManagementBaseObject GetMethodParameters(string method) => new();

    public ManagementBaseObject? InvokeMethod(string method, ManagementBaseObject parameters, InvokeMethodOptions? options)
    {
        if (method != "WmiSetBrightness") throw new ManagementException("Méthode inconnue " + method);
        var instance = (string)Values["InstanceName"]!;
        var path = Environment.GetEnvironmentVariable("XTREMLIGHT_SCREENS")!;
        var lines = File.ReadAllLines(path).Select(line =>
        {
            var fields = line.Split('\t');
            if (!fields.Contains("wmi=" + instance)) return line;
            // Only the Brightness parameter is read; the Timeout argument of the real
            // WmiSetBrightness method and the options have no effect here.
            var level = "wmilevel=" + Convert.ToByte(parameters["Brightness"], CultureInfo.InvariantCulture);
            return string.Join('\t', fields.Where(item => !item.StartsWith("wmilevel=", StringComparison.Ordinal)).Append(level));
        });
        File.WriteAllLines(path, lines.ToArray());
        return null;
    }
}

public sealed class ManagementObjectCollection(List<ManagementObject> rows) : IEnumerable, IDisposable
{
    public IEnumerator GetEnumerator() => rows.GetEnumerator();

    public void Dispose()
    {
    }
}

public sealed class ManagementObjectSearcher(string scope, string query) : IDisposable
{
    public ManagementObjectCollection Get()
    {
        // Only the last word of the query is used, as the class name; the real searcher runs the
        // whole WQL statement, so a WHERE clause is ignored here and every wmi= line becomes a
        // row.
        var wanted = query[(query.LastIndexOf(' ') + 1)..];
        if (scope != "\\\\.\\root\\wmi" || wanted is not ("WmiMonitorBrightness" or "WmiMonitorBrightnessMethods" or "WmiMonitorID" or "WmiMonitorConnectionParams"))
        {
            throw new ManagementException("Classe invalide " + query);
        }
        var path = Environment.GetEnvironmentVariable("XTREMLIGHT_SCREENS");
        var rows = new List<ManagementObject>();
        foreach (var line in path != null && File.Exists(path) ? File.ReadAllLines(path) : [])
        {
            var fields = line.Split('\t').Select(item => item.Split('=', 2)).Where(item => item.Length == 2)
                .GroupBy(item => item[0]).ToDictionary(group => group.Key, group => group.First()[1]);
            if (line.StartsWith('#') || !fields.TryGetValue("wmi", out var instance)) continue;
            var row = new ManagementObject();
            row.Values["InstanceName"] = instance;
            if (wanted == "WmiMonitorBrightness")
                row.Values["CurrentBrightness"] = byte.Parse(fields.GetValueOrDefault("wmilevel", "0"), CultureInfo.InvariantCulture);
            if (wanted == "WmiMonitorID")
                row.Values["UserFriendlyName"] = fields.GetValueOrDefault("name", "").Select(code => (ushort)code).Append((ushort)0).ToArray();
            if (wanted == "WmiMonitorConnectionParams" && fields.TryGetValue("tech", out var technology))
                row.Values["VideoOutputTechnology"] = Convert.ToUInt32(technology, technology.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? 16 : 10);
            rows.Add(row);
        }
        return new ManagementObjectCollection(rows);
    }

    public void Dispose()
    {
    }
}
