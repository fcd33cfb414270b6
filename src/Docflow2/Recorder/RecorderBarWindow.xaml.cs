using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Navicraft.Webext;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace Docflow2.Recorder
{
    /// <summary>
    /// 操作記録中の小さなバー。画面の左クリックごとにスクリーンショットを img/ に保存し、
    /// 手順を manual.md へ追記する。閉じると SessionEnded を一度だけ通知する。
    /// </summary>
    public partial class RecorderBarWindow : Window
    {
        /// <summary>Web要素名の記録（有料機能）を使えるか。MainWindow が開始前に設定する。</summary>
        public static bool WebRecordingAllowed { get; set; }

        /// <summary>記録終了（manual.md のパス, この記録で追加したステップ数）。</summary>
        public event Action<string, int>? SessionEnded;

        private class Step
        {
            public int Number;
            public string Heading = "";
            public string Image = "";
            public string? Memo;
            public DateTime ClickUtc;
            public bool Named;
            public int PanelIndex = -1;
        }

        // Web のクリック通知とマウスクリックを同じ操作とみなす時間差（ミリ秒）
        private const int WebMatchMs = 1500;
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private static string Now => DateTime.Now.ToString("o");

        private readonly string _folderPath;
        private readonly string _imgDir;
        private readonly string _mdPath;
        private readonly string _themeId;
        private readonly bool _appendMode;
        private readonly int _baseStepCount;
        private int _nextImageNo;
        private readonly List<Step> _steps = new List<Step>();
        private readonly List<WebextClickData> _webClicks = new List<WebextClickData>();
        private Task _captureChain = Task.CompletedTask;
        private RecorderPanelWindow? _panel;
        private ElementListener? _listener;
        private HookProc? _hookProc; // GC に回収されないようフィールドで保持
        private IntPtr _hook, _barHwnd, _panelHwnd, _memoHwnd;
        private bool _ended;

        public RecorderBarWindow(string displayName, string folderPath, string? themeId, bool appendMode, string? freeBadge)
        {
            InitializeComponent();
            _folderPath = folderPath;
            _themeId = themeId ?? "";
            _appendMode = appendMode;
            _imgDir = Path.Combine(folderPath, "img");
            _mdPath = Path.Combine(folderPath, "manual.md");

            Directory.CreateDirectory(_imgDir);
            if (!File.Exists(_mdPath))
            {
                // MainWindow は空の記録をこの文字列との一致で片付ける
                string title = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                File.WriteAllText(_mdPath, "# " + title + "\n\n", Utf8);
            }
            else
            {
                // 追記時は既存ステップの続き番号にする
                _baseStepCount = File.ReadAllLines(_mdPath, Encoding.UTF8).Count(l => l.StartsWith("## "));
            }
            _nextImageNo = NextImageNumber();

            TxtName.Text = displayName;
            if (!string.IsNullOrEmpty(freeBadge))
            {
                TxtBadge.Text = freeBadge;
                TxtBadge.Visibility = Visibility.Visible;
            }
            ApplyTheme();
            Loaded += OnLoaded;
        }

        private void ApplyTheme()
        {
            var c = RecorderTheme.Get(_themeId);
            BarBorder.Background = RecorderTheme.Brush(c.Bg);
            BarBorder.BorderBrush = RecorderTheme.Brush(c.Border);
            TxtName.Foreground = TxtBadge.Foreground = TxtCount.Foreground = RecorderTheme.Brush(c.Text);
            BtnMemo.Background = RecorderTheme.Brush(c.AccentSecondary);
            BtnMemo.Foreground = RecorderTheme.Brush(c.TextOnSecondary);
            BtnFinish.Background = RecorderTheme.Brush(c.Accent);
            BtnFinish.Foreground = RecorderTheme.Brush(c.TextOnAccent);
        }

        /// <summary>img/ の既存の step_NNN の番号の最大値 + 1。</summary>
        private int NextImageNumber()
        {
            int max = 0;
            foreach (var f in Directory.GetFiles(_imgDir))
            {
                var m = Regex.Match(Path.GetFileNameWithoutExtension(f), @"^step_(\d+)$");
                if (m.Success && int.TryParse(m.Groups[1].Value, out int n) && n > max) max = n;
            }
            return max + 1;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // バーは作業領域の右上、パネルはその下に並べる
            var wa = SystemParameters.WorkArea;
            Left = wa.Right - ActualWidth - 12;
            Top = wa.Top + 12;
            _panel = new RecorderPanelWindow(_themeId);
            _panel.Left = wa.Right - _panel.Width - 12;
            _panel.Top = Top + ActualHeight + 6;
            _panel.Show();

            _barHwnd = new WindowInteropHelper(this).Handle;
            _panelHwnd = new WindowInteropHelper(_panel).Handle;
            // 自分のバーとパネルがスクリーンショットに写らないようにする（Windows 10 2004 以降）
            SetWindowDisplayAffinity(_barHwnd, WDA_EXCLUDEFROMCAPTURE);
            SetWindowDisplayAffinity(_panelHwnd, WDA_EXCLUDEFROMCAPTURE);

            _hookProc = HookCallback;
            _hook = SetWindowsHookEx(WH_MOUSE_LL, _hookProc, GetModuleHandle(null), 0);
            if (_hook == IntPtr.Zero) _panel.SetGhostHint("クリックの監視を開始できませんでした");

            string listener = "off";
            if (WebRecordingAllowed)
            {
                try
                {
                    _listener = new ElementListener();
                    // 受信はスレッドプール上なので UI スレッドへ渡す
                    _listener.RawJsonReceived += json => Dispatcher.BeginInvoke(new Action(() => OnWebClick(json)));
                    _listener.Start();
                    listener = "on";
                }
                catch (Exception ex)
                {
                    _listener = null;
                    listener = "error: " + ex.Message;
                    _panel.SetGhostHint("Web要素名の記録を開始できませんでした（ポート 18080〜18085 が使用中です）");
                }
            }
            else
            {
                _panel.SetGhostHint("Web要素名の記録は有料機能です（クリック位置のみ記録中）");
            }

            RecorderDiagLog.Log(new
            {
                t = "record_start", at = Now, folder = _folderPath, append = _appendMode,
                existingSteps = _baseStepCount, firstImage = _nextImageNo, web = WebRecordingAllowed, listener, hook = _hook != IntPtr.Zero
            });
        }

        // ── マウスフック ──
        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && wParam == (IntPtr)WM_LBUTTONDOWN && !_ended)
            {
                // GetWindowRect・画面取得と同じ座標系にそろえるため、取れればカーソル位置を使う
                var pt = GetCursorPos(out var cur) ? cur : Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam).pt;
                if (!IsOwnWindow(pt))
                {
                    var utc = DateTime.UtcNow;
                    // フックはすぐ返し、記録は後で行う
                    Dispatcher.BeginInvoke(new Action(() => RecordClick(pt.X, pt.Y, utc)));
                }
            }
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        /// <summary>バー・パネル・メモ入力中のダイアログ上のクリックか。</summary>
        private bool IsOwnWindow(POINT pt)
        {
            foreach (var h in new[] { _barHwnd, _panelHwnd, _memoHwnd })
            {
                if (h != IntPtr.Zero && GetWindowRect(h, out var r) &&
                    pt.X >= r.Left && pt.X < r.Right && pt.Y >= r.Top && pt.Y < r.Bottom) return true;
            }
            return false;
        }

        // ── ステップ記録 ──
        private void RecordClick(int x, int y, DateTime clickUtc)
        {
            if (_ended) return;
            var s = new Step
            {
                Number = _baseStepCount + _steps.Count + 1,
                Image = "step_" + (_nextImageNo++).ToString("D3") + ".png",
                ClickUtc = clickUtc,
            };
            s.Heading = "ステップ " + s.Number;
            _steps.Add(s);
            try { AppendToManual(BlockOf(s)); }
            catch (Exception ex) { LogMdError(ex); }
            TxtCount.Text = _steps.Count + " ステップ";
            BtnMemo.IsEnabled = true;
            RecorderDiagLog.Log(new { t = "record_step", at = Now, n = s.Number, file = s.Image, x, y });

            // 撮影と PNG 保存は UI スレッド外で、クリック順に1枚ずつ行う
            string path = Path.Combine(_imgDir, s.Image);
            _captureChain = _captureChain
                .ContinueWith(_ => Capture(x, y, path), TaskScheduler.Default)
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => OnCaptured(s, t.Result))), TaskScheduler.Default);
            MatchWebClicks();
        }

        /// <summary>クリックした位置を含む画面を撮り、赤丸を描いて保存する。戻り値はサムネイルの PNG。</summary>
        private static byte[]? Capture(int x, int y, string path)
        {
            try
            {
                var b = WinForms.Screen.FromPoint(new Drawing.Point(x, y)).Bounds;
                using (var bmp = new Drawing.Bitmap(b.Width, b.Height))
                {
                    using (var g = Drawing.Graphics.FromImage(bmp))
                    using (var pen = new Drawing.Pen(Drawing.Color.Red, 4))
                    {
                        g.CopyFromScreen(b.Left, b.Top, 0, 0, b.Size);
                        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.DrawEllipse(pen, x - b.Left - 20, y - b.Top - 20, 40, 40);
                    }
                    bmp.Save(path, Drawing.Imaging.ImageFormat.Png);
                    using (var thumb = new Drawing.Bitmap(bmp, new Drawing.Size(240, Math.Max(1, b.Height * 240 / b.Width))))
                    using (var ms = new MemoryStream())
                    {
                        thumb.Save(ms, Drawing.Imaging.ImageFormat.Png);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                RecorderDiagLog.Log(new { t = "record_capture_error", at = Now, file = path, error = ex.Message });
                return null;
            }
        }

        private void OnCaptured(Step s, byte[]? thumbPng)
        {
            if (_ended || _panel == null) return;
            BitmapImage? thumb = null;
            if (thumbPng != null)
            {
                thumb = new BitmapImage();
                thumb.BeginInit();
                thumb.CacheOption = BitmapCacheOption.OnLoad;
                thumb.StreamSource = new MemoryStream(thumbPng);
                thumb.EndInit();
                thumb.Freeze();
            }
            s.PanelIndex = _panel.Steps.Count;
            _panel.AddStep(s.Number, s.Heading, thumb!);
            _panel.FlashGhost("ステップ " + s.Number + " を記録しました");
        }

        // ── manual.md ──
        private static string BlockOf(Step s)
            => "## " + s.Heading + "\n\n![](./img/" + s.Image + ")\n" + (s.Memo != null ? "\n" + s.Memo + "\n" : "");

        /// <summary>空行を1つ挟んで末尾にステップを追記する。</summary>
        private void AppendToManual(string block)
        {
            string text = File.Exists(_mdPath) ? File.ReadAllText(_mdPath, Encoding.UTF8).Replace("\r", "") : "";
            string sep = text.Length == 0 || text.EndsWith("\n\n") ? "" : text.EndsWith("\n") ? "\n" : "\n\n";
            File.AppendAllText(_mdPath, sep + block, Utf8);
        }

        /// <summary>このセッションで書いたステップの文面を差し替える。</summary>
        private void RewriteStep(Step s, string oldBlock)
        {
            try
            {
                string text = File.ReadAllText(_mdPath, Encoding.UTF8);
                int i = text.LastIndexOf(oldBlock, StringComparison.Ordinal);
                if (i < 0) return;
                File.WriteAllText(_mdPath, text.Substring(0, i) + BlockOf(s) + text.Substring(i + oldBlock.Length), Utf8);
            }
            catch (Exception ex) { LogMdError(ex); }
        }

        private static void LogMdError(Exception ex) { RecorderDiagLog.Log(new { t = "record_md_error", at = Now, error = ex.Message }); }

        // ── Web要素名 ──
        private void OnWebClick(string json)
        {
            if (_ended) return;
            var d = WebextClickData.Parse(json, DateTime.UtcNow);
            if (d == null || string.IsNullOrWhiteSpace(d.Label)) return;
            _webClicks.RemoveAll(w => (DateTime.UtcNow - w.ReceivedUtc).TotalSeconds > 10);
            _webClicks.Add(d);
            MatchWebClicks();
        }

        /// <summary>受信済みの通知ごとに、最近のステップのうちクリック時刻が最も近いものに名前を付ける。</summary>
        private void MatchWebClicks()
        {
            var recent = _steps.Skip(Math.Max(0, _steps.Count - 5)).ToList();
            foreach (var d in _webClicks.ToList())
            {
                var s = recent.Where(x => d.Correlates(x.ClickUtc, WebMatchMs))
                    .OrderBy(x => Math.Abs((d.ReceivedUtc - x.ClickUtc).TotalMilliseconds)).FirstOrDefault();
                if (s == null || s.Named) continue;
                _webClicks.Remove(d);
                NameStep(s, d.Label);
            }
        }

        private void NameStep(Step s, string label)
        {
            label = Regex.Replace(label, @"\s+", " ").Trim();
            if (label.Length > 40) label = label.Substring(0, 40) + "…";
            string old = BlockOf(s);
            s.Heading = "「" + label + "」をクリック";
            s.Named = true;
            RewriteStep(s, old);
            if (_panel != null && s.PanelIndex >= 0)
            {
                // 表示名を変えるため項目ごと差し替える
                var item = _panel.Steps[s.PanelIndex];
                _panel.Steps[s.PanelIndex] = new RecorderPanelStepItem { Label = s.Number + ". " + s.Heading, Thumbnail = item.Thumbnail };
            }
            RecorderDiagLog.Log(new { t = "record_web", at = Now, n = s.Number, label });
        }

        // ── ボタン ──
        private void BtnMemo_Click(object sender, RoutedEventArgs e)
        {
            if (_steps.Count == 0) return;
            var s = _steps[_steps.Count - 1];
            var dlg = new RecorderMemoWindow(s.Number, s.Memo ?? "", _themeId) { Owner = this, Topmost = true };
            dlg.SourceInitialized += (o, a) => _memoHwnd = new WindowInteropHelper(dlg).Handle;
            bool ok = dlg.ShowDialog() == true;
            _memoHwnd = IntPtr.Zero;
            if (!ok || _ended) return;
            string old = BlockOf(s);
            s.Memo = dlg.MemoText;
            RewriteStep(s, old);
            RecorderDiagLog.Log(new { t = "record_memo", at = Now, n = s.Number });
        }

        private void BtnFinish_Click(object sender, RoutedEventArgs e) { Close(); }

        private void BarBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>終了ボタンでも MainWindow からの Close でもここで後片付けする。</summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (_ended) return;
            _ended = true;
            if (_hook != IntPtr.Zero) { UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero; }
            try { _listener?.Stop(); } catch (Exception) { }
            _listener = null;
            // 保存中のスクリーンショットを待ってから通知する
            try { _captureChain.Wait(5000); } catch (Exception) { }
            try { _panel?.Close(); } catch (Exception) { }
            _panel = null;
            RecorderDiagLog.Log(new { t = "record_end", at = Now, steps = _steps.Count, path = _mdPath });
            SessionEnded?.Invoke(_mdPath, _steps.Count);
        }

        // ── Win32 ──
        private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] private struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData, flags, time; public IntPtr dwExtraInfo; }

        private const int WH_MOUSE_LL = 14;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

        [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT pt);
        [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? name);
    }
}
