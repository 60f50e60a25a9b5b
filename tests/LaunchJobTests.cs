/*
 * Drives whole launches of the app through TestMachine to check three things across restarts: the
 * start-with-Windows switch against the current user's Run value, the settings and levels that a
 * second launch restores and pushes to the screens, and the error and trace logs. Each test waits
 * with Until for background pushes and saves before it asserts on the screens file or on the saved
 * settings.
 */
using Microsoft.Win32;
using XtremLight.Models;
using XtremLight.Services;
using XtremLight.ViewModels;
using static XtremLight.Tests.TestMachine;

namespace XtremLight.Tests;

/// <summary>Jobs 11, 13 and 15: start with Windows, settings kept across launches, logs.</summary>
public class LaunchJobTests
{
    /// <summary>
    /// Reads the value named XtremLight under the current user's Run key; this gives null when
    /// either the key or the value is absent.
    /// </summary>
    private static string? RunValue() =>
        (string?)Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false)?.GetValue("XtremLight");

    [Fact]
    public async Task StartWithWindowsSwitchesTheRunValueAndIsReappliedAtLaunch()
    {
        // Clears any Run value left from earlier in the process, so the test starts from a known
        // state.
        new WindowsStartup().SetEnabled(false);
        using var machine = new TestMachine(External);
        var app = await machine.Launch();
        app.StartWithWindows = true;
        // The Run value holds the path of the running executable, wrapped in quotes.
        Assert.Equal(($"\"{Environment.ProcessPath}\"", "L'application démarrera avec Windows."), (RunValue(), app.StatusText));
        app.StartWithWindows = false;
        Assert.Equal(((string?)null, "Démarrage avec Windows retiré."), (RunValue(), app.StatusText));

        app.StartWithWindows = true;
        // The value is removed behind the app's back; the next launch writes it again.
        new WindowsStartup().SetEnabled(false);
        var again = await machine.Launch();
        Assert.True(again.StartWithWindows);
        Assert.NotNull(RunValue());
        // Reapplying the saved switch at launch leaves the status message closed.
        Assert.False(again.StatusOpen);
        // Removes the Run value again so the tests that follow start without it.
        new WindowsStartup().SetEnabled(false);
    }

    [Fact]
    public async Task RelaunchRestoresAndPushesWhatTheFirstLaunchLeft()
    {
        using var machine = new TestMachine(Internal, External);
        var first = await machine.Launch();
        // First launch: group 100 and the screens keep their levels.
        Assert.Equal((100d, "100 %"), (first.GroupLevel, first.GroupText));
        // At group 100 the screens keep the levels in the screens file: 40 on the panel and 60 on
        // the monitor.
        Assert.Equal((40, 60), (machine.WmiLevel(), machine.DdcLevel(@"\\.\DISPLAY2")));
        Assert.True(File.Exists(machine.SettingsFile));

        await first.AddDefinedModeAsync(new ModeDraft { Name = "Soirée", Group = 80 });
        first.AddOrReplaceSchedule(new LightSchedule { Name = "Soir", Hour = 21, Level = 30, Enabled = false });
        first.RememberNickname(first.Panels[1], "Gauche");
        first.Panels[1].Included = false;
        first.Panels[1].Level = 70;
        first.GroupLevel = 50;
        // Group 50 times the panel's 40 gives 20, while the excluded monitor ignores the group and
        // takes its own 70.
        await Until(() => machine.WmiLevel() == 20 && machine.DdcLevel(@"\\.\DISPLAY2") == 70);
        await Until(() => machine.Saved().GroupLevel == 50 && machine.Saved().Panels[ExternalId].OwnLevel == 70);
        first.Shutdown();

        // Someone turns both screens up before the next launch.
        File.WriteAllLines(machine.ScreensFile, [Internal.Replace("wmilevel=40", "wmilevel=100"), External.Replace("ddc=0,60,100", "ddc=0,100,100")]);
        var second = await machine.Launch();
        // A group changed by hand after a mode was applied shows the custom mode name.
        Assert.Equal((50d, "Personnalisé"), (second.GroupLevel, second.ModeName));
        Assert.Equal(("Gauche", false, 70d), (second.Panels[1].Title, second.Panels[1].Included, second.Panels[1].Level));
        Assert.Contains(second.Modes, mode => mode.Name == "Soirée");
        Assert.Equal("Soir · 21:00 · tous les jours · 30 % · groupe", second.Schedules.Single().Summary);
        Assert.Equal((20, 70), (machine.WmiLevel(), machine.DdcLevel(@"\\.\DISPLAY2")));
    }

    [Fact]
    public async Task ErrorsAndStepsAreLogged()
    {
        using var machine = new TestMachine(External);
        // A folder where settings.json should be: saving fails.
        Directory.CreateDirectory(machine.SettingsFile);
        await machine.Launch();
        // The failed save reaches the error log without stopping the launch, because the trace
        // still records the end of Initialize.
        Assert.Contains("Enregistrement des réglages impossible.", File.ReadAllText(machine.ErrorLog));
        Assert.Contains("Initialize fin", File.ReadAllText(TraceFile));
    }
}
