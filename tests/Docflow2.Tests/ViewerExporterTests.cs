using System;
using System.Collections.Generic;
using System.IO;
using Docflow2.Core;
using Xunit;

namespace Docflow2.Tests
{
    public class ViewerExporterTests
    {
        [Fact]
        public void Export_InlinesImages_AndAddsChecklistCreditAndBrandOnlyWhenAsked()
        {
            var root = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
            var a = Path.Combine(root, "Setup");
            var b = Path.Combine(root, "Login");
            Directory.CreateDirectory(Path.Combine(a, "img"));
            Directory.CreateDirectory(b);
            File.WriteAllBytes(Path.Combine(a, "img", "001.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
            File.WriteAllText(Path.Combine(a, "manual.md"), "# Setup\n\n## 設定を開く\n\n![](./img/001.png)\n\n| a | b |\n|---|---|\n| 1 | 2 |\n");
            File.WriteAllText(Path.Combine(b, "manual.md"), "# Login\n\n## ログインする\n");
            var manuals = new List<ViewerExporter.ManualRef>
            {
                new ViewerExporter.ManualRef { Name = "Setup <初期設定>", MdPath = Path.Combine(a, "manual.md") },
                new ViewerExporter.ManualRef { Name = "Login", MdPath = Path.Combine(b, "manual.md") },
            };
            var credit = new[] { "無料版で作成" };

            var plainPath = ViewerExporter.ExportSelfContainedHtml(manuals, Path.Combine(root, "out"), "社内手順", true);
            Assert.Equal(Path.Combine(root, "out", "社内手順.html"), plainPath);
            var plain = File.ReadAllText(plainPath);
            Assert.Contains("Setup &lt;初期設定&gt;", plain);
            Assert.Contains("href=\"#manual-2\">Login</a>", plain);
            Assert.Contains("src=\"data:image/png;base64,iVBORwECAw==\"", plain);
            Assert.Contains("<table>", plain);
            Assert.DoesNotContain("type=\"checkbox\"", plain);
            Assert.DoesNotContain("#FF0066", plain);

            var pro = File.ReadAllText(ViewerExporter.ExportSelfContainedHtml(manuals, Path.Combine(root, "out"), "pro", true, true, "#FF0066", null, null, credit));
            Assert.Contains("<h2><input type=\"checkbox\"", pro);
            Assert.Contains("#FF0066", pro);
            Assert.DoesNotContain("無料版で作成", pro);

            var free = File.ReadAllText(ViewerExporter.ExportSelfContainedHtml(manuals, Path.Combine(root, "out"), "free", false, false, null, null, null, credit));
            Assert.Contains("無料版で作成", free);
        }
    }
}
