/*
 * Models the persisted preferences: LightSettings holds the group level, the startup flag, the
 * active mode, schedules and named presets, along with a map of per-panel PanelPreference entries
 * keyed by panel id.
 */
namespace XtremLight.Models;

/// <summary>Préférences mises par l'utilisateur sur un panneau. Chaque champ est indépendant.</summary>
internal sealed class PanelPreference
{
    /// <summary>Ombre plutôt que luminosité.</summary>
    public bool UseShade { get; set; }
    /// <summary>Vrai : l'utilisateur a explicitement choisi entre luminosité et ombre.</summary>
    public bool ShadeChosen { get; set; }
    /// <summary>Nom donné dans l'application.</summary>
    public string Nickname { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a panel counts as part of the group until it is explicitly excluded.
    /// </summary>
    public bool Included { get; set; } = true;
    /// <summary>Réglage propre à ce panneau ; absent : le panneau suit le groupe.</summary>
    public int? OwnLevel { get; set; }
}

/// <summary>Préférences stockées : panneaux, niveau de groupe, démarrage avec Windows, mode actif.</summary>
internal sealed class LightSettings
{
    /// <summary>
    /// Group level used when no other value has been assigned.
    /// </summary>
    public int GroupLevel { get; set; } = 70;
    public bool StartWithWindows { get; set; }
    public string? ActiveMode { get; set; }
    /// <summary>
    /// Keys are compared ignoring case, so panel ids that differ only in letter case share one
    /// preference entry.
    /// </summary>
    public Dictionary<string, PanelPreference> Panels { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public List<LightSchedule> Schedules { get; set; } = [];
    /// <summary>Réglages de groupe nommés par l'utilisateur.</summary>
    public List<UserPreset> UserPresets { get; set; } = [];
}
