/*
 * Stores app settings and per-document edit locks on disk. ConfigService reads and writes one JSON
 * settings file under the user's roaming AppData folder, and DirectoryInitializer creates the
 * folder tree under a base folder. FileLockManager claims a Markdown file for one user by writing
 * a JSON lock file beside it. Any process can see the lock files, and a static in-process map lets
 * a process delete the locks it wrote itself once they pass the 30-minute timeout.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace Docflow2.Core
{
    public class ConfigService
    {
        // ユーザーごとのAppData配下、アセンブリ名のフォルダに config.json を置く。
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Assembly.GetExecutingAssembly().GetName().Name,
            "config.json");

        public bool Exists() => File.Exists(ConfigPath);

        /// <summary>
        /// Callers never get null. A missing file, a file holding the JSON literal null, or any
        /// read or parse error all yield a new default DocflowConfig, so use Exists to tell a first
        /// run from this fallback.
        /// </summary>
        public DocflowConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                    return JsonConvert.DeserializeObject<DocflowConfig>(File.ReadAllText(ConfigPath)) ?? new DocflowConfig();
            }
            catch { }
            return new DocflowConfig();
        }

        /// <summary>一時ファイルに書いてから差し替える。書き込み途中のクラッシュでconfig.jsonが壊れないようにする。</summary>
        public void Save(DocflowConfig config)
        {
            // Unlike Load, Save lets IO errors reach the caller. The folder must exist first
            // because WriteAllText does not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            var tempPath = ConfigPath + ".tmp";
            File.WriteAllText(tempPath, JsonConvert.SerializeObject(config, Formatting.Indented));
            // Overwrite is set because config.json exists after the first save, and without it
            // File.Copy would throw.
            File.Copy(tempPath, ConfigPath, true);
            File.Delete(tempPath);
        }
    }

    public class DirectoryInitializer
    {
        /// <summary>
        /// CreateDirectory also creates missing parents and does nothing for folders that already
        /// exist, so calling this again on a base folder that is already set up is harmless.
        /// </summary>
        public void Initialize(string baseDir)
        {
            var dirs = new[]
            {
                Path.Combine(baseDir, "docs"),
                Path.Combine(baseDir, "app_system", "backups"),
                Path.Combine(baseDir, "app_system", "locks"),
                Path.Combine(baseDir, "app_system", "annotations"),
                Path.Combine(baseDir, "app_system", "trash"),
                Path.Combine(baseDir, "app_system", "templates")
            };
            foreach (var d in dirs) Directory.CreateDirectory(d);
        }
    }

    public class FileLockManager
    {
        /// <summary>
        /// Shape of a lock file's JSON. LastAccessed is the time the lock was written, and the
        /// 30-minute timeout runs from it.
        /// </summary>
        public class LockInfo
        {
            public string User { get; set; }
            public DateTimeOffset LastAccessed { get; set; }
            public string LockFilePath { get; set; }
        }

        /// <summary>
        /// Static, so every FileLockManager instance in the process shares it. It is keyed by the
        /// Markdown path and used only to find this process's expired locks.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, LockInfo> _locks
            = new System.Collections.Concurrent.ConcurrentDictionary<string, LockInfo>();
        private static readonly TimeSpan LockTimeout = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Returns an anonymous object: success true with lockedBy, success false with lockedBy and
        /// expiresAt when another user holds a fresh lock, or success false with error. For
        /// example, another user's lock written 20 minutes ago is refused with expiresAt 10 minutes
        /// ahead. After 30 minutes, or for the same user, the file is overwritten and the caller
        /// gets the lock.
        /// </summary>
        public object TryAcquireLock(string mdPath, string userName)
        {
            var lockPath = GetLockFilePath(mdPath);
            CleanupExpiredLocks();

            bool exists = File.Exists(lockPath);
            if (exists)
            {
                try
                {
                    // A corrupt lock file is ignored and then overwritten, which gives the lock to the
                    // caller. One that another caller holds open, or has created and not yet written,
                    // is not taken.
                    var info = JsonConvert.DeserializeObject<LockInfo>(File.ReadAllText(lockPath))
                        ?? throw new IOException("ロックファイルは他の利用者が書き込み中です");
                    if (info.User != userName && DateTimeOffset.Now - info.LastAccessed < LockTimeout)
                        return new { success = false, lockedBy = info.User, expiresAt = info.LastAccessed + LockTimeout };
                }
                catch (IOException ex) when (ex is not FileNotFoundException) { return new { success = false, error = ex.Message }; }
                catch { }
            }

            var lockInfo = new LockInfo { User = userName, LastAccessed = DateTimeOffset.Now, LockFilePath = lockPath };
            try
            {
                var dir = Path.GetDirectoryName(lockPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // With no lock file before, CreateNew fails when another caller has created it since,
                // so of two callers racing for a new lock only the first gets it.
                using (var stream = new FileStream(lockPath, exists ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream))
                    writer.Write(JsonConvert.SerializeObject(lockInfo));
                // The entry is recorded only after the file is written, so a failed write leaves
                // nothing here to clean up.
                _locks[mdPath] = lockInfo;
                return new { success = true, lockedBy = userName };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Deletes the lock file only when it names this user. A lock held by someone else, a
        /// missing file or an unreadable one is left alone without error.
        /// </summary>
        public void ReleaseLock(string mdPath, string userName)
        {
            var lockPath = GetLockFilePath(mdPath);
            if (File.Exists(lockPath))
            {
                try
                {
                    var info = JsonConvert.DeserializeObject<LockInfo>(File.ReadAllText(lockPath));
                    if (info.User == userName)
                    {
                        File.Delete(lockPath);
                        LockInfo removed;
                        _locks.TryRemove(mdPath, out removed);
                    }
                }
                catch { }
            }
        }

        private string GetLockFilePath(string mdPath)
        {
            var dir = Path.GetDirectoryName(mdPath);
            var fileName = Path.GetFileName(mdPath);
            // For C:\docs\a.md this gives C:\docs\.lock-a.md.json, beside the document.
            return Path.Combine(dir, ".lock-" + fileName + ".json");
        }

        private void CleanupExpiredLocks()
        {
            foreach (var kvp in _locks)
            {
                // The entry leaves the map once past the timeout whether or not the file could be
                // deleted. ConcurrentDictionary allows removal while it is being enumerated.
                if (DateTimeOffset.Now - kvp.Value.LastAccessed > LockTimeout)
                {
                    if (File.Exists(kvp.Value.LockFilePath))
                    {
                        try
                        {
                            // Only the lock file this process wrote is deleted; one taken over since
                            // by another process names another user or time and stays.
                            var info = JsonConvert.DeserializeObject<LockInfo>(File.ReadAllText(kvp.Value.LockFilePath));
                            if (info.User == kvp.Value.User && info.LastAccessed == kvp.Value.LastAccessed)
                                File.Delete(kvp.Value.LockFilePath);
                        }
                        catch { }
                    }
                    LockInfo removed;
                    _locks.TryRemove(kvp.Key, out removed);
                }
            }
        }
    }
}
