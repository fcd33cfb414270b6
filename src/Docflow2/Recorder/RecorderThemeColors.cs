namespace Docflow2.Recorder
{
    /// <summary>RecorderTheme の1テーマ分の色（#RRGGBB）。</summary>
    internal class RecorderThemeColors
    {
        public string Bg { get; set; } = "";
        public string Border { get; set; } = "";
        public string Accent { get; set; } = "";
        public string TextOnAccent { get; set; } = "";
        public string AccentSecondary { get; set; } = "";
        public string TextOnSecondary { get; set; } = "";
        public string Text { get; set; } = "";
    }
}
