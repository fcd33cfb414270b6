using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Markdig;

namespace Docflow2.Core
{
    /// <summary>
    /// 配布ビューアー：複数のマニュアルを画像ごと1つのHTMLファイルへまとめて書き出す（外部ファイル不要）。
    /// </summary>
    public static class ViewerExporter
    {
        public class ManualRef
        {
            public string? Name { get; set; }
            public string? MdPath { get; set; }
        }

        private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UsePipeTables().Build();
        private static readonly Regex ImgSrc = new Regex("<img src=\"([^\"]+)\"", RegexOptions.Compiled);

        /// <summary>outDir に「タイトル.html」を書き出し、そのフルパスを返す。</summary>
        public static string ExportSelfContainedHtml(List<ManualRef> manuals, string outDir, string? title, bool isPro,
            bool includeChecklist = false, string? brandPrimary = null, string? brandAccent = null, string? brandBg = null,
            string[]? credit = null)
        {
            Directory.CreateDirectory(outDir);
            string docTitle = string.IsNullOrWhiteSpace(title) ? "マニュアル" : title.Trim();

            var nav = new StringBuilder();
            var body = new StringBuilder();
            for (int i = 0; i < manuals.Count; i++)
            {
                var m = manuals[i];
                string name = string.IsNullOrEmpty(m.Name) ? Path.GetFileName(Path.GetDirectoryName(m.MdPath) ?? "") : m.Name;
                string md = File.ReadAllText(m.MdPath ?? "", Encoding.UTF8);
                string html = Markdown.ToHtml(md, Pipeline);
                // 相対パスの画像は data URI にして埋め込む
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(m.MdPath!)) ?? "";
                html = ImgSrc.Replace(html, x => "<img src=\"" + InlineImage(baseDir, x.Groups[1].Value) + "\"");
                // チェックリスト：各ステップ見出しの前にチェックボックス
                if (includeChecklist) html = html.Replace("<h2>", "<h2><input type=\"checkbox\" class=\"step-check\"> ");

                nav.Append("<li><a href=\"#manual-").Append(i + 1).Append("\">").Append(WebUtility.HtmlEncode(name)).Append("</a></li>\n");
                body.Append("<section class=\"manual\" id=\"manual-").Append(i + 1).Append("\">\n").Append(html).Append("</section>\n");
            }

            var footer = new StringBuilder();
            if (!isPro && credit != null)
            {
                footer.Append("<footer class=\"credit\">\n");
                foreach (var line in credit) footer.Append("<p>").Append(WebUtility.HtmlEncode(line)).Append("</p>\n");
                footer.Append("</footer>\n");
            }

            string page = "<!DOCTYPE html>\n<html lang=\"ja\">\n<head>\n<meta charset=\"UTF-8\">\n"
                + "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n"
                + "<title>" + WebUtility.HtmlEncode(docTitle) + "</title>\n<style>\n"
                + ":root { --primary:" + (brandPrimary ?? "#2563EB") + "; --accent:" + (brandAccent ?? "#1E3A5F") + "; --bg:" + (brandBg ?? "#F8FAFC") + "; }\n"
                + "body { margin:0; font-family:'Yu Gothic UI','Meiryo',sans-serif; color:#1E293B; background:var(--bg); line-height:1.7; }\n"
                + "header { background:var(--primary); color:#fff; padding:14px 24px; }\n"
                + "header h1 { margin:0; font-size:1.4em; }\n"
                + "nav { padding:12px 24px; border-bottom:1px solid #E2E8F0; background:#fff; }\n"
                + "nav a { color:var(--accent); }\n"
                + "main { max-width:960px; margin:0 auto; padding:16px 24px; }\n"
                + ".manual { background:#fff; border:1px solid #E2E8F0; border-radius:8px; padding:8px 24px; margin:16px 0; }\n"
                + ".manual h1 { color:var(--accent); border-bottom:3px solid var(--primary); }\n"
                + ".manual h2 { border-left:5px solid var(--primary); padding-left:8px; }\n"
                + ".manual img { max-width:100%; border:1px solid #E2E8F0; }\n"
                + ".manual table { border-collapse:collapse; } .manual td, .manual th { border:1px solid #CBD5E1; padding:4px 8px; }\n"
                + ".step-check { width:1.1em; height:1.1em; margin-right:6px; }\n"
                + ".credit { text-align:center; color:#64748B; font-size:0.85em; padding:16px; }\n"
                + "</style>\n</head>\n<body>\n"
                + "<header><h1>" + WebUtility.HtmlEncode(docTitle) + "</h1></header>\n"
                + "<nav><ul>\n" + nav + "</ul></nav>\n"
                + "<main>\n" + body + "</main>\n"
                + footer
                + "</body>\n</html>\n";

            string fileName = docTitle;
            foreach (char c in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(c, '_');
            string outPath = Path.GetFullPath(Path.Combine(outDir, fileName + ".html"));
            File.WriteAllText(outPath, page, new UTF8Encoding(false));
            return outPath;
        }

        // 相対パスの画像ファイルを data URI に変換する（無い画像・外部URLはそのまま）
        private static string InlineImage(string baseDir, string src)
        {
            if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || src.Contains("://")) return src;
            string path = Path.Combine(baseDir, Uri.UnescapeDataString(src));
            if (!File.Exists(path)) return src;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            string mime = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".gif" ? "image/gif" : ext == ".svg" ? "image/svg+xml" : ext == ".webp" ? "image/webp" : "image/png";
            return "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
        }
    }
}
