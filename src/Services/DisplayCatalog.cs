/*
 * Builds the list of displays and chooses, for each, a way to set its brightness. It merges three
 * sources: GDI monitors with their acquired handles, display paths, and WMI brightness panels.
 * Reload frees the handles from the previous call, rebuilds the private id map, and returns sorted
 * snapshots. TrySetHardware and BoundsOf look ids up in the map from the latest Reload, so they
 * find nothing before the first Reload. All shared state is read and written under _gate. After
 * Dispose, Reload and TrySetHardware throw ObjectDisposedException.
 */
using System.Collections.Concurrent;
using System.Threading;
using XtremLight.Models;
using XtremLight.Native;

namespace XtremLight.Services;

internal sealed class DisplayCatalog : IDisposable {
   private readonly InternalPanelBridge _panels = new();
   private readonly object _gate = new();
   /// <summary>
   /// Each non-empty array returned by Acquire is kept here until the next Reload or Dispose passes
   /// it to DisplaySurface.Release. The Physical handles stored in _live come from these arrays, so
   /// they are usable only until then.
   /// </summary>
   private readonly List<AcquiredMonitor[]> _owned = new();
   /// <summary>
   /// Replaced as a whole at the end of Reload. Lookups by snapshot id ignore case.
   /// </summary>
   private Dictionary<string, LivePanel> _live = new(StringComparer.OrdinalIgnoreCase);
   private bool _disposed;

