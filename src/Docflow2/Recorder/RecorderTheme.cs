/*
 * Maps a theme ID to a set of hex color strings for the recorder's helper windows and turns those
 * strings into brushes.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace Docflow2.Recorder
{
    /// <summary>
    /// 操作記録の各補助ウィンドウ用テーマパレット。
    /// テーマIDはUI生成時に渡す。未指定・不明なIDのときは retro を使う。
    /// </summary>
    internal static class RecorderTheme
    {
        /// <summary>キー: 背景 / ボーダー / アクセント / アクセント上の文字 / セカンダリ面 / セカンダリ上の文字 / 通常文字</summary>
        private static readonly Dictionary<string, RecorderThemeColors> Palette = new Dictionary<string, RecorderThemeColors>
        {
            ["modern"] = new RecorderThemeColors { Bg = "#F8FAFC", Border = "#2563EB", Accent = "#2563EB", TextOnAccent = "#FFFFFF", AccentSecondary = "#F1F5F9", TextOnSecondary = "#475569", Text = "#1E293B" },
            ["retro"] = new RecorderThemeColors { Bg = "#FFFBEB", Border = "#FCD34D", Accent = "#FCD34D", TextOnAccent = "#78350F", AccentSecondary = "#FDE68A", TextOnSecondary = "#78350F", Text = "#78350F" },
            ["simple"] = new RecorderThemeColors { Bg = "#FFFFFF", Border = "#475569", Accent = "#475569", TextOnAccent = "#FFFFFF", AccentSecondary = "#E5E7EB", TextOnSecondary = "#334155", Text = "#1F2937" },
            ["grayscale"] = new RecorderThemeColors { Bg = "#E6E6E6", Border = "#595959", Accent = "#595959", TextOnAccent = "#FFFFFF", AccentSecondary = "#D9D9D9", TextOnSecondary = "#333333", Text = "#202020" },
            ["black"] = new RecorderThemeColors { Bg = "#1A1A1C", Border = "#C9A675", Accent = "#C9A675", TextOnAccent = "#1A1A1C", AccentSecondary = "#232326", TextOnSecondary = "#CBD5E1", Text = "#D4D4D8" },
        };

        /// <summary>
        /// Lookup is case-sensitive. A null, empty or unknown ID, or a differently cased one such
        /// as "Modern", returns the retro palette.
        /// </summary>
        public static RecorderThemeColors Get(string themeId)
        {
            if (!string.IsNullOrEmpty(themeId) && Palette.TryGetValue(themeId, out var c)) return c;
            return Palette["retro"];
        }

        public static SolidColorBrush Brush(string hex)
        {
            // ConvertFromString accepts both "#RRGGBB" and the "#AARRGGBB" that SetAlpha produces.
            // A string it cannot parse throws here.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush read-only, so it can be shared and used from any thread.
            b.Freeze();
            return b;
        }
    }
}
