/*
 * Keeps the user's mode, startup and update-check choices plus two remembered window sizes, raises
 * change notifications for them, and writes every real change straight to a JSON file under local
 * application data. Load creates an instance with its loading flag set, so the property setters
 * apply the stored values without writing them back, and then clears the flag. After that, each
 * setter that sees a changed value calls Save, which copies the fields into a private file shape
 * and replaces the file through a temporary copy. Window sizes pass through Sanitize on every set,
 * so only rounded in-range sizes or Size.Empty are ever held or stored.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using ObmeZa.App.Mvvm;

namespace ObmeZa.App.Services;

public sealed class AppSettings : ObservableObject
{
   private const string FolderName = "SolteVan";
   private const string FileName = "settings.json";
   /// <summary>
   /// Range checks run before rounding. For example, 239.6 becomes Size.Empty and 1280.4 becomes
   /// 1280.
   /// </summary>
   private const double MinRememberedEdge = 240d;
   private const double MaxRememberedEdge = 10000d;
   /// <summary>
   /// Save always writes this revision. Load drops the normal window size when the stored revision
   /// is lower, and a file without the field reads as 0.
   /// </summary>
   private const int NormalLayoutRevision = 1;

   /// <summary>
   /// Names are written in camelCase and matched case-insensitively on read. Empty sizes are
   /// written as explicit nulls rather than left out.
   /// </summary>
   private static readonly JsonSerializerOptions JsonOptions = new()
   {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      PropertyNameCaseInsensitive = true,
      WriteIndented = true,
      DefaultIgnoreCondition = JsonIgnoreCondition.Never
   };

   /// <summary>
   /// Shape of the file on disk. The update flag is nullable so that a file lacking it can be told
   /// apart from false and read as true.
   /// </summary>
   private sealed class PersistedSettings
   {
      public bool ExpertMode { get; set; }

      public bool StartMinimized { get; set; }

      public bool? AutomaticallyCheckForUpdates { get; set; }

      public int NormalLayoutRevision { get; set; }

      public double? NormalWindowWidth { get; set; }

      public double? NormalWindowHeight { get; set; }

      public double? ExpertWindowWidth { get; set; }

      public double? ExpertWindowHeight { get; set; }
   }

   private bool _expertMode;
   private bool _startMinimized;
   private bool _automaticallyCheckForUpdates = true;
   private Size _normalWindowSize = Size.Empty;
   private Size _expertWindowSize = Size.Empty;
   /// <summary>
   /// True only while Load applies stored values. It turns Save into a no-op so that loading does
   /// not rewrite the file it is reading.
   /// </summary>
   private bool _loading;

   public bool ExpertMode
   {
      get => _expertMode;
      set
      {
         if (SetProperty(ref _expertMode, value))
         {
            // NormalMode is derived from the same field, so bindings to it need their own
            // notification.
            OnPropertyChanged(nameof(NormalMode));
            Save();
         }
      }
   }

   [JsonIgnore]
   public bool NormalMode => !_expertMode;

   public bool StartMinimized
   {
      get => _startMinimized;
      set
      {
         if (SetProperty(ref _startMinimized, value))
            Save();
      }
   }

   public bool AutomaticallyCheckForUpdates
   {
      get => _automaticallyCheckForUpdates;
      set
      {
         if (SetProperty(ref _automaticallyCheckForUpdates, value))
            Save();
      }
   }

   [JsonIgnore]
   public Size NormalWindowSize
   {
      get => _normalWindowSize;
      set
      {
         // Sanitize runs before the equality check. Setting an out-of-range size while the field
         // is already Empty therefore counts as no change and saves nothing.
         if (SetProperty(ref _normalWindowSize, Sanitize(value)))
            Save();
      }
   }

   [JsonIgnore]
   public Size ExpertWindowSize
   {
      get => _expertWindowSize;
      set
      {
         if (SetProperty(ref _expertWindowSize, Sanitize(value)))
            Save();
      }
   }

   [JsonIgnore]
   public static string FilePath
   {
      get
      {
         // DoNotVerify returns the path even when the folder does not exist yet, because Save
         // creates it. A blank result falls back to the temp folder.
         var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
         if (string.IsNullOrWhiteSpace(root))
            root = Path.GetTempPath();
         return Path.Combine(root, FolderName, FileName);
      }
   }

   public static AppSettings Load()
   {
      // The object initializer sets the flag before any setter below runs.
      var settings = new AppSettings { _loading = true };
      try
      {
         var path = FilePath;
         if (File.Exists(path))
         {
            var text = File.ReadAllText(path);
            if (!string.IsNullOrWhiteSpace(text))
            {
               var persisted = JsonSerializer.Deserialize<PersistedSettings>(text, JsonOptions);
               if (persisted is not null)
               {
                  settings.ExpertMode = persisted.ExpertMode;
                  settings.StartMinimized = persisted.StartMinimized;
                  settings.AutomaticallyCheckForUpdates = persisted.AutomaticallyCheckForUpdates ?? true;
                  // For example, a file with revision 0 keeps its expert size, but its normal size
                  // is reset to Empty.
                  settings.NormalWindowSize = persisted.NormalLayoutRevision >= NormalLayoutRevision ? ToSize(persisted.NormalWindowWidth, persisted.NormalWindowHeight) : Size.Empty;
                  settings.ExpertWindowSize = ToSize(persisted.ExpertWindowWidth, persisted.ExpertWindowHeight);
               }
            }
         }
      }
      catch (Exception)
      {
         // Any read or parse failure can leave some values already applied, so all of them are
         // reset to the defaults. The flag is still set here, so the reset is not saved.
         settings.ExpertMode = false;
         settings.StartMinimized = false;
         settings.AutomaticallyCheckForUpdates = true;
         settings.NormalWindowSize = Size.Empty;
         settings.ExpertWindowSize = Size.Empty;
      }
      finally
      {
         // Clearing the flag in finally means every later setter change is saved, whether loading
         // succeeded or not.
         settings._loading = false;
      }

      return settings;
   }

   public void Save()
   {
      if (_loading)
         return;

      try
      {
         var path = FilePath;
         var directory = Path.GetDirectoryName(path);
         if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

         var persisted = new PersistedSettings
         {
            ExpertMode = _expertMode,
            StartMinimized = _startMinimized,
            AutomaticallyCheckForUpdates = _automaticallyCheckForUpdates,
            NormalLayoutRevision = NormalLayoutRevision,
            NormalWindowWidth = _normalWindowSize.IsEmpty ? null : _normalWindowSize.Width,
            NormalWindowHeight = _normalWindowSize.IsEmpty ? null : _normalWindowSize.Height,
            ExpertWindowWidth = _expertWindowSize.IsEmpty ? null : _expertWindowSize.Width,
            ExpertWindowHeight = _expertWindowSize.IsEmpty ? null : _expertWindowSize.Height
         };
         // The JSON goes to a sibling .tmp file first and is then moved over the target with
         // overwrite, so the settings file is replaced whole rather than written in place.
         var temporaryPath = path + ".tmp";
         File.WriteAllText(temporaryPath, JsonSerializer.Serialize(persisted, JsonOptions));
         File.Move(temporaryPath, path, true);
      }
      catch (Exception)
      {
      }
   }

   /// <summary>
   /// The NaN checks are explicit because every comparison with NaN is false, so NaN would
   /// otherwise pass the range test. Example: 1920.6 × 1080.2 becomes 1921 × 1080.
   /// </summary>
   private static Size Sanitize(Size value)
   {
      if (value.IsEmpty || double.IsNaN(value.Width) || double.IsNaN(value.Height) || value.Width < MinRememberedEdge || value.Height < MinRememberedEdge || value.Width > MaxRememberedEdge || value.Height > MaxRememberedEdge)
         return Size.Empty;
      return new Size(Math.Round(value.Width), Math.Round(value.Height));
   }

   private static Size ToSize(double? width, double? height)
   {
      // Negative values are caught here because the WPF Size constructor throws on them. Missing
      // or NaN values also yield Empty.
      if (width is null || height is null || double.IsNaN(width.Value) || double.IsNaN(height.Value) || width.Value < 0 || height.Value < 0)
         return Size.Empty;
      return Sanitize(new Size(width.Value, height.Value));
   }
}
