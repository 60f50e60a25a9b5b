/*
 * Checks screens and sliders end to end: the list and the no-screen message, a screen slider that
 * sets the hardware and veils what the hardware cannot reach, the group slider as a multiplier of
 * the included screens, exclusion, nicknames, refresh and refused writes. Results are read from
 * the screens file and its .veils companion, and Until waits wherever a push runs in the
 * background.
 */
using static XtremLight.Tests.TestMachine;

namespace XtremLight.Tests;

/// <summary>Jobs 2 to 6 and 12: the screens, their sliders, the group, inclusion, names, refresh.</summary>
public class PanelJobTests
{
    [Fact]
    public async Task ScreensAreListedPrimaryFirstOrReportedMissing()
    {
        using var machine = new TestMachine(Projector, External, Internal);
        var app = await machine.Launch();
        // The primary internal panel comes first, even though the projector is listed first in the
        // file.
        Assert.Equal(["Sharp LQ156", "DELL U2720Q", "Projecteur"], app.Panels.Select(item => item.Title));
        // The projector line has neither a wmi= nor a ddc= field, so it is reported as having no
        // hardware available.
        Assert.Equal(["Principal · Écran intégré", "Écran externe", "Écran externe · matériel indisponible"], app.Panels.Select(item => item.Detail));
        Assert.Equal(["Réel 40 %", "Réel 60 %", "Réel 70 %"], app.Panels.Select(item => item.EffectiveText));
        Assert.False(app.StatusOpen);

        using var empty = new TestMachine();
        var none = await empty.Launch();
        Assert.Empty(none.Panels);
        Assert.Equal(("Aucun écran détecté.", true, true), (none.StatusText, none.StatusIsError, none.StatusOpen));
    }

    [Fact]
    public async Task ScreenSliderWritesTheHardwareAndVeilsTheRest()
    {
        using var machine = new TestMachine(Internal, External, Projector);
        var app = await machine.Launch();
        app.Panels[0].Level = 25;
        app.Panels[2].Level = 50;
        // The projector has no hardware route, so its level of 50 is drawn as a veil of alpha 105.
        await Until(() => machine.WmiLevel() == 25 && machine.VeilAlpha(ProjectorBounds) == 105);

        // Group 50 × 81 = 40,5 %: the monitor takes 41 and the veil darkens the rest.
        app.GroupLevel = 50;
        // Group 50 times the monitor's 60 gives 30.
        await Until(() => machine.DdcLevel(@"\\.\DISPLAY2") == 30);
        app.Panels[1].Level = 81;
        // A level of 40.5 splits into 41 on the monitor plus a veil of alpha 3, as
        // BrightnessMix.Split gives.
        await Until(() => machine.DdcLevel(@"\\.\DISPLAY2") == 41 && machine.VeilAlpha(ExternalBounds) == 3);
        Assert.Equal("Réel 40,5 %", app.Panels[1].EffectiveText);
        await Until(() => machine.Saved().Panels.GetValueOrDefault(ExternalId)?.OwnLevel == 81);
        Assert.False(app.StatusIsError);
    }

    [Fact]
    public async Task GroupSliderMultipliesEveryIncludedScreenAndLeavesTheMode()
    {
        using var machine = new TestMachine(Internal, External, Projector);
        var app = await machine.Launch();
        await app.ApplyModeAsync("bureau");
        app.GroupLevel = 50;
        Assert.Equal(("50 %", "Personnalisé"), (app.GroupText, app.ModeName));
        // The mode left every screen at 100, so group 50 gives 50 everywhere, and the projector
        // shows its 50 as a veil of alpha 105.
        await Until(() => machine.DdcLevel(@"\\.\DISPLAY2") == 50 && machine.WmiLevel() == 50 && machine.VeilAlpha(ProjectorBounds) == 105);
        Assert.All(app.Panels, item => Assert.Equal("Réel 50 %", item.EffectiveText));
        await Until(() => machine.Saved().GroupLevel == 50);
    }

    [Fact]
    public async Task ExcludedScreenIgnoresTheGroup()
    {
        using var machine = new TestMachine(Internal, External);
        var app = await machine.Launch();
        app.Panels[1].Included = false;
        app.GroupLevel = 50;
        // Only the included panel follows the group: 50 × 40 = 20, while the monitor stays at 60.
        await Until(() => machine.WmiLevel() == 20);
        Assert.Equal(60, machine.DdcLevel(@"\\.\DISPLAY2"));
        Assert.Equal(("Réel 20 %", "Réel 60 %"), (app.Panels[0].EffectiveText, app.Panels[1].EffectiveText));
        await Until(() => machine.Saved().Panels.GetValueOrDefault(ExternalId)?.Included == false);
    }

    [Fact]
    public async Task RenamedScreenShowsItsNicknameAndKeepsIt()
    {
        using var machine = new TestMachine(Internal, External);
        var app = await machine.Launch();
        app.RememberNickname(app.Panels[1], "Gauche");
        // The nickname becomes the title, and the hardware name moves to the detail line.
        Assert.Equal(("Gauche", "DELL U2720Q"), (app.Panels[1].Title, app.Panels[1].Detail));
        Assert.Equal("Gauche", machine.Saved().Panels[ExternalId].Nickname);
    }

    [Fact]
    public async Task RefreshReadsTheScreensAgainAndPushesTheirLevels()
    {
        using var machine = new TestMachine(External);
        var app = await machine.Launch();
        app.Panels[0].Level = 45;
        await Until(() => machine.DdcLevel(@"\\.\DISPLAY2") == 45);

        // Someone turns the monitor up by hand and plugs in a projector.
        File.WriteAllLines(machine.ScreensFile, [External.Replace("ddc=0,60,100", "ddc=0,90,100"), Projector]);
        var busy = new List<bool>();
        app.PropertyChanged += (_, args) => { if (args.PropertyName == "CanRefresh") busy.Add(app.CanRefresh); };
        await app.RefreshAsync();

        Assert.Equal(["DELL U2720Q", "Projecteur"], app.Panels.Select(item => item.Title));
        // Refresh pushes the level the app holds, 45, over the 90 set by hand.
        Assert.Equal(45, machine.DdcLevel(@"\\.\DISPLAY2"));
        // The new projector's level of 70 is drawn as a veil of alpha 63.
        Assert.Equal(63, machine.VeilAlpha(ProjectorBounds));
        // CanRefresh turns false while the refresh runs and true again once it ends.
        Assert.Equal([false, true], busy);
    }

    [Fact]
    public async Task RefusedWriteAndGroupAtZeroAreHandled()
    {
        using var machine = new TestMachine(Internal, External);
        var app = await machine.Launch();

        // Group at 0: the included screens go to 0 and their own level is drawn by the veil.
        app.GroupLevel = 0;
        // The monitor's own level of 60 gives a veil of alpha 84.
        await Until(() => machine.DdcLevel(@"\\.\DISPLAY2") == 0 && machine.VeilAlpha(ExternalBounds) == 84);
        Assert.Equal(0, machine.WmiLevel());

        // The monitor stops answering DDC/CI.
        File.WriteAllLines(machine.ScreensFile, [Internal, External.Replace("\tddc=0,60,100", "")]);
        app.Panels[1].Level = 70;
        // The refused write surfaces as an open error status.
        await Until(() => app.StatusOpen);
        Assert.Equal(("Un écran n'a pas accepté le niveau demandé.", true), (app.StatusText, app.StatusIsError));
    }
}
