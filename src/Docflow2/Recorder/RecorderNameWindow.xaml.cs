/*
 * Dialog that asks for a name, with optional replacement title, caption and OK text, and returns
 * it through ManualName with characters that are invalid in file names replaced.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Docflow2.Recorder
{
    /// <summary>説明書名の入力ダイアログ。OKで ManualName を確定して閉じる。
    /// title/caption/okText を指定すると表示文言を差し替えられる。</summary>
    public partial class RecorderNameWindow : Window
    {
        public string ManualName { get; private set; }

        public RecorderNameWindow(
            string defaultName,
            string themeId = null,
            string title = null,
            string caption = null,
            string okText = null)
        {
            InitializeComponent();
            // ManualName holds the default until the user confirms, so a blank entry or a cancel
            // leaves it unchanged. The default itself is not sanitized.
            ManualName = defaultName;
            TxtName.Text = defaultName;
            // Null or empty arguments keep the texts set in the XAML.
            if (!string.IsNullOrEmpty(title)) Title = title;
            if (!string.IsNullOrEmpty(caption)) TxtCaption.Text = caption;
            if (!string.IsNullOrEmpty(okText)) BtnOk.Content = okText;
            ApplyTheme(themeId);
            Loaded += (s, e) => { TxtName.Focus(); TxtName.SelectAll(); };
        }

        private void ApplyTheme(string themeId)
        {
            var c = RecorderTheme.Get(themeId);
            Background = RecorderTheme.Brush(c.Bg);
            TxtCaption.Foreground = RecorderTheme.Brush(c.Text);
            BtnOk.Background = RecorderTheme.Brush(c.Accent);
            BtnOk.Foreground = RecorderTheme.Brush(c.TextOnAccent);
        }

        private void Confirm()
        {
            var val = TxtName.Text.Trim();
            if (!string.IsNullOrEmpty(val)) ManualName = SanitizeFolderName(val);
            // OK always returns true, even for blank input, which keeps the default name.
            DialogResult = true;
            Close();
        }

        private static string SanitizeFolderName(string name)
        {
            // Each character the platform forbids in file names becomes an underscore, so on
            // Windows "a/b:c" becomes "a_b_c".
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e) { Confirm(); }
        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private void TxtName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) Confirm();
            else if (e.Key == Key.Escape) { DialogResult = false; Close(); }
        }
    }
}
