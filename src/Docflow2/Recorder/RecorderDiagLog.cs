/*
 * Appends diagnostic records, one JSON line each, to a log file in the roaming AppData folder,
 * creating the folder as needed and rotating the file once it grows past 1 MB.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Docflow2.Recorder
{
    /// <summary>
    /// 診断ログ。%APPDATA%\Navicraft\recorder_diag.log に1行1JSONで追記する。
    /// 書き込みに失敗しても例外は外へ出さない。
    /// </summary>
    internal static class RecorderDiagLog
    {
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Navicraft", "recorder_diag.log");

        private const long MaxBytes = 1048576; // 1MB
        private static readonly object SyncRoot = new object();

        public static void Log(object data)
        {
            try
            {
                // The lock keeps rotation and appends from interleaving across threads of this
                // process.
                lock (SyncRoot)
                {
                    var dir = Path.GetDirectoryName(LogPath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // Rotation has its own catch, so a failed rename still lets the line be
                    // appended to the current file.
                    RotateIfNeeded();
                    var line = JsonConvert.SerializeObject(data);
                    File.AppendAllText(LogPath, line + Environment.NewLine,
                        new System.Text.UTF8Encoding(false));
                }
            }
            catch (Exception) { }
        }

        /// <summary>サイズ超過で一世代（.log.1）に退避し、無限増殖を防ぐ。</summary>
        private static void RotateIfNeeded()
        {
            try
            {
                var fi = new FileInfo(LogPath);
                // The size is checked before each write, so the file can end a little over
                // 1,048,576 bytes. The old .log.1 is deleted first because File.Move does not
                // overwrite, which leaves at most two files.
                if (fi.Exists && fi.Length > MaxBytes)
                {
                    var old = LogPath + ".1";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(LogPath, old);
                }
            }
            catch (Exception) { }
        }
    }
}
