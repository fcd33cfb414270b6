/*
 * Floating panel that lists recorded steps with thumbnails and shows a hint line. Steps is the
 * list's item source, so AddStep only appends to it. SetGhostHint and FlashGhost share the hint's
 * default text, which is captured from the XAML on first use, and one timer restores that text.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Docflow2.Recorder
{
    public class RecorderPanelStepItem
    {
        public string Label { get; set; }
        public BitmapSource Thumbnail { get; set; }
    }

    public partial class RecorderPanelWindow : Window
    {
        /// <summary>
        /// The hint text from before either method first changed it. SetGhostHint restores it when
        /// given null, and the flash timer restores it on each tick.
        /// </summary>
        private string _ghostDefault;
        private DispatcherTimer _ghostTimer;

        public ObservableCollection<RecorderPanelStepItem> Steps { get; } = new ObservableCollection<RecorderPanelStepItem>();

        public RecorderPanelWindow(string themeId = null)
        {
            InitializeComponent();
            StepList.ItemsSource = Steps;
            ApplyTheme(themeId);
        }

        private void ApplyTheme(string themeId)
        {
            var c = RecorderTheme.Get(themeId);
            PanelBorder.Background = RecorderTheme.Brush(SetAlpha(c.Bg, 0xD9));
            PanelBorder.BorderBrush = RecorderTheme.Brush(c.Border);
            PanelTitle.Foreground = RecorderTheme.Brush(c.Text);
            Resources["PanelItemText"] = RecorderTheme.Brush(c.Text);
        }

        private static string SetAlpha(string hexRgb, byte alpha)
        {
            // "#RRGGBB" に AlphaRGB 形式の透過を付ける
            var rgb = hexRgb.StartsWith("#") ? hexRgb.Substring(1) : hexRgb;
            // With the 0xD9 used above, "#FFFBEB" becomes "#D9FFFBEB", about 85% opaque (217 of
            // 255).
            return "#" + alpha.ToString("X2") + rgb;
        }

        /// <summary>ヒント文言を差し替える。null で既定の文言に戻す。</summary>
        public void SetGhostHint(string text)
        {
            if (_ghostDefault == null) _ghostDefault = GhostHint.Text;
            // This does not stop a pending flash, and that flash's tick still resets the text to
            // the default.
            GhostHint.Text = text ?? _ghostDefault;
        }

        /// <summary>ヒント欄に一時的に文言を強調表示し、1.5秒後に既定表示へ戻す。</summary>
        public void FlashGhost(string text)
        {
            if (_ghostDefault == null) _ghostDefault = GhostHint.Text;
            GhostHint.Text = text;
            GhostHint.Opacity = 1.0;
            GhostHint.FontWeight = FontWeights.Bold;
            // The timer is created once and reused. Stopping before starting restarts the 1.5
            // seconds, so rapid flashes end 1.5 s after the last one.
            if (_ghostTimer == null)
            {
                _ghostTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                _ghostTimer.Tick += (s, e) =>
                {
                    _ghostTimer.Stop();
                    GhostHint.Text = _ghostDefault;
                    GhostHint.Opacity = 0.55;
                    GhostHint.FontWeight = FontWeights.Normal;
                };
            }
            _ghostTimer.Stop();
            _ghostTimer.Start();
        }

        public void AddStep(int number, string heading, BitmapSource thumbnail)
        {
            Steps.Add(new RecorderPanelStepItem { Label = number + ". " + heading, Thumbnail = thumbnail });
            // For number 3 the label reads "3. " followed by the heading. Scrolling to the end
            // keeps the newest step in view.
            ScrollHost.ScrollToEnd();
        }
    }
}
