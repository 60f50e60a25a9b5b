/*
 * Holds one panel's state at a moment; every property is required at initialization, so no
 * snapshot can exist without a route, a level or bounds.
 */
namespace XtremLight.Models;

/// <summary>État d'un panneau à un instant donné : identité, matériel, voie de réglage, niveau et position.</summary>
internal sealed class PanelSnapshot
{
    public required string Id { get; init; }
    public required string HardwareName { get; init; }
    public required bool IsInternal { get; init; }
    public required bool IsPrimary { get; init; }
    public required bool HardwareAvailable { get; init; }
    public required PanelRoute Route { get; init; }
    public required int Level { get; init; }
    public required PixelRect Bounds { get; init; }
}
