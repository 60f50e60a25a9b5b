/*
 * Describes a timed brightness entry that targets Level at Hour:Minute on the listed Days. A new
 * instance is enabled, set for 8:00 at 60, covers the whole group, and gets a fresh Guid.
 */
namespace XtremLight.Models;

public sealed class LightSchedule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Planning";
    public bool Enabled { get; set; } = true;
    public int Hour { get; set; } = 8; // HH
    public int Minute { get; set; }    // MM
    /// <summary>
    /// Empty by default; the day numbering is not set here.
    /// </summary>
    public List<int> Days { get; set; } = [];
    public int Level { get; set; } = 60;
    /// <summary>Vrai : la consigne globale commande tout le groupe. Faux : seuls les panneaux de la liste suivent ce planning.</summary>
    public bool WholeGroup { get; set; } = true;
    public List<string> PanelIds { get; set; } = [];
}
