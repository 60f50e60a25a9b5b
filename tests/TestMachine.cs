using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using XtremLight.Models;
using XtremLight.Services;
using XtremLight.ViewModels;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XtremLight.Tests;

/// <summary>
/// A simulated machine for one test: its own LocalApplicationData (XDG_DATA_HOME) and a screens
/// file for the stand-ins of stubs/ (XTREMLIGHT_SCREENS).
/// </summary>
internal sealed class TestMachine : IDisposable
{
    public const string Internal = "gdi=\\\\.\\DISPLAY1\tbounds=0,0,1920,1080\tprimary=1\tname=Sharp LQ156\tpath=\\\\?\\DISPLAY#SHP14C9#4&1a2b&0&UID8388688#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}\ttech=0x80000000\twmi=DISPLAY\\SHP14C9\\4&1a2b&0&UID8388688_0\twmilevel=40";
    public const string External = "gdi=\\\\.\\DISPLAY2\tbounds=1920,0,2560,1440\tname=DELL U2720Q\tpath=\\\\?\\DISPLAY#DELA0F1#5&2b3c&0&UID4353#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}\ttech=10\tddc=0,60,100";
    public const string Projector = "gdi=\\\\.\\DISPLAY3\tbounds=-1280,0,1280,1024\tname=Projecteur\tpath=\\\\?\\DISPLAY#ABC0001#6&3c4d&0&UID5000#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}\ttech=5";
    public const string InternalId = "DISPLAY\\SHP14C9\\4&1a2b&0&UID8388688_0";
    public const string ExternalId = "\\\\?\\DISPLAY#DELA0F1#5&2b3c&0&UID4353#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}";
    public static readonly PixelRect ExternalBounds = new(1920, 0, 2560, 1440);
    public static readonly PixelRect ProjectorBounds = new(-1280, 0, 1280, 1024);

    private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "machines");

    /// <summary>AppTrace fixes its file at first use: the root of the whole run.</summary>
    public static readonly string TraceFile = Path.Combine(Root, "XtremLight", "logs", "trace.log");

    [ModuleInitializer]
    internal static void StartRun()
    {
        // Each run starts from nothing; GetFolderPath gives "" for a folder that does not exist yet.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        RuntimeHelpers.RunClassConstructor(typeof(AppTrace).TypeHandle);
    }

    public TestMachine(params string[] screens)
    {
        Data = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Data);
        ScreensFile = Path.Combine(Data, "screens.txt");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("XTREMLIGHT_SCREENS", ScreensFile);
        // The native stand-in reads the process environment, which .NET does not write through.
        setenv("XTREMLIGHT_SCREENS", ScreensFile, 1);
        File.WriteAllLines(ScreensFile, screens);
    }

    public string Data { get; }
    public string ScreensFile { get; }
    public string SettingsFile => Path.Combine(Data, "XtremLight", "settings.json");
    public string ErrorLog => Path.Combine(Data, "XtremLight", "logs", "xtrem-light.log");

    private readonly List<MainViewModel> _launched = [];

    /// <summary>What MainWindow does once loaded: the clock, then the first reading.</summary>
    public async Task<MainViewModel> Launch()
    {
        var viewModel = NewViewModel();
        _launched.Add(viewModel);
        viewModel.AttachUi(DispatcherQueue.GetForCurrentThread());
        await viewModel.InitializeAsync();
        return viewModel;
    }

    /// <summary>Quits every launched app, as the tray's "Quitter" does.</summary>
    public void Dispose()
    {
        foreach (var viewModel in _launched) viewModel.Shutdown();
    }

    public LightSettings Saved() => new LightSettingsStore().Load();

    /// <summary>The view model as src/AppHost.cs composes it, with the file logger.</summary>
    public MainViewModel NewViewModel()
    {
        var logs = LoggerFactory.Create(builder =>
        {
            builder.ClearProviders();
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddProvider(new AppFileLogProvider(ErrorLog));
        });
        return new MainViewModel(new DisplayCatalog(), new ShadeOverlay(), new LightSettingsStore(),
            new WindowsStartup(), logs.CreateLogger<MainViewModel>());
    }

    /// <summary>A field of the screen line that holds <paramref name="marker"/>, as a person reads it.</summary>
    public string? Field(string marker, string key) => File.ReadAllLines(ScreensFile)
        .Where(line => line.Contains(marker, StringComparison.Ordinal))
        .SelectMany(line => line.Split('\t'))
        .FirstOrDefault(item => item.StartsWith(key + "=", StringComparison.Ordinal))?[(key.Length + 1)..];

    public int? DdcLevel(string gdi) => Field("gdi=" + gdi, "ddc") is { } ddc ? int.Parse(ddc.Split(',')[1]) : null;

    public int? WmiLevel() => Field("wmi=", "wmilevel") is { } level ? int.Parse(level) : null;

    /// <summary>The alpha of the shown veil over <paramref name="bounds"/>, or null when none is shown.</summary>
    public int? VeilAlpha(PixelRect bounds)
    {
        var path = ScreensFile + ".veils";
        if (!File.Exists(path)) return null;
        var wanted = $"bounds={bounds.X},{bounds.Y},{bounds.Width},{bounds.Height}";
        var line = File.ReadAllLines(path).LastOrDefault(item => item.Contains(wanted + "\t", StringComparison.Ordinal) && item.EndsWith("shown=1", StringComparison.Ordinal));
        return line is null ? null : int.Parse(line.Split('\t')[2]["alpha=".Length..]);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>Waits, for a bounded time, for a result that a background push brings.</summary>
    public static async Task Until(Func<bool> seen, int seconds = 5)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!seen())
        {
            if (DateTime.UtcNow > deadline) Assert.Fail($"Résultat attendu non vu en {seconds} s.");
            await Task.Delay(20);
        }
    }
}
