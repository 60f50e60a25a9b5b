/*
 * Gives explicit values, with None as zero and thus the enum's default.
 */
namespace XtremLight.Models;

/// <summary>Voie par laquelle la luminosité d'un panneau est réglée.</summary>
internal enum PanelRoute
{
    None = 0,
    ExternalSignal = 1,
    InternalPanel = 2,
}
