/*
 * Calls DisplayCatalog and ShadeOverlay directly, without the view model. Reload lists each screen
 * with its id, route, level and flags taken from the screens file, TrySetHardware writes through
 * WMI or DDC/CI and succeeds only where a route exists, and the overlay turns a level into a veil
 * alpha.
 */
using XtremLight.Models;
using XtremLight.Services;

namespace XtremLight.Tests;

public class ScreenTests
{
    [Fact]
    public void ReloadListsEachScreenWithItsRouteAndLevelPrimaryFirst()
    {
        // The machine is built only to write the screens file and set the environment variables.
        new TestMachine(TestMachine.Projector, TestMachine.External, TestMachine.Internal);
        using var catalog = new DisplayCatalog();
        var screens = catalog.Reload();

        Assert.Equal(["Sharp LQ156", "DELL U2720Q", "Projecteur"], screens.Select(item => item.HardwareName));
        // The internal panel's id is its WMI instance name, and the monitor's id and the start of
        // the projector's are their device paths.
        Assert.Equal([TestMachine.InternalId, TestMachine.ExternalId], screens.Take(2).Select(item => item.Id));
        Assert.StartsWith("\\\\?\\DISPLAY#ABC0001", screens[2].Id);
        Assert.Equal([PanelRoute.InternalPanel, PanelRoute.ExternalSignal, PanelRoute.None], screens.Select(item => item.Route));
        Assert.Equal([40, 60, 70], screens.Select(item => item.Level));
        Assert.Equal([true, false, false], screens.Select(item => item.IsInternal));
        Assert.Equal([true, false, false], screens.Select(item => item.IsPrimary));
        Assert.Equal(TestMachine.ProjectorBounds, screens[2].Bounds);
    }

    [Fact]
    public void HardwareWritesReachTheScreenAndAreReadAgain()
    {
        var machine = new TestMachine(TestMachine.Internal, TestMachine.External.Replace("ddc=0,60,100", "ddc=10,60,210"), TestMachine.Projector);
        using var catalog = new DisplayCatalog();
        var screens = catalog.Reload();

        Assert.True(catalog.TrySetHardware(TestMachine.InternalId, 55));
        Assert.True(catalog.TrySetHardware(TestMachine.ExternalId, 30));
        // The projector has no route and "inconnu" matches no screen, so both give false.
        Assert.False(catalog.TrySetHardware(screens[2].Id, 50));
        Assert.False(catalog.TrySetHardware("inconnu", 50));

        Assert.Equal(55, machine.WmiLevel());
        // 30 % of the range 10..210.
        Assert.Equal(70, machine.DdcLevel(@"\\.\DISPLAY2"));
        // 10 + 0.3 × 200 = 70, and Reload converts 70 within 10..210 back to 30.
        Assert.Equal([55, 30, 70], catalog.Reload().Select(item => item.Level));
    }

    [Fact]
    public void VeilShowsTheLevelsAlphaAndHidesAtFull()
    {
        var machine = new TestMachine(TestMachine.Projector);
        using var shade = new ShadeOverlay();
        shade.ShowLevel("p", TestMachine.ProjectorBounds, 50);
        Assert.Equal(105, machine.VeilAlpha(TestMachine.ProjectorBounds));
        shade.ShowGap("p", TestMachine.ProjectorBounds, 3);
        // ShowGap draws the alpha it is given unchanged.
        Assert.Equal(3, machine.VeilAlpha(TestMachine.ProjectorBounds));
        shade.ShowLevel("p", TestMachine.ProjectorBounds, 100);
        Assert.Null(machine.VeilAlpha(TestMachine.ProjectorBounds));
        // Unusable bounds draw nothing.
        shade.ShowLevel("q", new PixelRect(0, 0, 1920, 10), 20);
        Assert.Null(machine.VeilAlpha(new PixelRect(0, 0, 1920, 10)));
    }
}
