using System;
using System.IO;
using System.Linq;
using Docflow2.Recorder;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Docflow2.Tests
{
    public class RecorderDiagLogTests
    {
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Navicraft", "recorder_diag.log");

        [Fact]
        public void Log_WritesOneJsonLinePerCall()
        {
            int before = File.Exists(LogPath) ? File.ReadAllLines(LogPath).Length : 0;
            RecorderDiagLog.Log(new { t = "step", n = 1 });
            RecorderDiagLog.Log(new { t = "end", steps = 2 });

            var lines = File.ReadAllLines(LogPath).Skip(before).ToArray();
            Assert.Equal(2, lines.Length);
            Assert.Equal("step", (string?)JObject.Parse(lines[0])["t"]);
            Assert.Equal(2, (int)JObject.Parse(lines[1])["steps"]!);
        }

        [Fact]
        public void Log_MovesTheFileToLog1PastOneMegabyte()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            File.WriteAllText(LogPath, new string('x', 1048577));
            RecorderDiagLog.Log(new { t = "after" });

            Assert.Equal(1048577, new FileInfo(LogPath + ".1").Length);
            var lines = File.ReadAllLines(LogPath);
            Assert.Single(lines);
            Assert.Equal("after", (string?)JObject.Parse(lines[0])["t"]);
        }
    }
}
