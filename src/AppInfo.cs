/*
 * Holds the version and product name as compile-time constants.
 */
namespace XtremLight;

internal static class AppInfo
{
    public const string Version = "0.2.11";
    public const string ProductName = "Xtrem Light";
}
