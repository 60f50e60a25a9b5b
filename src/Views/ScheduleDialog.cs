/*
 * Edits a lighting schedule in a modal form filled from an existing schedule, or from a default
 * one when creating. A Closing handler checks the name, the target and the days, and keeps the
 * dialog open with a message until they are valid. On confirm it builds a new LightSchedule from
 * the control values and reuses the edited schedule's Id and Enabled flag. An empty day list
 * stands for every day, both when the boxes are filled and when the result is built.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using XtremLight.Models;
using XtremLight.ViewModels;

namespace XtremLight.Views;

/// <summary>
/// Dialogue de création et d'édition d'un planning.
///
/// Deux choix distincts dans « qui » : tout le groupe, ou une sélection — et « Tout le groupe »
/// n'est pas une case de plus, c'est l'état dominant : le cocher grise les écrans. On ne peut pas
/// cibler le groupe en même temps que des écrans donnés : ces deux réglages piloteraient le même
/// groupe, et le curseur qui parlerait en dernier l'emporterait en silence sur l'autre.
/// </summary>
internal static class ScheduleDialog
{
    /// <summary>
    /// The order sets the order of the day boxes, and its length of seven is what the result
    /// compares against to detect that every day is checked.
    /// </summary>
    private static readonly (DayOfWeek Day, string Label)[] Week =
    [
        (DayOfWeek.Monday, "Lun"), (DayOfWeek.Tuesday, "Mar"), (DayOfWeek.Wednesday, "Mer"),
        (DayOfWeek.Thursday, "Jeu"), (DayOfWeek.Friday, "Ven"), (DayOfWeek.Saturday, "Sam"), (DayOfWeek.Sunday, "Dim"),
    ];

    public static async Task<LightSchedule?> ShowAsync(
        XamlRoot root, LightSchedule? current, IReadOnlyList<PanelItem> panels)
    {
        // A default schedule stands in on creation, so every later read of editing works without
        // null checks.
        var editing = current ?? new LightSchedule();

        var name = new TextBox { Header = "Nom", Text = editing.Name };
        var hour = new NumberBox { Header = "Heure", Minimum = 0, Maximum = 23, Value = editing.Hour, SmallChange = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        var minute = new NumberBox { Header = "Minute", Minimum = 0, Maximum = 59, Value = editing.Minute, SmallChange = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        var level = new Slider { Header = "Luminosité", Minimum = 0, Maximum = 100, StepFrequency = 1, Value = editing.Level };

        var explain = new TextBlock
        {
            Text = "Tout le groupe règle le curseur du groupe. Une sélection règle le curseur de ces écrans. Le niveau réel reste le produit des deux.",
            TextWrapping = TextWrapping.Wrap, Opacity = 0.8,
        };

        var whole = new CheckBox { Content = "Tout le groupe", IsChecked = editing.WholeGroup };
        // An empty Days list means every day, so all seven boxes start checked. Tag keeps the
        // DayOfWeek that is read back when the result is built.
        var dayBoxes = Week.Select(item => new CheckBox
        {
            Content = item.Label,
            IsChecked = editing.Days.Count == 0 || editing.Days.Contains((int)item.Day),
            Tag = item.Day,
            Margin = new Thickness(0, 0, 8, 0),
        }).ToList();
        // With WholeGroup set, every panel box starts checked and disabled. Tag keeps the panel Id
        // that ends up in PanelIds.
        var monitorBoxes = panels.Select(panel => new CheckBox
        {
            Content = panel.Title,
            IsChecked = editing.WholeGroup || editing.PanelIds.Contains(panel.Id),
            Tag = panel.Id,
            IsEnabled = !editing.WholeGroup,
        }).ToList();

        // Toggling only enables or disables the panel boxes and leaves their checked states as
        // they were.
        whole.Checked += (_, _) => SetMonitorsEnabled(monitorBoxes, false);
        whole.Unchecked += (_, _) => SetMonitorsEnabled(monitorBoxes, true);

        var days = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var box in dayBoxes)
        {
            days.Children.Add(box);
        }
        var monitors = new StackPanel { Spacing = 4 };
        foreach (var box in monitorBoxes)
        {
            monitors.Children.Add(box);
        }

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(name);
        content.Children.Add(hour);
        content.Children.Add(minute);
        content.Children.Add(level);
        content.Children.Add(explain);
        content.Children.Add(new TextBlock { Text = "Jours (tous cochés = tous les jours)" });
        content.Children.Add(days);
        content.Children.Add(whole);
        content.Children.Add(monitors);
        content.Children.Add(error);

        var dialog = new ContentDialog
        {
            Title = current is null ? "Nouveau planning" : "Modifier le planning",
            PrimaryButtonText = "Enregistrer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
            Content = new ScrollViewer { Content = content, MaxHeight = 460 },
        };

        // Validating in Closing lets args.Cancel keep the dialog open with the message shown, and
        // the Cancel button is let through untouched.
        dialog.Closing += (_, args) =>
        {
            if (args.Result != ContentDialogResult.Primary)
            {
                return;
            }

            // The name and target checks come first, and the day check runs only when both pass,
            // so one message is shown at a time.
            var message = Validate(name.Text, whole.IsChecked == true, monitorBoxes)
                ?? (dayBoxes.All(box => box.IsChecked != true) ? "Choisissez au moins un jour." : null);
            if (message is not null)
            {
                error.Text = message;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return null;
        }

        // For example, with all seven boxes checked the count is 7, which equals Week.Length, so
        // the list is cleared to the empty form that means every day.
        var chosenDays = dayBoxes.Where(box => box.IsChecked == true).Select(box => (int)(DayOfWeek)box.Tag!).ToList();
        // Tous les jours cochés = liste vide, qui vaut tous les jours.
        if (chosenDays.Count == Week.Length)
        {
            chosenDays.Clear();
        }

        return new LightSchedule
        {
            Id = editing.Id,
            Name = name.Text.Trim(),
            Enabled = editing.Enabled,
            Hour = Read(hour, editing.Hour),
            Minute = Read(minute, editing.Minute),
            Level = (int)Math.Round(level.Value),
            Days = chosenDays,
            WholeGroup = whole.IsChecked == true,
            PanelIds = whole.IsChecked == true
                ? []
                : monitorBoxes.Where(box => box.IsChecked == true).Select(box => (string)box.Tag!).ToList(),
        };
    }

    private static void SetMonitorsEnabled(IEnumerable<CheckBox> boxes, bool enabled)
    {
        foreach (var box in boxes)
        {
            box.IsEnabled = enabled;
        }
    }

    /// <summary>Null si le planning est valable.</summary>
    private static string? Validate(string name, bool wholeGroup, IReadOnlyList<CheckBox> monitors)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Indiquez un nom.";
        }

        // Panel boxes are ignored when the whole group is targeted.
        if (!wholeGroup && monitors.All(box => box.IsChecked != true))
        {
            return "Choisissez au moins un écran, ou cochez tout le groupe.";
        }

        return null;
    }

    /// <summary>
    /// A cleared NumberBox reports NaN, so the previous value is kept. Otherwise the value is
    /// rounded and clamped, so for example 23.6 rounds to 24 and is clamped to 23 for the hour.
    /// </summary>
    private static int Read(NumberBox box, int fallback)
        => double.IsNaN(box.Value) ? fallback : (int)Math.Clamp(Math.Round(box.Value), box.Minimum, box.Maximum);
}
