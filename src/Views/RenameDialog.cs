/*
 * Shows a modal rename dialog pre-filled with the current name and returns the trimmed text when
 * the primary button confirms, or null on any other way of closing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace XtremLight.Views;

/// <summary>Dialogue de renommage d'un écran. Retourne le nom choisi, ou null si annulé.</summary>
internal static class RenameDialog
{
    public static async Task<string?> ShowAsync(XamlRoot root, string current)
    {
        var box = new TextBox { Text = current, PlaceholderText = "Nom affiché" };
        var dialog = new ContentDialog
        {
            Title = "Renommer l'écran",
            PrimaryButtonText = "Enregistrer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
            Content = box,
        };
        // Only a confirmed entry is trimmed, and a blank entry comes back as an empty string
        // rather than null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Text.Trim() : null;
    }
}
