namespace Docflow2.Core
{
    /// <summary>config.json に保存するアプリ設定。ConfigService が読み書きする。</summary>
    public class DocflowConfig
    {
        /// <summary>ワークスペースのフォルダ（docs / app_system を置く場所）</summary>
        public string? BaseDirectory { get; set; }
        /// <summary>AI校正で共有するプロンプト</summary>
        public string? SharedPrompt { get; set; }
        /// <summary>AIサービスのURL</summary>
        public string? AiServiceUrl { get; set; }

        // ウィンドウ位置とサイズ。位置は保存されるまで NaN（既定位置のまま）。
        public double WindowLeft { get; set; } = double.NaN;
        public double WindowTop { get; set; } = double.NaN;
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public bool WindowMaximized { get; set; }
    }
}
