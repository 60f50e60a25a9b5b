/*
 * Round-trips LightSettings through LightSettingsStore on disk. Every kind of field written by
 * Save is read back by a fresh store's Load, and a missing or unparsable file gives the defaults
 * instead of an error.
 */
using XtremLight.Models;
using XtremLight.Services;

namespace XtremLight.Tests;

public class LightSettingsStoreTests
{
    [Fact]
    public void SavedSettingsAreReadBack()
    {
        // A new TestMachine points the app data folder at a fresh empty directory, so no settings
        // file exists yet.
        var machine = new TestMachine();
        var store = new LightSettingsStore();
        Assert.False(store.Exists);
        var settings = new LightSettings { GroupLevel = 35, ActiveMode = "film", StartWithWindows = true };
        settings.Panels["écran"] = new PanelPreference { Nickname = "Bureau", Included = false, OwnLevel = 80 };
        settings.Schedules.Add(new LightSchedule { Name = "Soir", Hour = 21, Days = [1, 5] });
        settings.UserPresets.Add(new UserPreset { Name = "Lecture douce", Level = 45, Screens = [new() { Id = "écran", Level = 90 }] });
        store.Save(settings);

        // A separate store instance does the reading, so the values have to come from the file.
        var read = new LightSettingsStore().Load();
        Assert.True(File.Exists(machine.SettingsFile));
        Assert.Equal((35, "film", true), (read.GroupLevel, read.ActiveMode, read.StartWithWindows));
        Assert.Equal(("Bureau", false, 80), (read.Panels["écran"].Nickname, read.Panels["écran"].Included, read.Panels["écran"].OwnLevel));
        Assert.Equal(("Soir", 21), (read.Schedules[0].Name, read.Schedules[0].Hour));
        Assert.Equal([1, 5], read.Schedules[0].Days);
        Assert.Equal(("Lecture douce", 45, 90), (read.UserPresets[0].Name, read.UserPresets[0].Level, read.UserPresets[0].Screens[0].Level));
    }

    [Fact]
    public void MissingOrBrokenFileGivesDefaults()
    {
        var machine = new TestMachine();
        // With no file at all, Load gives a group level of 70.
        Assert.Equal(70, new LightSettingsStore().Load().GroupLevel);
        File.WriteAllText(machine.SettingsFile, "{ pas du json");
        var read = new LightSettingsStore().Load();
        Assert.Equal((70, 0, 0), (read.GroupLevel, read.Panels.Count, read.Schedules.Count));
    }
}
