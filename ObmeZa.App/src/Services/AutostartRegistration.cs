using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace ObmeZa.App.Services;

/// <summary>
/// Manages one value under HKCU Run. Its command is the quoted executable path, optionally followed
/// by --minimized.
/// </summary>
public static class AutostartRegistration
{
   public const string ValueName = "SolteVan";
   public const string MinimizedSwitch = "--minimized";
   private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

   /// <summary>
   /// Raised after every enable or disable attempt, whether it succeeded or failed. The sender is
   /// always null.
   /// </summary>
   public static event EventHandler? StateChanged;

   public static bool IsEnabled()
   {
      return GetState() == AutostartState.Enabled;
   }

   /// <summary>
   /// Disabled covers a missing, blank or unreadable value. If the own path cannot be found, any
   /// entry counts as Enabled because there is nothing to compare. An entry pointing elsewhere is
   /// OtherTarget.
   /// </summary>
   public static AutostartState GetState()
   {
      var command = ReadCommand();
      if (command is null)
         return AutostartState.Disabled;

      var current = GetExecutablePath();
      if (current is null)
         return AutostartState.Enabled;

      var executable = ExtractExecutable(command);
      if (executable is null)
         return AutostartState.OtherTarget;

      return PathsPointToSameFile(executable, current) ? AutostartState.Enabled : AutostartState.OtherTarget;
   }

   public static bool TryEnable(bool startMinimized, out string? errorMessage)
   {
      var executable = GetExecutablePath();
      if (string.IsNullOrWhiteSpace(executable))
      {
         errorMessage = "Der Programmpfad konnte nicht ermittelt werden. Bitte richten Sie den Start mit Windows über die Verknüpfung im Startmenü ein.";
         return false;
      }

      // Example: "C:\Program Files\App\ObmeZa.App.exe" --minimized. The quotes keep the spaces
      // inside the path together.
      var command = "\"" + executable + "\"" + (startMinimized ? " " + MinimizedSwitch : string.Empty);
      try
      {
         using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true) ?? throw new InvalidOperationException("Run-Schlüssel nicht verfügbar.");
         key.SetValue(ValueName, command, RegistryValueKind.String);
      }
      catch (Exception)
      {
         errorMessage = "Der Start mit Windows konnte nicht eingetragen werden. Vermutlich verhindert eine Richtlinie Ihres Unternehmens das Ändern der Autostart-Einträge.";
         // Raised on failure too, so listeners re-read the real state.
         RaiseStateChanged();
         return false;
      }

      // Windows can reserve the name while its ACL denies writes, and standard-user policies may strip or rewrite
      // HKCU Run silently. Verifying the written value catches both cases instead of leaving settings out of sync.
      var enabled = GetState() == AutostartState.Enabled;
      RaiseStateChanged();
      if (!enabled)
      {
         errorMessage = "Der Eintrag für den Start mit Windows wurde geschrieben, zeigt aber unmittelbar danach nicht auf diese Anwendung. Vermutlich setzt eine Richtlinie oder eine Sicherheitssoftware ihn sofort zurück.";
         return false;
      }

