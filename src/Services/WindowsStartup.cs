/*
 * Turns launch at user sign-in on or off through a named value in the current user's Run registry
 * key, which holds the running executable's path in quotes. IsRegistered only checks that a string
 * value exists, not which path it names.
 */
using Microsoft.Win32;

namespace XtremLight.Services;

internal sealed class WindowsStartup
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "XtremLight";

    public bool IsRegistered
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunPath, false);
            return key?.GetValue(ValueName) is string;
        }
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunPath, true)!;
        if (!enabled)
        {
            key.DeleteValue(ValueName, false);
            return;
        }
        var fileName = Environment.ProcessPath;
        // Without a known process path, enabling leaves the key unchanged.
        if (string.IsNullOrWhiteSpace(fileName)) return;
        key.SetValue(ValueName, $"\"{fileName}\"");
    }
}
