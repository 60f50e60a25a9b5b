/*
 * Models saved group presets: a UserPreset stores the group level and a list of PresetScreen
 * entries, each pairing a screen id with that screen's level. Each new UserPreset gets a fresh
 * Guid.
 */
namespace XtremLight.Models;

/// <summary>Un écran dans un réglage sauvegardé : son identité et le réglage qu'il portait.</summary>
internal sealed class PresetScreen
{
    /// <summary>
    /// Empty by default, so a screen entry matches a panel only once its id is set.
    /// </summary>
    public string Id { get; set; } = "";
    public int Level { get; set; }
}

/// <summary>
/// Réglage de groupe sauvegardé par l'utilisateur : un niveau pour tout le monde et un réglage propre à chaque écran.
/// </summary>
internal sealed class UserPreset
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>Niveau du groupe au moment de l'enregistrement.</summary>
    public int Level { get; set; }

    public List<PresetScreen> Screens { get; set; } = [];
}
