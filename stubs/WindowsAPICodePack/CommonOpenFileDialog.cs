// stubs/: Microsoft.WindowsAPICodePack.Dialogs の代替（NuGet からは取得できないため）。
// MainWindow.HandleBrowseFolder が呼ぶメンバーだけを持ち、WinForms の FolderBrowserDialog に委ねる。
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public string Title { get; set; } = "";
        public string FileName { get; private set; } = "";

        /// <summary>フォルダ選択（IsFolderPicker）として、ownerWindowHandle のウィンドウを親にしてフォルダ選択ダイアログを表示する。</summary>
        public CommonFileDialogResult ShowDialog(IntPtr ownerWindowHandle)
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = Title,
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true
            };
            var result = dlg.ShowDialog(new Docflow2.UI.MainWindow.WindowWrapper(ownerWindowHandle));
            if (result != DialogResult.OK) return CommonFileDialogResult.Cancel;
            FileName = dlg.SelectedPath;
            return CommonFileDialogResult.Ok;
        }
    }
}
