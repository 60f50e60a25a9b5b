/*
 * Exercises modes through the view model. A built-in mode sets the group to its level and every
 * screen to 100, and user modes are created from drafts, clamped, applied, edited and deleted,
 * with each change checked on the screens file and in the saved settings. Two fallbacks are also
 * checked: an unknown saved mode, and a mode that lists no screens.
 */
using XtremLight.Models;
using XtremLight.ViewModels;
using static XtremLight.Tests.TestMachine;

namespace XtremLight.Tests;

/// <summary>Jobs 7 and 8: built-in modes and the user's own modes.</summary>
public class ModeJobTests
{
    [Fact]
    public async Task BuiltInModeSetsTheGroupAndEveryScreenToFull()
    {
        using var machine = new TestMachine(Internal, External);
        var app = await machine.Launch();
        await app.ApplyModeAsync("film");
        Assert.Equal((35d, "35 %", "Film", "\uE8B2"), (app.GroupLevel, app.GroupText, app.ModeName, app.ModeGlyph));
        Assert.All(app.Panels, item => Assert.Equal(100, item.Level));
        // Film's group of 35 times each screen's 100 gives 35 on both the monitor and the panel.
        Assert.Equal((35, 35), (machine.DdcLevel(@"\\.\DISPLAY2"), machine.WmiLevel()));
        Assert.Equal("film", machine.Saved().ActiveMode);

        // Switching to the custom id changes the shown name and glyph back to the custom ones.
        await app.ApplyModeAsync(MainViewModel.CustomModeId);
        Assert.Equal(("Personnalisé", "\uE706"), (app.ModeName, app.ModeGlyph));
    }

    [Fact]
    public async Task UserModeIsAddedAppliedEditedAndDeleted()
    {
        using var machine = new TestMachine(Internal, External);
        var app = await machine.Launch();
        var draft = app.NewModeDraft();
        Assert.Equal(100, draft.Group);
        // A new draft starts at group 100 and lists the screens by hardware name, in panel order.
        Assert.Equal(["Sharp LQ156", "DELL U2720Q"], draft.Screens.Select(item => item.Title));
        await app.AddDefinedModeAsync(new ModeDraft
        {
            Name = " Soirée ", Group = 150,
            Screens = [Screen(InternalId, -5), Screen(ExternalId, 50)],
        });
        var mode = app.Modes.Single(item => item.IsUser);
        // The name is trimmed and group 150 is capped to 100, while the screen level of -5 becomes
        // 0.
        Assert.Equal(("Soirée", 100), (mode.Name, mode.Level));
        Assert.Equal("Soirée", app.ModeName);
        // Group 100 times the screen levels 0 and 50 gives 0 on the panel and 50 on the monitor.
        Assert.Equal((0, 50), (machine.WmiLevel(), machine.DdcLevel(@"\\.\DISPLAY2")));

        // A user mode id is "user:" followed by the preset's Guid.
        var id = Guid.Parse(mode.Id["user:".Length..]);
        var edit = app.ModeDraftFor(id)!;
        Assert.Equal([0, 50], edit.Screens.Select(item => item.Level));
        await app.UpdateDefinedModeAsync(id, new ModeDraft { Name = "Soir", Group = 60, Screens = [edit.Screens[0], Screen(ExternalId, 80)] });
        // Group 60 times the monitor's 80 gives 48.
        Assert.Equal(("Soir", 48), (app.ModeName, machine.DdcLevel(@"\\.\DISPLAY2")));
        Assert.Equal("Soir", machine.Saved().UserPresets.Single().Name);

        app.DeleteUserPreset(id);
        Assert.DoesNotContain(app.Modes, item => item.IsUser);
        Assert.Equal("Personnalisé", app.ModeName);
        Assert.Empty(machine.Saved().UserPresets);
    }

    [Fact]
    public async Task UserModeRules()
    {
        using var machine = new TestMachine(Internal, External);
        var kept = new UserPreset { Name = "Lecture douce", Level = 50, Screens = [new() { Id = ExternalId, Level = 50 }, new() { Id = "DISPLAY\\ABSENT", Level = 30 }] };
        var bare = new UserPreset { Name = "Tout", Level = 80 };
        // The active mode names a user preset that is not among the saved ones, so the launch has
        // to fall back.
        var settings = new LightSettings { GroupLevel = 50, ActiveMode = "user:" + Guid.NewGuid(), UserPresets = [kept, bare] };
        new Services.LightSettingsStore().Save(settings);
        var app = await machine.Launch();

        // An unknown saved mode falls back to the built-in mode of the group's level.
        Assert.Equal("Lecture", app.ModeName);

        // A blank name is refused.
        await app.AddDefinedModeAsync(new ModeDraft { Name = "   ", Group = 40 });
        // Eight modes shows that the blank-named draft added nothing.
        Assert.Equal(8, app.Modes.Count);

        // A mode without screens brings every screen back to 100 %.
        app.Panels[1].Level = 20;
        // Group 50 times the monitor's 20 gives 10.
        await Until(() => machine.DdcLevel(@"\\.\DISPLAY2") == 10);
        await app.ApplyModeAsync("user:" + bare.Id);
        Assert.All(app.Panels, item => Assert.Equal(100, item.Level));
        // With no screens in the preset, its group of 80 times 100 gives 80 on the monitor.
        Assert.Equal(80, machine.DdcLevel(@"\\.\DISPLAY2"));

        // Editing a mode keeps the saved screens that are not shown.
        var edit = app.ModeDraftFor(kept.Id)!;
        await app.UpdateDefinedModeAsync(kept.Id, new ModeDraft { Name = "Douce", Group = edit.Group, Screens = edit.Screens });
        var saved = machine.Saved().UserPresets.Single(item => item.Id == kept.Id);
        // The internal panel, shown in the draft at 100, is saved with that level, and the absent
        // screen keeps its saved 30 even though the draft never showed it.
        Assert.Equal([(InternalId, 100), (ExternalId, 50), ("DISPLAY\\ABSENT", 30)], saved.Screens.Select(item => (item.Id, item.Level)));
    }

    /// <summary>
    /// Builds a draft screen entry with an empty title.
    /// </summary>
    private static ModeScreenDraft Screen(string id, int level) => new() { Id = id, Title = "", Level = level };
}
