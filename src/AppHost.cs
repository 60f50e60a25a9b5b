/*
 * Builds the app's dependency injection container. Logging is cleared of default providers and
 * sent to a single file provider at Information level and above. Every service, the view model and
 * the main window are registered as singletons. MainViewModel uses a factory that resolves its
 * five dependencies from this same container, so it shares their single instances.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using XtremLight.Services;
using XtremLight.ViewModels;

namespace XtremLight;

internal static class AppHost
{
    public static IServiceProvider Build()
    {
        // This method only builds the log file path; nothing here creates the directory.
        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XtremLight", "logs");
        var services = new ServiceCollection();
        services.AddLogging(builder =>
        {
            builder.ClearProviders();
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddProvider(new AppFileLogProvider(Path.Combine(logDir, "xtrem-light.log")));
        });
        services.AddSingleton<DisplayCatalog>();
        services.AddSingleton<ShadeOverlay>();
        services.AddSingleton<LightSettingsStore>();
        services.AddSingleton<WindowsStartup>();
        services.AddSingleton(sp => new MainViewModel(
            sp.GetRequiredService<DisplayCatalog>(),
            sp.GetRequiredService<ShadeOverlay>(),
            sp.GetRequiredService<LightSettingsStore>(),
            sp.GetRequiredService<WindowsStartup>(),
            sp.GetRequiredService<ILogger<MainViewModel>>()));
        services.AddSingleton<MainWindow>();
        // Singletons are created on first request from the returned provider, not when it is
        // built.
        return services.BuildServiceProvider();
    }
}