   public IReadOnlyList<PanelSnapshot> Reload() {
      ObjectDisposedException.ThrowIf(_disposed, this);
      lock (_gate) {
         AppTrace.Step("Reload libère les poignées");
         // Freeing old handles before anything else is fine while _live still refers to them,
         // because TrySetHardware also takes _gate and cannot run until the new map is in place.
         ReleaseHandles();
         AppTrace.Step("Reload énumère les moniteurs");
         var monitors = DisplaySurface.EnumerateMonitors();
         AppTrace.Step($"Reload {monitors.Count} moniteur(s) GDI");
         AppTrace.Step("Reload énumère les chemins");
         var paths = DisplaySurface.EnumeratePaths();
         AppTrace.Step($"Reload {paths.Count} chemin(s)");
         AppTrace.Step("Reload WMI");
         var internalPanels = _panels.ReadAll();
         AppTrace.Step($"Reload {internalPanels.Count} panneau(x) WMI");
         var live = new Dictionary<string, LivePanel>(StringComparer.OrdinalIgnoreCase);
         var snapshots = new List<PanelSnapshot>();
         foreach (var monitor in monitors) {
            // A monitor and a path match when their names are equal up to any "\Monitor" suffix.
            // With no match, path is the default value: its strings are null, hence the ?? ""
            // fallbacks, and its TargetId is 0.
            var path = paths.FirstOrDefault(item => SameDevice(item.GdiName, monitor.DeviceName));
            var friendlyName = path.FriendlyName ?? "";
            var devicePath = path.DevicePath ?? "";
            AppTrace.Step($"Moniteur {monitor.DeviceName} acquisition");
            var acquired = DisplaySurface.Acquire(monitor.Handle, monitor.DeviceName);
            AppTrace.Step($"Moniteur {monitor.DeviceName} {acquired.Length} poignée(s)");
            // If the first entry came back without a handle, this retries from a target id. It
            // uses the matched path's target if non-zero, or else the first non-zero path whose
            // name or device path contains the entry's description. The entry is replaced only
            // when the retry yields a real handle.
            if (acquired.Length > 0 && acquired[0].Handle == nint.Zero) {
               var exact = path.TargetId != 0 ? path : paths.FirstOrDefault(item =>
                  item.TargetId != 0 && Describes(item, acquired[0].Description));
               if (exact.TargetId != 0) {
                  var retry = DisplaySurface.FromTarget(exact.AdapterId, exact.TargetId);
                  if (retry.Handle != nint.Zero) {
                     acquired[0] = retry;
                  }
               }
            }
            if (acquired.Length > 0) {
               _owned.Add(acquired);
            }
            var internalPanel = MatchPanel(internalPanels, devicePath, friendlyName);
            var description = acquired.Length == 0 ? "" : DisplaySurface.Describe(acquired[0]);
            // The display name is tried in this order: WMI friendly name, path friendly name,
            // description of the first handle, GDI device name.
            var hardware = FirstName(internalPanel?.FriendlyName, friendlyName, description, monitor.DeviceName);
            // The monitor counts as internal if either the path or WMI says so. A WMI IsInternal
            // of null does not count.
            var isInternal = path.IsInternal || internalPanel?.IsInternal == true;
            // If an id repeats within one reload, "#n" is appended, where n is the map size plus
            // one. For example, a clash when two entries already exist gives id + "#3".
            var id = StableId(internalPanel?.InstanceName, devicePath, monitor.DeviceName, path.TargetId);
            if (live.ContainsKey(id)) {
               id += "#" + (live.Count + 1);
            }
            AppTrace.Step($"Moniteur {monitor.DeviceName} lecture signal");
            var signal = FindSignal(acquired);
            AppTrace.Step($"Moniteur {monitor.DeviceName} signal={(signal == null ? "non" : "oui")}");
            // Fallbacks for a monitor without any route: the snapshot reports level 70, and the
            // range stays 0–100.
            int level = 70;
            var route = PanelRoute.None;
            string? wmiInstance = null;
            nint physical = nint.Zero;
            uint minimum = 0;
            uint maximum = 100;
            // Routes are chosen by priority. First, an internal panel with a settable WMI entry
            // uses WMI. Next, a readable signal on any acquired handle is used. Last, any settable
            // WMI match is used, even if it is not marked internal.
            if (isInternal && internalPanel is { CanSet: true }) {
               route = PanelRoute.InternalPanel;
               wmiInstance = internalPanel.InstanceName;
               level = internalPanel.Level;
            } else if (signal is { } found) {
               route = PanelRoute.ExternalSignal;
               physical = found.Handle;
               minimum = found.Minimum;
               maximum = found.Maximum;
               level = ToPercent(found.Current, found.Minimum, found.Maximum);
            } else if (internalPanel is { CanSet: true }) {
               route = PanelRoute.InternalPanel;
               wmiInstance = internalPanel.InstanceName;
               level = internalPanel.Level;
            }
            live[id] = new LivePanel {
               Id = id,
               Route = route,
               Physical = physical,
               Minimum = minimum,
               Maximum = Math.Max(minimum, maximum),
               WmiInstance = wmiInstance,
               Bounds = monitor.Bounds,
            };
            snapshots.Add(new PanelSnapshot {
               Id = id,
               HardwareName = hardware,
               IsInternal = isInternal,
               IsPrimary = monitor.IsPrimary,
               HardwareAvailable = route != PanelRoute.None,
               Route = route,
               Level = level,
               Bounds = monitor.Bounds,
            });
         }
         _live = live;
         // Primary monitors come first; the rest are ordered by hardware name, current culture,
         // ignoring case.
         return snapshots
            .OrderByDescending(item => item.IsPrimary)
            .ThenBy(item => item.HardwareName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
      }
   }

   public PixelRect BoundsOf(string id) {
      lock (_gate) {
         // An unknown id yields the default rectangle, not an exception.
         return _live.TryGetValue(id, out var panel) ? panel.Bounds : default;
      }
   }

   public bool TrySetHardware(string id, int level) {
      ObjectDisposedException.ThrowIf(_disposed, this);
      // Clamped before the lookup, so a request of 150 is treated as 100 and -5 as 0.
      level = Math.Clamp(level, 0, 100);
      lock (_gate) {
         if (!_live.TryGetValue(id, out var panel)) {
            return false;
         }
         // Returns false for an unknown id, for route None, or for an InternalPanel route without
         // an instance name. Otherwise it returns the result of the WMI set, or of the signal
         // write with the level converted into the monitor's own range.
         return panel.Route switch {
            PanelRoute.InternalPanel when panel.WmiInstance != null => _panels.TrySet(panel.WmiInstance, level),
            PanelRoute.ExternalSignal => DisplaySurface.TryWriteSignal(panel.Physical, FromPercent(level, panel.Minimum, panel.Maximum)),
            _ => false,
         };
      }
   }

   public void Dispose() {
      lock (_gate) {
         if (_disposed) {
            return;
         }
         // Set before releasing, so a repeated Dispose returns early instead of releasing again.
         _disposed = true;
         ReleaseHandles();
         _live.Clear();
      }
   }

   private void ReleaseHandles() {
      foreach (var monitor in _owned) {
         DisplaySurface.Release(monitor);
      }
      _owned.Clear();
   }

   /// <summary>
   /// Returns the first non-zero handle whose signal can be read, together with its minimum,
   /// current and maximum. Returns null when none can be read.
   /// </summary>
   private static SignalReading? FindSignal(AcquiredMonitor[] acquired) {
      foreach (var monitor in acquired) {
         if (monitor.Handle != nint.Zero && DisplaySurface.TryReadSignal(monitor.Handle, out var minimum, out var current, out var maximum)) {
            return new SignalReading(monitor.Handle, minimum, current, maximum);
         }
      }
      return null;
   }

   /// <summary>
   /// Device-path keys are compared by prefix in both directions. For example, the wanted key
   /// "ABC1234\5&amp;ABC&amp;0&amp;UID1" matches the candidate
   /// "ABC1234\5&amp;ABC&amp;0&amp;UID1_0". If that fails, friendly names are matched when either
   /// contains the other, ignoring case. A blank friendly name then gives null.
   /// </summary>
   private static InternalPanel? MatchPanel(IReadOnlyList<InternalPanel> panels, string devicePath, string friendlyName) {
      if (!string.IsNullOrWhiteSpace(devicePath)) {
         var wanted = InternalPanelBridge.Key(devicePath);
         var exact = panels.FirstOrDefault(panel => {
            var candidate = InternalPanelBridge.Key(panel.InstanceName);
            return candidate.Length > 0 && (candidate.StartsWith(wanted, StringComparison.Ordinal) || wanted.StartsWith(candidate, StringComparison.Ordinal));
         });
         if (exact != null) {
            return exact;
         }
      }
      if (string.IsNullOrWhiteSpace(friendlyName)) {
         return null;
      }
      return panels.FirstOrDefault(panel =>
         panel.FriendlyName.Length > 0 &&
         (panel.FriendlyName.Contains(friendlyName, StringComparison.OrdinalIgnoreCase) ||
          friendlyName.Contains(panel.FriendlyName, StringComparison.OrdinalIgnoreCase)));
   }

   /// <summary>
   /// Ids are tried in order: WMI instance name, device path, then "gdiName:targetId". The last
   /// form is the only one that can repeat across monitors sharing a GDI name and target.
   /// </summary>
   private static string StableId(string? instance, string devicePath, string gdiName, uint targetId) {
      if (!string.IsNullOrWhiteSpace(instance)) {
         return instance;
      }
      if (!string.IsNullOrWhiteSpace(devicePath)) {
         return devicePath;
      }
      return gdiName + ":" + targetId;
   }

   /// <summary>
   /// Spaces are removed from both sides before the substring check. A description shorter than
   /// three characters after that never matches.
   /// </summary>
   private static bool Describes(RawPath path, string description) {
      var wanted = description.Replace(" ", "", StringComparison.Ordinal);
      if (wanted.Length < 3) {
         return false;
      }
      var friendly = (path.FriendlyName ?? "").Replace(" ", "", StringComparison.Ordinal);
      var devicePath = path.DevicePath ?? "";
      return friendly.Contains(wanted, StringComparison.OrdinalIgnoreCase) ||
             devicePath.Contains(wanted, StringComparison.OrdinalIgnoreCase);
   }

   private static bool SameDevice(string left, string right) {
      if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) {
         return false;
      }
      return Root(left).Equals(Root(right), StringComparison.OrdinalIgnoreCase);
   }

