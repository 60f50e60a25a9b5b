using System.Reflection;
using Microsoft.UI.Dispatching;
using XtremLight.Models;
using XtremLight.ViewModels;
using static XtremLight.Tests.TestMachine;

namespace XtremLight.Tests;

/// <summary>Jobs 9 and 10: the schedules and the clock that applies them.</summary>
public class ScheduleJobTests
{
    [Fact]
    public async Task SchedulesAreListedEditedAndRemoved()
    {
        using var machine = new TestMachine(External);
        var app = await machine.Launch();
        Assert.True(app.NoSchedules);

        var evening = new LightSchedule { Name = "Soir", Hour = 21, Minute = 5, Days = [1, 5], Level = 40, Enabled = false };
        app.AddOrReplaceSchedule(evening);
        Assert.False(app.NoSchedules);
        Assert.Equal("Soir · 21:05 · lun, ven · 40 % · groupe", app.Schedules.Single().Summary);

        app.AddOrReplaceSchedule(new LightSchedule { Id = evening.Id, Name = "Matin", Hour = 7, Days = [0, 6], Level = 80, WholeGroup = false, PanelIds = [ExternalId], Enabled = false });
        Assert.Equal("Matin · 07:00 · sam, dim · 80 % · 1 écran(s)", app.Schedules.Single().Summary);
        Assert.Equal("Matin", machine.Saved().Schedules.Single().Name);

        app.RemoveSchedule(evening.Id);
        Assert.True(app.NoSchedules);
        Assert.Empty(machine.Saved().Schedules);
    }

    [Fact]
    public async Task ClockAppliesTheMostRecentDueScheduleOnce()
    {
        // Keeps the minute from turning while the schedules are set up.
        while (DateTime.Now.Second > 45) await Task.Delay(500);
        using var machine = new TestMachine(Internal, External);
        var app = await machine.Launch();
        var now = DateTime.Now;
        LightSchedule At(string name, DateTime moment, int level, bool enabled = true) =>
            new() { Name = name, Hour = moment.Hour, Minute = moment.Minute, Level = level, Enabled = enabled };

        // An empty day list means every day; a schedule for tomorrow only was last due six days ago.
        app.AddOrReplaceSchedule(At("Avant", now.AddHours(-2), 30));
        app.AddOrReplaceSchedule(At("Récent", now.AddHours(-1), 45));
        var tomorrow = At("Demain", now.AddMinutes(-30), 10);
        tomorrow.Days = [(int)now.AddDays(1).DayOfWeek];
        app.AddOrReplaceSchedule(tomorrow);
        app.AddOrReplaceSchedule(At("Éteint", now.AddMinutes(-1), 90, enabled: false));
        var soon = At("Bientôt", now.AddMinutes(1), 60);
        soon.WholeGroup = false;
        soon.PanelIds = [ExternalId];
        app.AddOrReplaceSchedule(soon);
        await Until(() => app.StatusText == "Récent · 45 %." && machine.WmiLevel() == 18);
        Assert.Equal((45d, "Personnalisé"), (app.GroupLevel, app.ModeName));

        // Switching a row on applies it when it is now the most recent.
        app.Schedules.Single(row => row.Summary.StartsWith("Éteint")).Enabled = true;
        await Until(() => app.StatusText == "Éteint · 90 %." && machine.DdcLevel(@"\\.\DISPLAY2") == 54);

        // The clock, faster than its 20 s, leaves an applied schedule alone.
        var clock = (DispatcherQueueTimer)typeof(MainViewModel).GetField("_clock", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!;
        clock.Interval = TimeSpan.FromMilliseconds(100);
        clock.Start();
        app.GroupLevel = 80;
        await Task.Delay(500);
        Assert.Equal((80d, "Éteint · 90 %."), (app.GroupLevel, app.StatusText));

        // At the next minute the clock applies the schedule that has just come due, to its screen.
        await Until(() => app.StatusText == "Bientôt · 60 %.", seconds: 80);
        Assert.Equal((60d, 80d), (app.Panels[1].Level, app.GroupLevel));
        await Until(() => machine.DdcLevel(@"\\.\DISPLAY2") == 48);
    }
}
