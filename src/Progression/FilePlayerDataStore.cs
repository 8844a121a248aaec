using System;
using System.IO;

namespace ElteRel.Progression
{
    /// <summary>The save as one JSON file, by default <c>elterel-player.json</c>
    /// under <c>Application.persistentDataPath</c>. Each write keeps the
    /// previous file as a <c>.bak</c> backup.</summary>
    public sealed class FilePlayerDataStore : IPlayerDataStore
    {
        public readonly string Path;

        public FilePlayerDataStore(string path = null)
        {
            // A null path selects the default file under persistentDataPath.
            Path = path ?? System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "elterel-player.json");
        }

        public string Describe => Path;

        private string BackupPath => Path + ".bak";
        private string TempPath => Path + ".tmp";

        public bool TryRead(out string json, out string error)
        {
            json = null;
            error = null;
            try
            {
                // The main file always wins over the backup.
                if (File.Exists(Path)) { json = File.ReadAllText(Path); return true; }
                // A write interrupted between File.Replace's two steps leaves
                // only the backup behind; use it rather than starting fresh.
                if (File.Exists(BackupPath)) { json = File.ReadAllText(BackupPath); return true; }
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public void Write(string json)
        {
            string directory = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            // Write-and-swap: the destination is replaced only after the new
            // content is fully on disk, and Replace keeps the previous file as
            // the backup, so a crash mid-write leaves one intact copy.
            File.WriteAllText(TempPath, json);
            // File.Replace needs an existing destination, so the first ever write moves the temp
            // file into place instead.
            if (File.Exists(Path)) File.Replace(TempPath, Path, BackupPath, ignoreMetadataErrors: true);
            else File.Move(TempPath, Path);
        }

        public void QuarantineCorrupt(string reason)
        {
            try
            {
                if (!File.Exists(Path)) return;
                // The stamp has one-second resolution. With overwrite on, two quarantines in the
                // same second keep only the later copy.
                string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                File.Copy(Path, Path + ".corrupt-" + stamp, overwrite: true);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ElteRel] Could not keep a copy of the unreadable save: " + ex.Message);
            }
        }
    }
}