      errorMessage = null;
      return true;
   }

   public static bool TryDisable(out string? errorMessage)
   {
      try
      {
         using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
         // A missing key or value counts as success, since the entry is already gone.
         key?.DeleteValue(ValueName, throwOnMissingValue: false);
         errorMessage = null;
         return true;
      }
      catch (Exception)
      {
         errorMessage = "Der Eintrag für den Start mit Windows konnte nicht entfernt werden. Vermutlich verhindert eine Richtlinie Ihres Unternehmens das Ändern der Autostart-Einträge.";
         return false;
      }
      finally
      {
         RaiseStateChanged();
      }
   }

   public static bool HasMinimizedSwitch(IEnumerable<string>? arguments)
   {
      if (arguments is null)
         return false;
      foreach (var argument in arguments)
      {
         // Leading dashes and slashes are all stripped and case is ignored. This accepts
         // -minimized, --minimized and /MINIMIZED.
         if (string.Equals(argument.Trim().TrimStart('-', '/'), "minimized", StringComparison.OrdinalIgnoreCase))
            return true;
      }

      return false;
   }

   private static string? ReadCommand()
   {
      try
      {
         using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
         return key?.GetValue(ValueName) is string command && !string.IsNullOrWhiteSpace(command) ? command : null;
      }
      catch (Exception)
      {
         return null;
      }
   }

   /// <summary>Pulls the executable path out of a Run-key command line. Handles quoted, unquoted and unqualified values.</summary>
   private static string? ExtractExecutable(string command)
   {
      var trimmed = command.Trim();
      if (trimmed.Length == 0)
         return null;

      if (trimmed[0] == '"')
      {
         // When the path itself contains quotes this cannot be split apart unambiguously.
         var end = trimmed.IndexOf('"', 1);
         // An empty pair of quotes or a missing closing quote gives null, which GetState reports
         // as OtherTarget.
         return end > 1 ? trimmed.Substring(1, end - 1) : null;
      }

      // The whole value is tried first, so an unquoted path with spaces and no arguments resolves
      // as is.
      if (TryResolveFile(trimmed, out var wholeValue))
         return wholeValue;

      // Unquoted value with arguments: grow the head one space at a time until a real file is found,
      // so spaces inside the directory path do not truncate it.
      var space = trimmed.IndexOf(' ');
      while (space > 0)
      {
         // For C:\Program Files\App\x.exe --minimized this tries "C:\Program" and then "C:\Program
         // Files\App\x.exe", which exists.
         if (TryResolveFile(trimmed.Substring(0, space), out var head))
            return head;
         space = trimmed.IndexOf(' ', space + 1);
      }

      // Nothing matched on disk, so the first token is still returned for a path comparison.
      var firstSpace = trimmed.IndexOf(' ');
      return firstSpace > 0 ? trimmed.Substring(0, firstSpace) : trimmed;
   }

   private static bool TryResolveFile(string candidate, out string? resolved)
   {
      resolved = null;
      var value = candidate.Trim().Trim('"');
      if (value.Length == 0)
         return false;

      try
      {
         if (File.Exists(value))
         {
            resolved = value;
            return true;
         }

         // A value stored without an extension still matches the .exe on disk.
         if (!Path.HasExtension(value) && File.Exists(value + ".exe"))
         {
            resolved = value + ".exe";
            return true;
         }
      }
      catch (Exception)
      {
      }

      return false;
   }

   private static bool PathsPointToSameFile(string left, string right)
   {
      var a = NormalizePath(left);
      var b = NormalizePath(right);
      // A path that cannot be normalized never matches. The comparison ignores case, as Windows
      // paths do.
      return a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
   }

   private static string? NormalizePath(string path)
   {
      try
      {
         // Order matters: expand variables, make the path absolute, convert to the long name, then
         // strip trailing separators.
         return ToLongPath(Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim())))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      }
      catch (Exception)
      {
         return null;
      }
   }

   /// <summary>
   /// <para>Windows may store the executable's 8.3 short name in the Run key
   /// while <c>Environment.ProcessPath</c> returns the long path, so comparing the strings alone reports a disabled entry as stale and
   /// offers to rewrite it.</para>
   /// <para><see cref="Path.GetFullPath"/> does not resolve the short name, hence the explicit kernel32 conversion. On Windows 10/11 this
   /// only helps when 8.3 name generation is enabled for the volume; if it returns the 8.3 form unchanged the comparison simply falls
   /// back to a plain string comparison rather than marking the entry wrong.</para>
   /// </summary>
   private static string ToLongPath(string path)
   {
      try
      {
         var builder = new StringBuilder(260);
         // The call returns 0 on failure, such as a missing file. If the buffer is too small, it
         // returns the required size. One retry is made with that size.
         var needed = GetLongPathName(path, builder, (uint)builder.Capacity);
         if (needed == 0)
            return path;
         if (needed > builder.Capacity)
         {
            builder = new StringBuilder((int)needed);
            needed = GetLongPathName(path, builder, (uint)builder.Capacity);
            if (needed == 0 || needed > builder.Capacity)
               return path;
         }

         var converted = builder.ToString();
         return converted.Length > 0 ? converted : path;
      }
      catch (Exception)
      {
         return path;
      }
   }

   [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
   private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferLength);

   /// <summary>
   /// Uses ProcessPath first, then ObmeZa.App.exe in the base directory. Returns null when
   /// neither exists.
   /// </summary>
   private static string? GetExecutablePath()
   {
      try
      {
         var process = Environment.ProcessPath;
         if (!string.IsNullOrWhiteSpace(process) && File.Exists(process))
            return process;

         var candidate = Path.Combine(AppContext.BaseDirectory, "ObmeZa.App.exe");
         return File.Exists(candidate) ? candidate : null;
      }
      catch (Exception)
      {
         return null;
      }
   }

   /// <summary>
   /// Listener exceptions are swallowed, so a faulty handler cannot turn a finished registry change
   /// into a failure.
   /// </summary>
   private static void RaiseStateChanged()
   {
      try
      {
         StateChanged?.Invoke(null, EventArgs.Empty);
      }
      catch (Exception)
      {
      }
   }
}