   /// <summary>
   /// Drops surrounding NULs and spaces and anything from "\Monitor" on, so "\\.\DISPLAY1\Monitor0"
   /// becomes "\\.\DISPLAY1". A marker at index 0 leaves the string whole.
   /// </summary>
   private static string Root(string name) {
      var value = name.Trim('\0', ' ');
      int marker = value.IndexOf("\\Monitor", StringComparison.OrdinalIgnoreCase);
      return marker <= 0 ? value : value[..marker];
   }

   /// <summary>
   /// Skips blank candidates, those containing both "Generic" and "PnP", and those starting with
   /// \\.\. It returns the first one left, trimmed, or "Écran" if none remains.
   /// </summary>
   private static string FirstName(params string?[] candidates) {
      foreach (var candidate in candidates) {
         if (string.IsNullOrWhiteSpace(candidate)) {
            continue;
         }
         var value = candidate.Trim();
         if (!value.Contains("Generic", StringComparison.OrdinalIgnoreCase) ||
             !value.Contains("PnP", StringComparison.OrdinalIgnoreCase)) {
            if (!value.StartsWith("\\\\.\\", StringComparison.Ordinal)) {
               return value;
            }
         }
      }
      return "Écran";
   }

   /// <summary>
   /// For range 10–110, a current of 60 gives (60-10)/100 = 0.5, which becomes 50. With an empty
   /// range, current itself is clamped to 0–100.
   /// </summary>
   private static int ToPercent(uint current, uint minimum, uint maximum) {
      if (maximum <= minimum) {
         return (int)Math.Clamp(current, 0, 100);
      }
      return (int)Math.Round(Math.Clamp((current - minimum) / (double)(maximum - minimum), 0, 1) * 100);
   }

   /// <summary>
   /// For range 10–110, level 50 gives 10 + round(100 × 0.5) = 60. An empty range always gives
   /// minimum.
   /// </summary>
   private static uint FromPercent(int level, uint minimum, uint maximum) {
      if (maximum <= minimum) {
         return minimum;
      }
      return Math.Clamp(minimum + (uint)Math.Round((maximum - minimum) * (level / 100.0)), minimum, maximum);
   }

   /// <summary>
   /// Per-monitor data needed for later writes. Physical, Minimum and Maximum apply only to
   /// ExternalSignal, and WmiInstance only to InternalPanel.
   /// </summary>
   private sealed class LivePanel {
      public required string Id { get; init; }
      public required PanelRoute Route { get; init; }
      public required nint Physical { get; init; }
      public required uint Minimum { get; init; }
      public required uint Maximum { get; init; }
      public required string? WmiInstance { get; init; }
      public required PixelRect Bounds { get; init; }
   }

   private readonly record struct SignalReading(nint Handle, uint Minimum, uint Current, uint Maximum);
}
