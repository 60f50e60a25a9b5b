/*
 * Plain data describing one WMI brightness panel, as read by InternalPanelBridge.
 */
namespace XtremLight.Services;

internal sealed class InternalPanel {
   public required string InstanceName { get; init; }
   public string FriendlyName { get; init; } = "";
   public required bool CanSet { get; init; }
   public required int Level { get; init; }
   public bool? IsInternal { get; init; }
}
