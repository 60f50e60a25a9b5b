/*
 * Shows a modal dialog built from a ModeDraft, with a name box, a general percentage box and one
 * percentage box per screen, and turns the user's input into a ModeFormResult. ShowAsync builds
 * the rows with PercentBox and PercentRow, waits for the dialog, then reads each box back with
 * ReadPercent. The Delete button and the code after the await share a captured flag, so a deletion
 * is detected before the dialog result is looked at. A null result means the user cancelled.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using XtremLight.ViewModels;

namespace XtremLight.Views;

/// <summary>
/// Résultat du formulaire d'édition d'un mode (création ou modification). Supprimer possède la
/// priorité sur la draft, qui n'est alors plus significative.
/// </summary>
internal readonly record struct ModeFormResult(bool Delete, ModeDraft? Draft);

/// <summary>
/// Porte le formulaire d'édition d'un mode (écran de Paramètres) : nom, luminosité générale et
/// luminosité par écran. Les contrôles sont construits en code plutôt qu'en XAML pour garder le
/// format des valeurs et la validation (100 max).
/// </summary>
internal static class ModeFormDialog
{
    public static async Task<ModeFormResult?> ShowAsync(
        XamlRoot? root, string title, ModeDraft draft, bool allowDelete)
    {
        var name = new TextBox
        {
            Text = draft.Name,
            PlaceholderText = "Nom du mode"
        };
        var groupBox = PercentBox(draft.Group);
        // Each screen keeps its Id and Title next to its box, so the screens in the result come
        // out in the draft's order with the same identifiers.
        var screenBoxes = draft.Screens
            .Select(screen => (screen.Id, screen.Title, Box: PercentBox(screen.Level)))
            .ToList();

        // The Click handler sets this flag. Hide makes ShowAsync return None, the same as Cancel,
        // so this flag is the only way to tell a deletion from a cancel.
        var deleted = false;

        var dialog = new ContentDialog
        {
            Title = title,
            PrimaryButtonText = "Enregistrer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root
        };

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(name);
        panel.Children.Add(PercentRow("Général", groupBox));
        if (screenBoxes.Count > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Écrans",
                FontWeight = FontWeights.SemiBold
            });
            foreach (var (_, screenTitle, box) in screenBoxes)
            {
                panel.Children.Add(PercentRow(screenTitle, box));
            }
        }

        if (allowDelete)
        {
            var deleteButton = new Button
            {
                Content = "Supprimer",
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            deleteButton.Click += (_, _) =>
            {
                deleted = true;
                dialog.Hide();
            };
            panel.Children.Add(deleteButton);
        }

        dialog.Content = new ScrollViewer
        {
            Content = panel,
            MaxHeight = 420
        };

        dialog.PrimaryButtonClick += (_, args) =>
        {
            // A blank or whitespace-only name cancels the close, so the dialog stays open. No
            // message is shown.
            if (string.IsNullOrWhiteSpace(name.Text))
            {
                args.Cancel = true;
            }
        };

        var result = await dialog.ShowAsync();
        // This is checked before the result because a dialog closed through Hide would otherwise
        // fall into the cancel branch.
        if (deleted)
        {
            return new ModeFormResult(true, null);
        }

        if (result != ContentDialogResult.Primary)
        {
            return null;
        }

        // The name is stored trimmed, so "  Soir " becomes "Soir".
        var trimmedName = name.Text.Trim();
        if (trimmedName.Length == 0)
        {
            return null;
        }

        return new ModeFormResult(false, new ModeDraft
        {
            Name = trimmedName,
            Group = ReadPercent(groupBox),
            Screens = screenBoxes
                .Select(screen => new ModeScreenDraft
                {
                    Id = screen.Id,
                    Title = screen.Title,
                    Level = ReadPercent(screen.Box)
                })
                .ToList()
        });
    }

    /// <summary>Zone de 3 chiffres bornée à 100 (valeurs stockées en 0..100).</summary>
    private static TextBox PercentBox(int value)
    {
        var box = new TextBox
        {
            Text = value.ToString(),
            Width = 64,
            TextAlignment = TextAlignment.Right
        };
        box.BeforeTextChanging += (_, args) =>
        {
            // An empty box is allowed so the user can clear it before typing. If it is left empty,
            // ReadPercent turns it into 0.
            if (args.NewText.Length == 0)
            {
                return;
            }

            // Any edit longer than three characters or holding a character other than 0 to 9 is
            // refused, for example "-5", "5.5" or "1000".
            if (args.NewText.Length > 3 || args.NewText.Any(character => character is < '0' or > '9'))
            {
                args.Cancel = true;
                return;
            }

            // "150" passes the digit check but is refused here, while "100" is accepted. Leading
            // zeros such as "007" are accepted and read as 7.
            if (int.TryParse(args.NewText, out var number) && number > 100)
            {
                args.Cancel = true;
            }
        };
        return box;
    }

    private static Grid PercentRow(string label, TextBox box)
    {
        var row = new Grid { ColumnSpacing = 8 };
        // The star column gives the label the remaining width and cuts it with an ellipsis, while
        // the box and the "%" take only the space they need.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labelText = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var percentText = new TextBlock
        {
            Text = "%",
            VerticalAlignment = VerticalAlignment.Center
        };

        // The label is not given a column, so it stays in the default column 0.
        Grid.SetColumn(box, 1);
        Grid.SetColumn(percentText, 2);

        row.Children.Add(labelText);
        row.Children.Add(box);
        row.Children.Add(percentText);
        return row;
    }

    /// <summary>
    /// Text that does not parse, such as an empty box, gives 0. The clamp is a bound that keeps the
    /// value within 0 to 100.
    /// </summary>
    private static int ReadPercent(TextBox box) =>
        int.TryParse(box.Text, out var number) ? Math.Clamp(number, 0, 100) : 0;
}
