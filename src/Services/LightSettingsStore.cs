/*
 * Loads and saves the settings as indented JSON in the user's local application data folder,
 * skipping null properties. Both operations are serialized by _gate within one instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using XtremLight.Models;

namespace XtremLight.Services;

internal sealed class LightSettingsStore {
   private static readonly JsonSerializerOptions JsonOptions = new() {
      WriteIndented = true,
      DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
   };

   private readonly string _path;
   private readonly object _gate = new();

   public LightSettingsStore() {
      var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XtremLight");
      // Creates the folder up front so Save can write without checking.
      Directory.CreateDirectory(folder);
      _path = Path.Combine(folder, "settings.json");
   }

   public bool Exists => File.Exists(_path);

   public LightSettings Load() {
      lock (_gate) {
         try {
            if (!File.Exists(_path)) {
               return new LightSettings();
            }
            // A missing file, malformed JSON, an I/O error or a JSON null all give fresh default
            // settings instead of an exception.
            return JsonSerializer.Deserialize<LightSettings>(File.ReadAllText(_path), JsonOptions) ?? new LightSettings();
         } catch (JsonException) {
            return new LightSettings();
         } catch (IOException) {
            return new LightSettings();
         }
      }
   }

   public void Save(LightSettings settings) {
      lock (_gate) {
         var json = JsonSerializer.Serialize(settings, JsonOptions);
         var temporary = _path + ".tmp";
         // Writing to a temporary file and then moving it over the target means the settings file
         // is only ever replaced by a fully written one.
         File.WriteAllText(temporary, json);
         File.Move(temporary, _path, overwrite: true);
      }
   }
}
