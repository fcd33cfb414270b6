/*
 * Dialog that edits one step's memo: it shows the step number, preloads the current memo, and
 * reports the trimmed text through MemoText and DialogResult.
 */
using System.Windows;
using System.Windows.Input;

namespace Docflow2.Recorder
{
    /// <summary>操作記録中に任意のステップへ1行説明（メモ）を付けるためのダイアログ。</summary>
    public partial class RecorderMemoWindow : Window
    {
        public string MemoText { get; private set; }

        public RecorderMemoWindow(int stepNumber, string currentMemo, string themeId = null)
        {
            InitializeComponent();
            TxtCaption.Text = "ステップ " + stepNumber + " に1行説明を追加";
            TxtMemo.Text = currentMemo ?? string.Empty;
            ApplyTheme(themeId);
            // Focusing the box and selecting all its text once loaded lets typing replace the old
            // memo at once.
            Loaded += (s, e) => { TxtMemo.Focus(); TxtMemo.SelectAll(); };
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
            MemoText = TxtMemo.Text.Trim();
            // A memo that is empty after trimming counts as a cancel: DialogResult is false even
            // though MemoText is then an empty string.
            DialogResult = !string.IsNullOrEmpty(MemoText);
            Close();
        }

        private void Cancel()
        {
            DialogResult = false;
            Close();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e) { Confirm(); }
        private void BtnCancel_Click(object sender, RoutedEventArgs e) { Cancel(); }

        private void TxtMemo_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter confirms and Escape cancels, the same as the two buttons.
            if (e.Key == Key.Return) Confirm();
            else if (e.Key == Key.Escape) Cancel();
        }
    }
}
