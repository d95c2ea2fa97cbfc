/*
 * Keeps three user settings, the save folder, PNG or PDF output and auto-save, in a three-line
 * text file under local application data, starting from defaults when that file is missing or
 * invalid. Save writes a temporary file and then replaces or moves it into place, and AllocatePath
 * builds a new timestamped file name inside the chosen folder.
 */
using System;
using System.Globalization;
using System.IO;

namespace FrameRoll {
    internal sealed class DesktopSettings {
        private const string Name = "FrameRoll";
        private readonly string settingsPath;

        internal DesktopSettings() {
            string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Without a local application data folder settingsPath stays null, so nothing is
            // loaded and Save does nothing.
            if (!string.IsNullOrWhiteSpace(localApplicationData))
                settingsPath = Path.Combine(localApplicationData, Name, "settings.txt");
            string pictures = Environment.GetFolderPath(
                Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrWhiteSpace(pictures))
                pictures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
            Folder = Path.Combine(pictures, Name);
            AutoSave = true;

            try {
                if (settingsPath == null || !File.Exists(settingsPath))
                    return;
                string[] lines = File.ReadAllLines(settingsPath);
                bool autoSave;
                // The file is used only if all three lines are valid; any bad line, including a
                // relative folder path, leaves every default in place.
                if (lines.Length != 3
                    || !bool.TryParse(lines[0], out autoSave)
                    || (lines[1] != "png" && lines[1] != "pdf")
                    || string.IsNullOrWhiteSpace(lines[2])
                    || !Path.IsPathRooted(lines[2]))
                    return;
                // GetFullPath runs before any assignment, so if it throws, the caught exception
                // leaves the defaults intact.
                string folder = Path.GetFullPath(lines[2]);
                Folder = folder;
                AutoSave = autoSave;
                SavePdf = lines[1] == "pdf";
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            } catch (ArgumentException) {
            } catch (NotSupportedException) { }
        }

        internal string Folder { get; set; }
        internal bool SavePdf { get; set; }
        internal bool AutoSave { get; set; }

        internal void Save() {
            if (settingsPath == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
            string temporary = settingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // Line order matches what the constructor parses; bool.ToString writes True or
                // False, which bool.TryParse reads back.
                File.WriteAllLines(
                    temporary, new[] { AutoSave.ToString(), SavePdf ? "pdf" : "png", Folder });
                // Writing to a temporary file first means an interrupted save leaves the previous
                // settings file whole.
                if (File.Exists(settingsPath))
                    File.Replace(temporary, settingsPath, null);
                else
                    File.Move(temporary, settingsPath);
            } finally {
                try {
                    // After a successful replace or move the temporary file is already gone, so
                    // this only removes it after a failure.
                    File.Delete(temporary);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) { }
            }
        }

        internal string AllocatePath(string prefix, bool pdf) {
            Directory.CreateDirectory(Folder);
            string timestamp = DateTime.Now.ToString(
                "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            // Ten hex characters of a GUID keep names distinct when several files are saved within
            // the same second.
            string unique = Guid.NewGuid().ToString("N").Substring(0, 10);
            return Path.Combine(Folder,
                prefix + "-" + timestamp + "-" + unique + (pdf ? ".pdf" : ".png"));
        }
    }
}
