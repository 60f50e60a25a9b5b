/*
 * Reads and sets monitor brightness through WMI in root\wmi. ReadAll runs four queries and joins
 * their rows on InstanceName. Only rows from the brightness query become panels. A panel is
 * settable if its instance also appears among the brightness-method rows. Every row is disposed
 * once the panels are built, so the panels hold only copied values. TrySet queries again on each
 * call.
 */
using System.Management;

namespace XtremLight.Services;

internal sealed class InternalPanelBridge {
   public IReadOnlyList<InternalPanel> ReadAll() {
      AppTrace.Step("WMI luminosité");
      var levels = Query("SELECT * FROM WmiMonitorBrightness");
      AppTrace.Step($"WMI luminosité {levels.Count}");
      AppTrace.Step("WMI méthodes");
      var methods = Query("SELECT * FROM WmiMonitorBrightnessMethods");
      AppTrace.Step($"WMI méthodes {methods.Count}");
      AppTrace.Step("WMI identités");
      var identities = Query("SELECT * FROM WmiMonitorID");
      AppTrace.Step($"WMI identités {identities.Count}");
      AppTrace.Step("WMI connexions");
      var connections = Query("SELECT * FROM WmiMonitorConnectionParams");
      AppTrace.Step($"WMI connexions {connections.Count}");
      // The rows are disposed in finally, so an exception while building the panels still frees
      // them.
      try {
         var settable = methods
            .Select(row => Text(row, "InstanceName"))
            .Where(value => value.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
         var result = new List<InternalPanel>();
         foreach (var row in levels) {
            var instance = Text(row, "InstanceName");
            if (instance.Length == 0) {
               continue;
            }
            // Identity and connection data are optional. A panel without them gets an empty name
            // and a null IsInternal.
            var identity = identities.FirstOrDefault(item => Text(item, "InstanceName").Equals(instance, StringComparison.OrdinalIgnoreCase));
            var connection = connections.FirstOrDefault(item => Text(item, "InstanceName").Equals(instance, StringComparison.OrdinalIgnoreCase));
            result.Add(new InternalPanel {
               InstanceName = instance,
               CanSet = settable.Contains(instance),
               Level = Clamp(Number(row, "CurrentBrightness")),
               FriendlyName = identity == null ? "" : Decode(identity, "UserFriendlyName"),
               IsInternal = Technology(connection) is uint technology ? technology == InternalTechnology : null,
            });
         }
         return result;
      } finally {
         foreach (var row in levels.Concat(methods).Concat(identities).Concat(connections)) {
            row.Dispose();
         }
      }
   }

   /// <summary>
   /// Invokes WmiSetBrightness on the first method row whose instance matches, ignoring case, and
   /// returns true once the call is made. Returns false when no row matches or WMI throws
   /// ManagementException. Each enumerated row is disposed by the using block.
   /// </summary>
   public bool TrySet(string instanceName, int level) {
      level = Clamp(level);
      try {
         using var searcher = new ManagementObjectSearcher("\\\\.\\root\\wmi", "SELECT * FROM WmiMonitorBrightnessMethods");
         using var rows = searcher.Get();
         foreach (ManagementObject row in rows) {
            using (row) {
               if (!Text(row, "InstanceName").Equals(instanceName, StringComparison.OrdinalIgnoreCase)) {
                  continue;
               }
               using var call = row.GetMethodParameters("WmiSetBrightness");
               call["Timeout"] = 1u;
               // The level was clamped to 0–100 above, so the byte cast cannot wrap.
               call["Brightness"] = (byte)level;
               row.InvokeMethod("WmiSetBrightness", call, null);
               return true;
            }
         }
      } catch (ManagementException) {
         return false;
      }
      return false;
   }

   /// <summary>
   /// Normalizes a device path or WMI instance name for comparison: uppercase, '#' turned into '\',
   /// text up to and including "DISPLAY\" dropped, anything from '{' on cut, and leading or
   /// trailing '\', '_' and spaces trimmed. For example,
   /// "\\?\DISPLAY#ABC1234#5&amp;abc&amp;0&amp;UID1#{...}" becomes
   /// "ABC1234\5&amp;ABC&amp;0&amp;UID1".
   /// </summary>
   public static string Key(string value) {
      var normalized = value.ToUpperInvariant().Replace('#', '\\');
      int start = normalized.IndexOf("DISPLAY\\", StringComparison.Ordinal);
      if (start >= 0) {
         normalized = normalized[(start + "DISPLAY\\".Length)..];
      }
      int guid = normalized.IndexOf('{');
      if (guid >= 0) {
         normalized = normalized[..guid];
      }
      return normalized.Trim('\\', '_', ' ');
   }

   /// <summary>
   /// On ManagementException, rows gathered so far are disposed and an empty list is returned, so
   /// ReadAll carries on with less data instead of failing.
   /// </summary>
   private static List<ManagementObject> Query(string query) {
      var result = new List<ManagementObject>();
      try {
         using var searcher = new ManagementObjectSearcher("\\\\.\\root\\wmi", query);
         using var rows = searcher.Get();
         foreach (ManagementObject row in rows) {
            result.Add(row);
         }
      } catch (ManagementException) {
         foreach (var row in result) {
            row.Dispose();
         }
         result.Clear();
      }
      return result;
   }

   private static string Text(ManagementObject row, string property) =>
      row.Properties[property]?.Value as string ?? "";

   private static int Number(ManagementObject row, string property) {
      var value = row.Properties[property]?.Value;
      return value == null ? 0 : Convert.ToInt32(value);
   }

   private static uint? Technology(ManagementObject? row) {
      if (row == null) {
         return null;
      }
      try {
         var value = row.Properties["VideoOutputTechnology"]?.Value;
         return value == null ? null : Convert.ToUInt32(value);
      } catch (ManagementException) {
         return null;
      } catch (InvalidCastException) {
         return null;
      }
   }

   /// <summary>
   /// Handles values stored as ushort[] or byte[]. Codes are read up to the first zero, turned into
   /// characters and trimmed. Any other type yields "".
   /// </summary>
   private static string Decode(ManagementObject row, string property) {
      var value = row.Properties[property]?.Value;
      var codes = value switch {
         ushort[] values => values.Select(item => (int)item),
         byte[] values => values.Select(item => (int)item),
         _ => null,
      };
      return codes == null
         ? ""
         : new string(codes.TakeWhile(code => code != '\0').Select(code => (char)code).ToArray()).Trim();
   }

   private static int Clamp(int value) => Math.Clamp(value, 0, 100);

   private const uint InternalTechnology = 0x80000000;
}
