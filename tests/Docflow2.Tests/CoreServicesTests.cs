using System;
using System.IO;
using System.Linq;
using Docflow2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Docflow2.Tests
{
    public class CoreServicesTests
    {
        private static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "docflow2-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Docflow2.Tests", "config.json");

        [Fact]
        public void ConfigService_SavesAndLoadsBack_AndCorruptFileGivesDefaults()
        {
            var svc = new ConfigService();
            svc.Save(new DocflowConfig { BaseDirectory = "/work/manuals", WindowLeft = 120, WindowWidth = 900, WindowMaximized = true });
            Assert.True(svc.Exists());
            var back = svc.Load();
            Assert.Equal("/work/manuals", back.BaseDirectory);
            Assert.Equal(120, back.WindowLeft);
            Assert.True(double.IsNaN(back.WindowTop));
            Assert.Equal(900, back.WindowWidth);
            Assert.True(back.WindowMaximized);

            File.WriteAllText(ConfigPath, "{ not json");
            var def = svc.Load();
            Assert.Null(def.BaseDirectory);
            Assert.True(double.IsNaN(def.WindowLeft));
        }

        [Fact]
        public void DirectoryInitializer_CreatesWorkspaceFolders_AndCanRunTwice()
        {
            var root = TempDir();
            new DirectoryInitializer().Initialize(root);
            new DirectoryInitializer().Initialize(root);
            foreach (var d in new[] { "docs", "app_system/backups", "app_system/locks", "app_system/annotations", "app_system/trash", "app_system/templates" })
                Assert.True(Directory.Exists(Path.Combine(root, d)), d);
        }

        [Fact]
        public void FileLockManager_RefusesAnotherUser_TakesOverSameUser()
        {
            var md = Path.Combine(TempDir(), "manual.md");
            var locks = new FileLockManager();
            Assert.True((bool)JObject.FromObject(locks.TryAcquireLock(md, "alice"))["success"]!);

            var refused = JObject.FromObject(locks.TryAcquireLock(md, "bob"));
            Assert.False((bool)refused["success"]!);
            Assert.Equal("alice", (string?)refused["lockedBy"]);

            Assert.True((bool)JObject.FromObject(locks.TryAcquireLock(md, "alice"))["success"]!);
        }

        [Fact]
        public void FileLockManager_TakesOverLockIdleFor30Minutes()
        {
            var md = Path.Combine(TempDir(), "manual.md");
            var lockPath = Path.Combine(Path.GetDirectoryName(md)!, ".lock-manual.md.json");
            File.WriteAllText(lockPath, JsonConvert.SerializeObject(new FileLockManager.LockInfo
            { User = "alice", LastAccessed = DateTimeOffset.Now.AddMinutes(-31), LockFilePath = lockPath }));

            var taken = JObject.FromObject(new FileLockManager().TryAcquireLock(md, "bob"));
            Assert.True((bool)taken["success"]!);
            Assert.Equal("bob", (string?)taken["lockedBy"]);
        }

        [Fact]
        public void FileLockManager_OnlyOneOfTwoConcurrentCallersGetsANewLock()
        {
            var dir = TempDir();
            for (int i = 0; i < 100; i++)
            {
                var md = Path.Combine(dir, "manual" + i + ".md");
                using var start = new System.Threading.Barrier(2);
                var tries = new[] { "alice", "bob" }.Select(user => System.Threading.Tasks.Task.Run(() =>
                {
                    start.SignalAndWait();
                    return JObject.FromObject(new FileLockManager().TryAcquireLock(md, user));
                })).ToArray();
                Assert.Equal(1, tries.Count(t => (bool)t.Result["success"]!));
            }
        }

        [Fact]
        public void FileLockManager_CleanupKeepsALockFileTakenOverElsewhere()
        {
            var md = Path.Combine(TempDir(), "manual.md");
            var lockPath = Path.Combine(Path.GetDirectoryName(md)!, ".lock-manual.md.json");
            new FileLockManager().TryAcquireLock(md, "alice");
            var locks = (System.Collections.Concurrent.ConcurrentDictionary<string, FileLockManager.LockInfo>)typeof(FileLockManager)
                .GetField("_locks", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
            locks[md].LastAccessed = DateTimeOffset.Now.AddMinutes(-31);
            // 別プロセスの bob が期限切れのロックを引き継いだ
            File.WriteAllText(lockPath, JsonConvert.SerializeObject(new FileLockManager.LockInfo
            { User = "bob", LastAccessed = DateTimeOffset.Now, LockFilePath = lockPath }));

            new FileLockManager().TryAcquireLock(Path.Combine(TempDir(), "other.md"), "alice");
            Assert.True(File.Exists(lockPath));
            Assert.False((bool)JObject.FromObject(new FileLockManager().TryAcquireLock(md, "alice"))["success"]!);
        }

        [Fact]
        public void FileLockManager_ReleasesOnlyForTheHolder()
        {
            var md = Path.Combine(TempDir(), "manual.md");
            var lockPath = Path.Combine(Path.GetDirectoryName(md)!, ".lock-manual.md.json");
            var locks = new FileLockManager();
            locks.TryAcquireLock(md, "alice");

            locks.ReleaseLock(md, "bob");
            Assert.True(File.Exists(lockPath));
            locks.ReleaseLock(md, "alice");
            Assert.False(File.Exists(lockPath));
            Assert.True((bool)JObject.FromObject(locks.TryAcquireLock(md, "bob"))["success"]!);
        }
    }
}
