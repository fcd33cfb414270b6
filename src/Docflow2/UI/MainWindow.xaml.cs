/*
 * Hosts the app's HTML interface in a WebView2 control and acts as its native back end. The page
 * posts JSON objects carrying an "action" and optional "data"; OnWebMessageReceived dispatches
 * each one to a Handle* method, and replies go back through SendToHtml, which calls
 * window.dispatchFromHost inside the page. The handlers cover the manual workspace on disk (tree
 * scan, create, rename, delete, clone, save, images), PDF, ZIP and viewer export, screen capture
 * and recording sessions, Groq chat calls, MCP client registration, and license, trial and daily
 * free-use counting kept in LicenseStore. Shared state is the loaded DocflowConfig, a lazily
 * created LicenseStore, the single recorder bar and the daily counters. Most workspace handlers do
 * nothing while _config is null, so getInitialState or saveSetup has to run first. File watchers
 * started in the constructor pass files written by other processes on to the page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Docflow2.Core;
using Docflow2.Recorder;
using Newtonsoft.Json.Linq;
using WinForms = System.Windows.Forms;

namespace Docflow2.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loads and saves the settings file. Every handler that changes a setting finishes with
        /// _configService.Save(_config), so the change is persisted right away.
        /// </summary>
        private readonly ConfigService _configService = new ConfigService();
        /// <summary>
        /// Locks are keyed by file path plus _userName, and the result is sent back to the page
        /// unchanged.
        /// </summary>
        private readonly FileLockManager _lockManager = new FileLockManager();
        /// <summary>
        /// Stays null until OnLoaded or getInitialState finds a saved config, or until saveSetup or
        /// connectFolder creates one. Many handlers return early while it is null.
        /// </summary>
        private DocflowConfig? _config;
        /// <summary>
        /// Created on first use by whichever license, counter or recording method runs first; the
        /// same "if null, new LicenseStore()" pattern appears throughout.
        /// </summary>
        private LicenseStore? _licenseStore;
        /// <summary>
        /// Latest license evaluation. Only BuildLicenseSummary writes it.
        /// </summary>
        private LicenseEvaluation? _licenseEval;
        /// <summary>
        /// Non-null while a recording session is running. Both start paths check it so only one
        /// session runs at a time. It is cleared when the session ends and when the window closes.
        /// </summary>
        private RecorderBarWindow? _recorderBar;
        /// <summary>
        /// Environment of the main WebView. The PDF exporters create their own environments in temp
        /// folders.
        /// </summary>
        private CoreWebView2Environment? _wv2Env;
        /// <summary>
        /// Set to true only by StartRecordingSessionAppend. OnRecordingSessionEnded reads it and
        /// resets it, so an append session that ends with zero steps never deletes the existing
        /// manual's folder.
        /// </summary>
        private bool _recorderAppendMode;

        // システムダイアログ用のUI文言（ja / en / zh / ko / es）
        private static readonly Dictionary<string,string[]> UI_TEXT = new Dictionary<string,string[]>{
            {"dlg.selectWorkspace",new[]{"ワークスペースフォルダを選択してください","Select the workspace folder","请选择工作区文件夹","작업 공간 폴더를 선택하세요","Seleccione la carpeta de trabajo"}},
            {"dlg.savePdf",new[]{"PDFとして保存","Save as PDF","另存为PDF","PDF로 저장","Guardar como PDF"}},
            {"err.copyFailed",new[]{"コピー作成に失敗しました","Failed to create a copy","创建副本失败","복사본 생성에 실패했습니다","No se pudo crear la copia"}},
            {"credit.madeWith",new[]{"この手順書は Navicraft 無料版で作成されました","This guide was created with the free edition of Navicraft","本手册由 Navicraft 免费版制作","이 매뉴얼은 Navicraft 무료판으로 작성되었습니다","Esta guia se creo con la edicion gratuita de Navicraft"}},
            {"credit.nonCommercial",new[]{"無料版の出力は非商用利用に限ります","Output from the free edition is for non-commercial use only","免费版的输出仅限非商业用途","무료판의 출력물은 비상업적 용도로만 사용할 수 있습니다","El resultado de la edicion gratuita es solo para uso no comercial"}},
            {"credit.proNeeded",new[]{"商用でお使いになる場合は Pro ライセンスが必要です","A Pro license is required for commercial use","商业用途需要 Pro 许可证","상업적으로 사용하려면 Pro 라이선스가 필요합니다","Se requiere una licencia Pro para uso comercial"}},
            {"err.createManual",new[]{"マニュアルの作成に失敗しました","Failed to create the manual","创建手册失败","매뉴얼 생성에 실패했습니다","No se pudo crear el manual"}}
        };
        /// <summary>
        /// Lock owner identity in the form user@machine. The same account on another machine
        /// therefore counts as a different owner.
        /// </summary>
        private string _userName = $"{Environment.UserName}@{Environment.MachineName}";
        // 自動アップデート確認用（標準設定・8秒タイムアウトでUIを止めない）
        private static readonly System.Net.Http.HttpClient _updateHttpClient =
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        // ライセンス有効化・解除用（標準設定・15秒タイムアウト）
        private static readonly string LicenseWorkerUrl = "https://license.product-site.example";
        /// <summary>
        /// Static client shared by license activation and deactivation, bug reports and every Groq
        /// request. Its 15-second timeout bounds each of those calls and shows up as
        /// TaskCanceledException.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _licenseHttpClient =
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// In-memory copy of today's free recording count. EnsureDailyCountReset reloads it from
        /// LicenseStore when the day changes, and PersistDailyCounts writes it back.
        /// </summary>
        private int _dailyRecordCount = 0;   // 無料版：1日の記録回数（5回まで）
        private int _dailyAiCount = 0;        // 1日のAI下書き生成回数（10回まで）
        /// <summary>
        /// Local date, as yyyy-MM-dd, that the in-memory counters belong to. Starting empty makes
        /// the first EnsureDailyCountReset reload or zero them.
        /// </summary>
        private string _dailyCountDate = "";
        /// <summary>
        /// CanRecordFree uses a strict less-than against this limit. Counts 0 through 4 allow a
        /// start, which gives five free sessions per day.
        /// </summary>
        private const int FREE_DAILY_RECORD_LIMIT = 5;
        /// <summary>
        /// Sent to the page as dailyAiLimit in the license summary.
        /// </summary>
        private const int FREE_DAILY_AI_LIMIT = 10;
        /// <summary>
        /// Link target placed in the free-edition credit HTML and in CREDIT.txt.
        /// </summary>
        private const string CreditUrl = "https://product-site.example/store/navicraft?utm_source=navicraft-credit&utm_medium=export";
        /// <summary>
        /// Language code chosen by the page through the "uiLang" message. Any code other than en,
        /// zh, ko or es selects the first (Japanese) entry in UiTextFor.
        /// </summary>
        private string _uiLang = "ja";
        /// <summary>
        /// Static, so every window shares it for the life of the process. CallGroqChatAsync clears
        /// it when the chosen model is reported missing or decommissioned.
        /// </summary>
        private static string? _groqModelCache; // セッション内の解決済みモデルをキャッシュ
        // 外部プロセスが open_request.json で開くよう求めたmanual.mdを、このウィンドウに読み込む
        private System.IO.FileSystemWatcher? _openWatcher;
        /// <summary>
        /// Time of the last handled open-request event. Further events within 800 ms are ignored.
        /// </summary>
        private DateTime _openLastNotify = DateTime.MinValue;
        // lens_last.json が更新された時、即座にWebViewへ通知する
        private FileSystemWatcher? _lensWatcher;
        /// <summary>
        /// Debounce timestamp for lens_last.json events; events within 800 ms of the previous one
        /// are dropped.
        /// </summary>
        private DateTime _lensLastNotify = DateTime.MinValue;
        // ナビ実行モード(navimode.json)の変化を naviModeState としてUIへ送る
        private FileSystemWatcher? _modeWatcher;
        /// <summary>
        /// Sends naviModeState every 30 seconds so the remaining minutes shown in the page count
        /// down even when navimode.json does not change.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _modeTimer;

        /// <summary>
        /// Builds the XAML window, starts the file watchers, sets the title, and defers the WebView
        /// startup to Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The watchers start before the WebView exists. Their callbacks and the first
            // SendNaviModeState are all wrapped in try/catch, so events that arrive before the
            // page is ready are simply dropped.
            StartLensWatcher();
            // The window title comes from the assembly's AssemblyProductAttribute. If the
            // attribute is missing or empty, the XAML title stays.
            var productAttr = (System.Reflection.AssemblyProductAttribute?)Attribute.GetCustomAttribute(
                System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyProductAttribute));
            if (!string.IsNullOrEmpty(productAttr?.Product)) Title = productAttr.Product;
            // The heavy startup work (WebView2 environment, HTML extraction, navigation) happens
            // in OnLoaded, after the window handle exists.
            Loaded    += OnLoaded;
            Closing   += OnClosing;
        }

        /// <summary>
        /// Restores saved window geometry, then creates the WebView2 environment and loads
        /// workspace.html. A missing WebView2 runtime leads to an install offer or an error box,
        /// and every failure path shuts the app down.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Geometry is restored only when a config file exists; otherwise the XAML size is
            // kept.
            if (_configService.Exists())
            {
                _config = _configService.Load();
                RestoreWindowState(_config!);
            }

            try
            {
                // The user data folder is LocalAppData\<assembly name>\webview2, so differently
                // named builds keep separate browser profiles.
                var asmName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                var wv2Dir  = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), asmName, "webview2");
                System.IO.Directory.CreateDirectory(wv2Dir);

                // 外部からこのUIを操作できるようCDP（Chrome DevTools Protocol）を開く
                CoreWebView2EnvironmentOptions? wv2Options = null;
                // A positive App.CdpPort adds --remote-debugging-port so an external tool can
                // drive this page. For 0 or less the options stay null and WebView2 uses its
                // defaults.
                if (App.CdpPort > 0)
                {
                    wv2Options = new CoreWebView2EnvironmentOptions
                    {
                        AdditionalBrowserArguments = $"--remote-debugging-port={App.CdpPort}"
                    };
                }
                // The environment is created first with an explicit user data folder, and the
                // control is then bound to it.
                _wv2Env = await CoreWebView2Environment.CreateAsync(null, wv2Dir, wv2Options);
                await WebView.EnsureCoreWebView2Async(_wv2Env);

                // The message handler is attached before Navigate, so the page's first messages
                // (such as getInitialState) are not missed.
                WebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

                string htmlPath = ExtractHtml("workspace.html");
                string _ = ExtractHtml("editor.html"); // postMessage用HTMLを同じフォルダに展開しておく
                WebView.CoreWebView2.Navigate("file:///" + htmlPath.Replace('\\', '/'));

                // 他ソフトから manual.md をこのDocflowで開くブリッジ連携用（起動直後。UI側 dispatchFromHost('openExternalRequest') で非同期受信）
                if (!string.IsNullOrEmpty(App.OpenOnStart))
                {
                    // The 3-second delay gives the page time to load and define dispatchFromHost.
                    // If the page is not ready yet, the guard in SendToHtml's script turns the
                    // call into a no-op.
                    var openTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                    openTimer.Tick += (s3, ev3) => { openTimer.Stop(); SendToHtml("openExternalRequest", new { path = App.OpenOnStart }); };
                    openTimer.Start();
                }

                // テスト用：起動後12秒で記録を自動開始（UIメッセージを経由せずセッション起動まで確認する）
                if (App.SelfTestRecord)
                {
                    // Self-test mode starts a session named selftest_<timestamp> with themeId
                    // "modern" after 12 seconds, bypassing the name dialog. Any exception from the
                    // start is swallowed.
                    var selfTestTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
                    selfTestTimer.Tick += (s2, ev2) =>
                    {
                        selfTestTimer.Stop();
                        try { StartRecordingSession("selftest_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), "modern"); }
                        catch (Exception) { }
                    };
                    selfTestTimer.Start();
                }
            }
            catch (Exception ex)
            {
                // A failure other than a missing runtime shows the real message and shuts down at
                // once.
                if (ex is not WebView2RuntimeNotFoundException)
                {
                    // ランタイムはあるが起動に失敗した：実際のエラーを伝える
                    MessageBox.Show("起動に失敗しました。\n\n" + ex.Message, "起動エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                // Looks for the WebView2 bootstrapper next to the entry assembly.
                string bundledRuntime = Path.Combine(
                    Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "") ?? "",
                    "MicrosoftEdgeWebview2Setup.exe");
                if (File.Exists(bundledRuntime))
                {
                    // インストール同梱のWebView2インストーラーで直接案内
                    if (MessageBox.Show("WebView2 ランタイムが必要です。\nインストールしますか？（完了後に自動再起動します）", "セットアップ",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // Runs the installer through the shell, waits for it on a pool thread so
                        // the UI is not blocked, and then starts a fresh copy of the executable.
                        // This instance still reaches Shutdown below.
                        var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName        = bundledRuntime,
                            UseShellExecute = true
                        });
                        await System.Threading.Tasks.Task.Run(() => proc?.WaitForExit());
                        var exePath = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                        if (!string.IsNullOrEmpty(exePath))
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                { FileName = exePath, UseShellExecute = true });
                    }
                }
                else
                {
                    MessageBox.Show(
                        "WebView2 ランタイムが見つかりません。\n\n" +
                        "以下のURLからインストールしてください:\n" +
                        "https://developer.microsoft.com/microsoft-edge/webview2/",
                        "起動エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Reached whether the user declined, the installer ran, or no installer was found,
                // so this instance always exits when the runtime is missing.
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Saves window geometry before closing. It then closes the recorder bar if one is open,
        /// ignoring any exception from its Close.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveWindowState();
            if (_recorderBar is not null)
            {
                try { _recorderBar.Close(); } catch (Exception) { }
                _recorderBar = null;
            }
        }

        /// <summary>
        /// Sizes at or below 400×300, including the 0 of a fresh config, fall back to 1280×800. For
        /// example, a saved width of 350 becomes 1280 while a saved 900 is kept.
        /// </summary>
        private void RestoreWindowState(DocflowConfig config)
        {
            Width  = config.WindowWidth  > 400 ? config.WindowWidth  : 1280;
            Height = config.WindowHeight > 300 ? config.WindowHeight : 800;
            // NaN marks a position that was never saved; the window then keeps its default
            // placement.
            if (!double.IsNaN(config.WindowLeft) && !double.IsNaN(config.WindowTop))
            {
                Left = config.WindowLeft;
                Top  = config.WindowTop;
                // モニター削除などで画面外に保存された場合は画面内へ戻す
                double screenL = System.Windows.SystemParameters.VirtualScreenLeft;
                double screenT = System.Windows.SystemParameters.VirtualScreenTop;
                double screenR = screenL + System.Windows.SystemParameters.VirtualScreenWidth;
                double screenB = screenT + System.Windows.SystemParameters.VirtualScreenHeight;
                // The window counts as off-screen when less than 50 DIP of it would lie on the
                // virtual desktop on any side. Example: on a desktop spanning 0 to 1920, Left =
                // 1900 fails 1900 > 1870, so the window is re-centred.
                if (Left + Width < screenL + 50 || Left > screenR - 50 ||
                    Top + Height < screenT + 50 || Top > screenB - 50)
                {
                    // Re-centring uses the primary screen size, not the virtual desktop.
                    Left = (System.Windows.SystemParameters.PrimaryScreenWidth  - Width)  / 2.0;
                    Top  = (System.Windows.SystemParameters.PrimaryScreenHeight - Height) / 2.0;
                }
            }
            // Maximizing comes last, so the bounds set above become the restore bounds.
            if (config.WindowMaximized)
                WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Does nothing before setup, when _config is null. While maximized only the flag is
        /// written and the earlier normal bounds are kept, so un-maximizing after the next start
        /// returns to them.
        /// </summary>
        private void SaveWindowState()
        {
            if (_config is null) return;
            bool maximized    = WindowState == WindowState.Maximized;
            _config.WindowMaximized = maximized;
            if (!maximized)
            {
                _config.WindowLeft   = Left;
                _config.WindowTop    = Top;
                _config.WindowWidth  = Width;
                _config.WindowHeight = Height;
            }
            _configService.Save(_config);
        }

        // ── JS メッセージ受信 ────────────────────────────────────────
        private void OnWebMessageReceived(
            object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The page posts an object, so WebMessageAsJson parses as a JObject. A missing
            // "action" becomes "", which matches no case and is ignored. Synchronous exceptions
            // from handlers land in the catch below. The async void handlers must report their own
            // errors, because exceptions after their first await do not come back here.
            try
            {
                var msg    = JObject.Parse(e.WebMessageAsJson);
                string act = msg["action"]?.ToString() ?? "";

                switch (act)
                {
                    // The page calls this on startup to decide between the setup screen and the
                    // workspace.
                    case "getInitialState":      HandleGetInitialState();                                        break;
                    // フォルダ選択ダイアログ
                    case "browseFolder":         HandleBrowseFolder();                                     break;
                    // 新規マニュアル＋フォルダを作成する場所を指定してフォルダ作成
                    case "newManualWithDialog":       HandleNewManualWithDialog(msg["data"] as JObject);             break;
                    // 変更: マニュアル名変更
                    case "renameManual":           HandleRenameManual(msg["data"] as JObject);             break;
                    // 変更: マニュアル削除
                    case "deleteManual":           HandleDeleteManual(msg["data"] as JObject);             break;
                    // セットアップ保存
                    case "saveSetup":            HandleSaveSetup(msg["data"] as JObject);                  break;
                    // ツリー取得
                    case "getTree":             HandleGetTree();                                           break;
                    // Deletes only the settings file; manuals on disk are untouched.
                    case "resetSetup":          HandleResetSetup();                                        break;

                    // ファイルを開く (HtmlからHost)
                    case "openFile":            HandleOpenFile(msg["data"] as JObject);                    break;
                    // ファイルを保存 (HtmlからHost)
                    case "saveFile":            HandleSaveFile(msg["data"] as JObject);                    break;
                    // マニュアル用画像をimgフォルダに保存
                    case "saveManualImages":    HandleSaveManualImages(msg["data"] as JObject);         break;

                    // Hides this window while the user drags a selection, then sends the capture
                    // back as a PNG data URL.
                    case "startScreenCapture": HandleStartScreenCapture(); break;
                    // 画像ファイルを読み込んでbase64で返す
                    case "loadImage":           HandleLoadImage(msg["data"] as JObject);                   break;
                    // 元画像（title削除なし）を読み込んでbase64で返す
                    case "loadOriginalImage":   HandleLoadOriginalImage(msg["data"] as JObject);           break;
                    // 追記指示を保存
                    case "savePrompt":          HandleSavePrompt(msg["data"] as JObject);                  break;
                    // マニュアルを新規マニュアルにコピー
                    case "cloneManual":         HandleCloneManual(msg["data"] as JObject);                 break;

                    // ファイルロック
                    case "acquireLock":         HandleAcquireLock(msg["data"] as JObject);                 break;
                    // Releasing has no reply message, unlike acquiring.
                    case "releaseLock":         HandleReleaseLock(msg["data"] as JObject);                 break;

                    // PDF出力
                    case "exportPdf":           HandleExportPdfAsync(msg["data"] as JObject);             break;
                    // Unlike exportPdf, the page supplies the complete HTML document and this side
                    // only converts it.
                    case "exportPdfHtml":       HandleExportPdfHtmlAsync(msg["data"] as JObject);         break;
                    // Zips the manual's folder, adding CREDIT.txt in the free edition.
                    case "exportFolderZip":     HandleExportFolderZip(msg["data"] as JObject);             break;

                    // フォルダ作成
                    case "createFolder":        HandleCreateFolder();                                       break;

                    // フォルダに接続（手順書の保存先を変更）
                    case "connectFolder":        HandleConnectFolder();                                      break;

                    // PDF出力プリセット
                    case "savePdfPreset":         HandleSavePdfPreset(msg["data"] as JObject);               break;
                    // Presets live in a JSON file inside the workspace, so every user of that
                    // folder sees the same presets.
                    case "getPdfPresets":          HandleGetPdfPresets();                                        break;

                    // 記録モード開始
                    case "startRecording":      HandleStartRecording(msg["data"] as JObject);              break;
                    // UI言語を記録（システムダイアログの文言をこの言語に合わせる）
                    case "uiLang": _uiLang = msg["data"]?["lang"]?.ToString() ?? "ja"; break;
                    // AI下書き用画像エクスポート
                    case "exportAiImages":      HandleExportAiImages(msg["data"] as JObject);              break;

                    // 自動アップデート確認（バックグラウンド）
                    case "checkUpdate":            HandleCheckUpdateAsync();                                   break;

                    // AIエンドポイント設定保存
                    case "saveAiUrl":             HandleSaveAiUrl(msg["data"] as JObject);                   break;

                    // Writes or removes the key file in the user profile without sending any
                    // reply.
                    case "saveGroqKey":           HandleSaveGroqKey(msg["data"] as JObject);                 break;

                    // ブラウザ拡張の導入
                    case "installWebext":              HandleInstallWebext();                                      break;
                    // mcpInfo reports client detection and registration state; mcpRegister writes
                    // one client's configuration.
                    case "mcpInfo":                    HandleMcpInfo();                                             break;
                    case "mcpRegister":                HandleMcpRegister(msg["data"] as JObject);                  break;

                    // AIサービスを開く（アプリ内ブラウザにしない・既定ブラウザで開く）
                    case "openAiUrl":              HandleOpenAiUrl();                                          break;

                    // 有料ライセンス コード入力・有効化
                    case "activateLicense":       HandleActivateLicense(msg["data"] as JObject);             break;
                    // Clears the stored code even when the server call fails.
                    case "deactivateLicense":     HandleDeactivateLicense();                                  break;

                    // 30日試用の開始
                    case "startTrial":               HandleStartTrial();                                      break;
                    // 利用規約（I-04）の同意記録
                    case "acceptTerms":          HandleAcceptTerms(msg["data"] as JObject);              break;

                    // Both action names update the same two LicenseStore fields.
                    case "setAiLens":               HandleSetAiLens(msg["data"] as JObject);                    break;
                    case "setRecordStructure":            HandleSetAiLens(msg["data"] as JObject);                    break; // 旧名互換

                    // マニュアルビューアー出力
                    case "listManualsForViewer":  HandleListManualsForViewer();                               break;
                    // Builds one self-contained viewer HTML from the manuals the page selected.
                    case "exportViewer":          HandleExportViewer(msg["data"] as JObject);                break;

                    // UI起動時にライセンス設定を再取得し、未送信の不具合報告を再送する
                    case "checkLicenseConfig":      HandleCheckLicenseConfigAsync(); RetryPendingBugReportsAsync(); break;
                    case "openUrl":                  HandleOpenUrl(msg["data"] as JObject);   break;
                    case "getLibraryManuals":         HandleGetLibraryManuals(); break;
                    case "loadLibraryImage":         HandleLoadLibraryImage(msg["data"] as JObject); break;
                    // These AI handlers are async void; each answers later with its own *Result
                    // action.
                    case "aiPolish":              HandleAiPolishAsync(msg["data"] as JObject);            break;
                    case "aiPolishFlow":          HandleAiPolishFlowAsync(msg["data"] as JObject);        break;
                    case "aiPredict":             HandleAiPredictAsync(msg["data"] as JObject);           break;
                    case "searchContent":           HandleSearchContentAsync(msg["data"] as JObject);        break;
                    case "bugReport":                HandleBugReportAsync(msg["data"] as JObject);   break;
                }
            }
            catch (Exception ex)
            {
                // Carries only the exception message; the page decides how to show it.
                SendToHtml("error", new { message = ex.Message });
            }
        }

        // ── 初期状態送信 ─────────────────────────────────────────────
        private void HandleGetInitialState()
        {
            // 保存済み設定なし（初回起動・データ削除後）→ セットアップ画面
            if (!_configService.Exists())
            {
                // With no saved settings (first run, or after resetSetup) the page shows the setup
                // screen.
                SendToHtml("initialState", new { state = "setup" });
                return;
            }

            // Re-reads the file on every call. A Load that returns null is replaced with defaults,
            // so BaseDirectory is then empty and the next check also leads to setup.
            _config = _configService.Load() ?? new DocflowConfig();

            // 設定ファイルはあるがフォルダ未設定（手動削除などの異常状態）→ セットアップ画面
            if (string.IsNullOrWhiteSpace(_config.BaseDirectory))
            {
                // A config file with no folder set is treated the same as having no config at all.
                SendToHtml("initialState", new { state = "setup" });
                return;
            }

            // フォルダが存在しない場合でもツリー表示を試みる
            // （未接続フォルダを開いていても起動できる）
            SendToHtml("initialState", new {
                state       = "ready",
                baseDir     = _config.BaseDirectory,
                sharedPrompt     = _config.SharedPrompt,
                defaultPrompt     = LoadDefaultPrompt(),
                aiServiceUrl = _config.AiServiceUrl,
                licenseSummary    = BuildLicenseSummary(),
                groqKeyConfigured = LoadGroqKey()
            });
        }

        /// <summary>
        /// A missing "prompt" field stores null and so clears the shared prompt. Before setup
        /// (_config null) the prompt is dropped.
        /// </summary>
        private void HandleSavePrompt(JObject? data)
        {
            string? prompt = data?["prompt"]?.ToString();
            if (_config is null) return;
            _config.SharedPrompt = prompt;
            _configService.Save(_config);
        }

        // AIのデフォルトプロンプトファイルを読み込む
        private string? LoadDefaultPrompt()
        {
            try
            {
                // Reads prompts\refine_manual.md next to the entry assembly. Returns null when the
                // file is missing or any read error occurs.
                var dir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "");
                var promptPath = Path.Combine(dir ?? "", "prompts", "refine_manual.md");
                if (File.Exists(promptPath))
                    return File.ReadAllText(promptPath, System.Text.Encoding.UTF8);
            }
            catch { }
            return null;
        }

        // 削除ロック対策：属性を解除してから削除する
        private static void ForceDeleteDirectory(string dir, bool recursive)
        {
            // Clears attributes first, because Directory.Delete fails on read-only entries. Each
            // SetAttributes call fails quietly on its own, but Delete itself can throw to the
            // caller. The non-recursive form is used only for folders already checked as empty.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            try { File.SetAttributes(dir, FileAttributes.Normal); } catch { }
            if (recursive)
            {
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) { try { File.SetAttributes(f, FileAttributes.Normal); } catch { } }
                foreach (var sub in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories)) { try { File.SetAttributes(sub, FileAttributes.Normal); } catch { } }
            }
            Directory.Delete(dir, recursive);
        }

        // ブラウザ拡張のファイルを内蔵リソースから取り出す
        private void HandleInstallWebext()
        {
            try
            {
                // Writes to LocalAppData\Navicraft\web-extension, creating the folder if needed.
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Navicraft", "web-extension");
                System.IO.Directory.CreateDirectory(dir);
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                // Each file comes from the resource "Webext.<name>". A missing resource is skipped
                // silently, and existing files are overwritten by File.Create.
                foreach (var f in new[] { "manifest.json", "content.js", "background.js" })
                {
                    using var stream = asm.GetManifestResourceStream("Webext." + f);
                    if (stream == null) continue;
                    using var file = System.IO.File.Create(System.IO.Path.Combine(dir, f));
                    stream.CopyTo(file);
                }
                // Opens the folder in Explorer, then reports the path to the page.
                Process.Start("explorer.exe", $"\"{dir}\"");
                SendToHtml("webextInstalled", new { ok = true, path = dir });
            }
            catch (Exception ex)
            {
                SendToHtml("webextInstalled", new { ok = false, error = ex.Message });
            }
        }

        // MCPサーバーの場所（インストーラー同梱＝実行exeと同じフォルダにmcp\server.mjs・
        // 開発機はmcp-server\server.mjs）
        private static string McpServerPath()
        {
            // The shipped layout puts mcp\server.mjs beside the executable and is checked first.
            string ship = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mcp", "server.mjs");
            if (File.Exists(ship)) return ship;
            try
            {
                // Four levels up from the build output, mcp-server\server.mjs is tried when
                // running from a source tree.
                string dev = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "mcp-server", "server.mjs"));
                if (File.Exists(dev)) return dev;
            }
            catch { }
            // Returns the shipped path even when it does not exist, so HandleMcpInfo can report
            // serverExists = false together with the expected path.
            return ship; // 不在（UIで状態表示）
        }

        // 外部コマンドを同期実行（標準出力・標準エラーをUTF-8で取得）
        private static bool RunCmd(string file, string args, int timeoutMs, out string stdout, out string stderr, out int exit)
        {
            // The out values are assigned before the try, so callers always get "", "", -1 on any
            // failure.
            stdout = ""; stderr = ""; exit = -1;
            try
            {
                using var p = Process.Start(new ProcessStartInfo(file, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    StandardErrorEncoding = System.Text.Encoding.UTF8
                })!;
                // Both pipes are read asynchronously before waiting. A child that fills one pipe's
                // buffer therefore cannot stall while this thread waits on the other.
                var so = p.StandardOutput.ReadToEndAsync();
                var se = p.StandardError.ReadToEndAsync();
                // On timeout the process is killed and false is returned with stdout still "".
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return false; }
                // True means only that the process ran and exited in time; callers check exit
                // themselves.
                stdout = so.Result; stderr = se.Result; exit = p.ExitCode;
                return true;
            }
            catch { return false; }
        }

        // where.exe で最初に見つかった実在パスを返す
        private static string? WhereFirst(string name)
        {
            // where.exe exits nonzero when nothing matches. It can print several matches, one per
            // line, and the first one that exists as a file is returned.
            if (!RunCmd("where.exe", name, 3000, out var so, out _, out var exit) || exit != 0) return null;
            foreach (var line in so.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (File.Exists(line.Trim())) return line.Trim();
            return null;
        }

        // Claude Code のスキルフォルダ（~/.claude/skills）にスキルファイルを配置する
        // 戻り値：配置したスキルファイルのパス
        private static string[] InstallNavicraftSkills()
        {
            var paths = new List<string>();
            try
            {
                // Copies skill files from a skills folder beside the MCP server script into the
                // user profile's .claude\skills folder.
                string srcDir = Path.Combine(Path.GetDirectoryName(McpServerPath())!, "skills");
                string dstDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "skills");
                if (!Directory.Exists(srcDir)) return paths.ToArray();
                Directory.CreateDirectory(dstDir);
                foreach (var f in new[] { "navicraft.md", "naviend.md" })
                {
                    string src = Path.Combine(srcDir, f), dst = Path.Combine(dstDir, f);
                    if (!File.Exists(src)) continue;
                    // An existing destination file is kept as is, but its path is still returned
                    // as installed.
                    if (!File.Exists(dst)) File.Copy(src, dst);
                    paths.Add(dst);
                }
            }
            catch { }
            // Any exception ends the loop and returns whatever paths were collected so far.
            return paths.ToArray();
        }

        /// <summary>
        /// Reports installed only when both skill files are present.
        /// </summary>
        private static bool NavicraftSkillsInstalled()
        {
            string dstDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "skills");
            return File.Exists(Path.Combine(dstDir, "navicraft.md")) && File.Exists(Path.Combine(dstDir, "naviend.md"));
        }
        /// <summary>
        /// Fixed locations of the MCP configuration files for the JSON-file targets.
        /// </summary>
        private static string ClaudeDesktopConfigPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json");
        private static string CursorConfigPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cursor", "mcp.json");
        private static string AntigravityConfigPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini", "config", "mcp_config.json");
        /// <summary>
        /// Counts as installed when either the app's AppData folder or the folder holding its
        /// config file exists.
        /// </summary>
        private static bool AntigravityInstalled() => Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Antigravity")) || Directory.Exists(Path.GetDirectoryName(AntigravityConfigPath()));

        // 各クライアントの状態を調べてmcpInfoで返す
        private void HandleMcpInfo()
        {
            try
            {
                // Gathers the server path, the Node.js location and version, the CLI path, and
                // each JSON target's folder and registration state in one reply.
                string server = McpServerPath();
                string? node  = WhereFirst("node.exe");
                string? nodeVersion = null;
                // nodeVersion is filled only when node --version exits with code 0 within 3
                // seconds.
                if (node != null && RunCmd(node, "--version", 3000, out var nv, out _, out var ne) && ne == 0) nodeVersion = nv.Trim();

                // Tries claude.cmd, then claude.exe, then the bare name. Each attempt is a
                // separate where.exe call with its own 3-second limit.
                string? claude = WhereFirst("claude.cmd") ?? WhereFirst("claude.exe") ?? WhereFirst("claude");
                string cfg = ClaudeDesktopConfigPath();
                bool cfgDirExists = Directory.Exists(Path.GetDirectoryName(cfg));
                string cursorCfg = CursorConfigPath();
                bool cursorDirExists = Directory.Exists(Path.GetDirectoryName(cursorCfg));

                // Registered means the file parses and has an mcpServers object containing a
                // "navicraft" key.
                bool regDesktop = ConfigHasNavicraft(cfg);
                bool regCursor  = ConfigHasNavicraft(cursorCfg);
                string antigravityCfg = AntigravityConfigPath();
                bool antigravityDirExists = AntigravityInstalled();
                bool regAntigravity = ConfigHasNavicraft(antigravityCfg);
                SendToHtml("mcpInfo", new {
                    ok = true,
                    serverPath = server,
                    serverExists = File.Exists(server),
                    nodePath = node,
                    nodeVersion,
                    claudeCli = claude,
                    skillsInstalled = NavicraftSkillsInstalled(),
                    recordStructure     = (_licenseStore ??= new LicenseStore()).Data.recordStructure,
                    aiLensEnabledLegacy        = _licenseStore.Data.recordStructure,
                    claudeDesktopDir = cfgDirExists,
                    claudeDesktopRegistered = regDesktop,
                    claudeDesktopConfigPath = cfg,
                    cursorDir = cursorDirExists,
                    cursorRegistered = regCursor,
                    cursorConfigPath = cursorCfg,
                    antigravityDir = antigravityDirExists,
                    antigravityRegistered = regAntigravity,
                    antigravityConfigPath = antigravityCfg
                });
            }
            catch (Exception ex) { SendToHtml("mcpInfo", new { ok = false, error = ex.Message }); }
        }
        /// <summary>
        /// A missing file, invalid JSON, or an mcpServers value that is not an object all give
        /// false.
        /// </summary>
        private static bool ConfigHasNavicraft(string cfgPath)
        {
            try
            {
                if (!File.Exists(cfgPath)) return false;
                var root = JObject.Parse(File.ReadAllText(cfgPath));
                return root["mcpServers"] is JObject servers && servers["navicraft"] != null;
            }
            catch { return false; }
        }

        // Claude Desktop／Cursor共通の安全なJSONマージ（念のため書き換え前に.bakを作る）
        private static void MergeMcpConfig(string cfgPath, string nodePath, string serverPath)
        {
            // Merges a "navicraft" entry into a client's MCP JSON config and keeps every other
            // key. An empty or whitespace-only file is treated as a new object. Invalid JSON makes
            // JObject.Parse throw before the backup and the write, so such a file is left
            // untouched and the error reaches HandleMcpRegister's catch.
            JObject? root = null;
            if (File.Exists(cfgPath))
            {
                var raw = File.ReadAllText(cfgPath);
                if (raw.Trim().Length > 0) root = JObject.Parse(raw);
                File.Copy(cfgPath, cfgPath + ".bak-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true);
            }
            root ??= new JObject();
            // A missing mcpServers, or one that is not an object, is replaced with an empty
            // object.
            if (root["mcpServers"] is not JObject servers)
            {
                servers = new JObject();
                root["mcpServers"] = servers;
            }
            // Only the "navicraft" entry is replaced, as a whole; other servers are preserved. The
            // node path is written unquoted as "command", and the script path is the single
            // argument.
            servers["navicraft"] = new JObject
            {
                ["command"] = nodePath ?? "node",
                ["args"] = new JArray(serverPath)
            };
            Directory.CreateDirectory(Path.GetDirectoryName(cfgPath)!);
            // Creates the parent folder if needed and writes indented JSON.
            File.WriteAllText(cfgPath, root.ToString(Newtonsoft.Json.Formatting.Indented));
        }

        // 1クライアント分を登録して結果を返す
        private void HandleMcpRegister(JObject? data)
        {
            // A null or unknown target falls through to "bad_target". The target is echoed in
            // every reply so the page can match it.
            string? target = data != null ? (string?)data["target"] : null;
            try
            {
                string server = McpServerPath();
                // Registration needs both the server script and node.exe; each missing piece has
                // its own error code.
                if (!File.Exists(server)) { SendToHtml("mcpRegistered", new { ok = false, target, error = "no_server", path = server }); return; }
                string? node = WhereFirst("node.exe");
                if (node == null) { SendToHtml("mcpRegistered", new { ok = false, target, error = "no_node" }); return; }

                // The CLI target registers through the tool's own "mcp add" command instead of
                // editing JSON.
                if (target == "claude-code")
                {
                    string? claude = WhereFirst("claude.cmd") ?? WhereFirst("claude.exe");
                    if (claude == null) { SendToHtml("mcpRegistered", new { ok = false, target, error = "no_claude_cli" }); return; }
                    // Both paths are quoted, and "--" separates the tool's options from the
                    // command it will launch.
                    string args = "mcp add --scope user navicraft -- \"" + node + "\" \"" + server + "\"";
                    bool started = RunCmd(claude, args, 15000, out var so, out var serr, out var exit);
                    string outText = (so + "\n" + serr).Trim();
                    // Output saying the entry "already exists" counts as success, so registering
                    // twice reports state "already" instead of an error.
                    bool already = outText.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (started && (exit == 0 || already))
                    {
                        // スキルも登録する
                        string[] skills = InstallNavicraftSkills();
                        SendToHtml("mcpRegistered", new { ok = true, target, state = already ? "already" : "added", detail = outText, skills });
                    }
                    else SendToHtml("mcpRegistered", new { ok = false, target, error = "cli_failed", detail = outText, exit });
                    return;
                }

                // Claude Desktop／Cursor／AntigravityはJSONファイルに書く
                if (target == "claude-desktop" || target == "cursor" || target == "antigravity")
                {
                    // Chooses the config path for the three JSON-file targets.
                    string cfg = target == "claude-desktop" ? ClaudeDesktopConfigPath() : target == "cursor" ? CursorConfigPath() : AntigravityConfigPath();
                    if (target == "antigravity")
                    {
                        // This target must be detected first. Its config folder is then created,
                        // because the folder check below would otherwise reject it.
                        if (!AntigravityInstalled()) { SendToHtml("mcpRegistered", new { ok = false, target, error = "not_installed", path = cfg }); return; }
                        Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);  // 設定フォルダが無ければ作る
                    }
                    // For the other JSON targets a missing config folder means the client is
                    // absent, and no folder is created.
                    if (!Directory.Exists(Path.GetDirectoryName(cfg)))
                    { SendToHtml("mcpRegistered", new { ok = false, target, error = "not_installed", path = cfg }); return; }
                    MergeMcpConfig(cfg, node, server);
                    SendToHtml("mcpRegistered", new { ok = true, target, state = "added", path = cfg });
                    return;
                }

                SendToHtml("mcpRegistered", new { ok = false, target, error = "bad_target" });
            }
            catch (Exception ex) { SendToHtml("mcpRegistered", new { ok = false, target, error = "error", detail = ex.Message }); }
        }

        // ── Groq APIキーの保存・取得 ─────────────────────────────
        private static bool IsGroqChatModel(string id)
        {
            // A case-insensitive substring filter. For example, "whisper-large-v3" or any id
            // containing "guard" is rejected. A null or empty id returns false.
            string t = (id ?? "").ToLowerInvariant();
            // 音声・ガード・埋め込み等のチャット不可モデルを除外
            foreach (var bad in new[] { "whisper", "tts", "orpheus", "guard", "embed", "moderation" })
                if (t.Contains(bad)) return false;
            return t.Length > 0;
        }
        // Groqの今使える「チャット向け」モデルを自動で決める
        private async System.Threading.Tasks.Task<string?> ResolveGroqModelAsync(string groqKey)
        {
            // 1) ライセンス設定で与えられた上書き
            string? overrideModel = _licenseStore?.Data?.cfgGroqModel;
            // The override from the fetched license config wins without any network call.
            if (!string.IsNullOrWhiteSpace(overrideModel)) return overrideModel;
            // 2) 解決済みモデルのキャッシュ（同一セッション）
            if (!string.IsNullOrEmpty(_groqModelCache)) return _groqModelCache;

            // Lists models with the user's key. The HTTP status is not checked: an error body has
            // no "data" array, which leaves the list empty and returns null.
            var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, "https://api.groq.com/openai/v1/models");
            req.Headers.Add("Authorization", $"Bearer {groqKey}");
            var resp = await _licenseHttpClient.SendAsync(req);
            string json = await resp.Content.ReadAsStringAsync();
            var ids = new List<string>();
            try
            {
                if (JObject.Parse(json)["data"] is JArray arr)
                    foreach (var m in arr)
                    {
                        string? id = m["id"]?.ToString();
                        if (IsGroqChatModel(id)) ids.Add(id!);
                    }
            }
            catch { }
            if (ids.Count == 0) return null;
            // 好みの順に最初に一致したもの → 無ければ一覧の先頭
            string[] prefer = { "openai/gpt-oss-20b", "openai/gpt-oss", "qwen/", "meta-llama/llama-4", "llama-3", "llama", "groq/compound-mini", "groq/compound" };
            string? pick = null;
            foreach (var p in prefer) { pick = ids.Find(id => id.StartsWith(p, StringComparison.OrdinalIgnoreCase)); if (pick != null) break; }
            pick ??= ids[0];
            // Cached in the static field until CallGroqChatAsync clears it.
            _groqModelCache = pick;
            return pick;
        }

        // Groqチャットのリクエスト本文（model・system・user）
        private string BuildGroqChatBody(string model, string systemPrompt, string userContent, int maxTokens)
        {
            // Builds a two-message chat request with a fixed temperature of 0.3.
            var b = new JObject
            {
                ["model"] = model,
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = systemPrompt },
                    new JObject { ["role"] = "user",   ["content"] = userContent }
                },
                ["max_tokens"] = maxTokens,
                ["temperature"] = 0.3
            };
            // gpt-oss/qwenは推論モデル：推論が本文に混ざらないよう制御（gpt-ossはreasoning_effort、qwenはreasoning_format）
            if (model.StartsWith("openai/gpt-oss")) b["reasoning_effort"] = "low";
            else if (model.StartsWith("qwen/")) b["reasoning_format"] = "hidden";
            // Serialized compactly for the POST body.
            return b.ToString(Newtonsoft.Json.Formatting.None);
        }

        // Groqチャット呼び出し（モデルが廃止・不在ならキャッシュを破棄して1回だけ再試行）
        private async System.Threading.Tasks.Task<JObject?> CallGroqChatAsync(string groqKey, string systemPrompt, string userContent, int maxTokens)
        {
            // At most two attempts; the second happens only after a model-not-found or
            // decommissioned error.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                string? model = await ResolveGroqModelAsync(groqKey);
                // Returns null when no usable model can be resolved.
                if (model == null) return null;
                var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "https://api.groq.com/openai/v1/chat/completions");
                req.Headers.Add("Authorization", $"Bearer {groqKey}");
                req.Content = new System.Net.Http.StringContent(BuildGroqChatBody(model, systemPrompt, userContent, maxTokens), System.Text.Encoding.UTF8, "application/json");
                var resp = await _licenseHttpClient.SendAsync(req);
                string respStr = await resp.Content.ReadAsStringAsync();
                JObject j;
                // A body that is not JSON returns null, which callers report as invalid_response.
                try { j = JObject.Parse(respStr); } catch { return null; }
                string? errCode = j["error"]?["code"]?.ToString();
                // Only these two error codes trigger the retry. Other API errors are returned as
                // parsed JSON; callers then find no choices and report empty_response.
                if (errCode == "model_not_found" || errCode == "model_decommissioned")
                {
                    // Clearing the cache makes the next attempt list models again. When a
                    // license-config override is set, the retry resolves to that same override.
                    _groqModelCache = null; // 廃止されたモデルを解除してから1回だけモデルを切り替えてリトライ
                    continue;
                }
                return j;
            }
            return null;
        }

        // キーの形式チェックはしない（空なら削除）
        private void HandleSaveGroqKey(JObject? data)
        {
            try
            {
                // Stores the key as UTF-8 text in .groq_key in the user profile. An empty or
                // whitespace key deletes the file. Errors are swallowed and no reply is sent.
                string key = (data?["key"]?.ToString() ?? "").Trim();
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".groq_key");
                if (string.IsNullOrEmpty(key)) { if (File.Exists(path)) File.Delete(path); }
                else File.WriteAllText(path, key, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        private string? LoadGroqKey()
        {
            try
            {
                // A missing, unreadable or whitespace-only file all give null.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".groq_key");
                if (!File.Exists(path)) return null;
                string k = File.ReadAllText(path, System.Text.Encoding.UTF8).Trim();
                return string.IsNullOrEmpty(k) ? null : k;
            }
            catch { return null; }
        }

        // ── AIサービスURL保存 ────────────────────────────────────────
        private void HandleSaveAiUrl(JObject? data)
        {
            string? url = data?["url"]?.ToString();
            if (_config is null) return;
            // Blank input clears the URL to null; anything else is stored trimmed.
            _config.AiServiceUrl = string.IsNullOrWhiteSpace(url) ? null : url.Trim();
            _configService.Save(_config);
        }

        private void HandleOpenAiUrl()
        {
            // Only http and https URLs reach the shell. Anything else, or an empty setting,
            // returns silently.
            string? url = _config?.AiServiceUrl;
            if (string.IsNullOrWhiteSpace(url)) return;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                SendToHtml("error", new { key = "err.aiOpen", a0 = ex.Message, message = "AIサービスを開けませんでした: " + ex.Message });
            }
        }

        // ── ロック取得 ───────────────────────────────────────────────
        private void HandleAcquireLock(JObject? data)
        {
            string? path = data?["path"]?.ToString();
            if (string.IsNullOrEmpty(path)) return;
            // The lock manager's result object is sent back together with the path, so the page
            // can match the reply to its request.
            var result = _lockManager.TryAcquireLock(path, _userName);
            SendToHtml("lockResult", new { path, result });
        }

        // ── ロック解放 ───────────────────────────────────────────────
        private void HandleReleaseLock(JObject? data)
        {
            string? path = data?["path"]?.ToString();
            if (string.IsNullOrEmpty(path)) return;
            // Releases the lock held under this window's user@machine name.
            _lockManager.ReleaseLock(path, _userName);
        }

        // ── マニュアルを別マニュアルにコピー ───────────────────────────
        private void HandleCloneManual(JObject? data)
        {
            string? sourcePath  = data?["sourcePath"]?.ToString();
            string? content     = data?["content"]?.ToString();
            string? themeId     = data?["theme"]?.ToString();
            if (string.IsNullOrEmpty(sourcePath)) return;

            // Runs on the UI thread because it shows a modal dialog owned by this window.
            Dispatcher.Invoke(() =>
            {
                // デフォルト名は元の名前＋「_copy」
                string srcDir = Path.GetDirectoryName(sourcePath)!;
                // A folder manual defaults to its folder name, a single file to its file name,
                // each followed by "_copy". For example, ...\Setup\manual.md suggests
                // "Setup_copy", and Notes.md suggests "Notes_copy".
                string defaultName = (IsFolderManualPath(sourcePath, _config?.BaseDirectory)
                    ? Path.GetFileName(srcDir)
                    : Path.GetFileNameWithoutExtension(sourcePath)) + "_copy";
                var nameDlg = new RecorderNameWindow(defaultName, themeId, "コピーして新規作成", "新しいマニュアル名を入力してください", "作成")
                {
                    Owner = this
                };
                // Cancelling the dialog leaves everything unchanged and sends no reply.
                if (nameDlg.ShowDialog() != true) return;
                string newName = nameDlg.ManualName;

                // 新しい保存先フォルダを作成
                string destRoot = _config != null && !string.IsNullOrWhiteSpace(_config.BaseDirectory) && Directory.Exists(_config.BaseDirectory)
                    ? _config.BaseDirectory
                    : Path.GetDirectoryName(sourcePath)!;
                // A name already used by a folder or a .md file gets (2), (3) and so on appended.
                string destDir  = ResolveManualFolderPath(destRoot, newName);
                string newMdPath = Path.Combine(destDir, "manual.md");
                string imgDir    = Path.Combine(destDir, "img");

                try
                {
                    Directory.CreateDirectory(destDir);

                    // mdをコピー
                    File.WriteAllText(newMdPath, content, System.Text.Encoding.UTF8);

                    // img フォルダをコピー
                    string srcImgDir = Path.Combine(srcDir, "img");
                    // Falls back to an "images" folder when "img" is missing; the copies always
                    // land in "img".
                    if (!Directory.Exists(srcImgDir))
                        srcImgDir = Path.Combine(srcDir, "images");
                    if (Directory.Exists(srcImgDir))
                    {
                        Directory.CreateDirectory(imgDir);
                        foreach (string file in Directory.GetFiles(srcImgDir))
                        {
                            string fname = Path.GetFileName(file);
                            string dest  = Path.Combine(imgDir, fname);
                            // Copies top-level files only, overwriting any with the same name;
                            // subfolders are not copied.
                            System.IO.File.Copy(file, dest, overwrite: true);
                        }
                    }

                    // エディタを新しいmdで開く
                    SendToHtml("newManualReady", new { path = newMdPath });
                }
                catch (Exception ex)
                {
                    // The error text uses the current UI language, followed by the exception
                    // message.
                    System.Windows.MessageBox.Show(UiText("err.copyFailed") + ": " + ex.Message);
                }
            });
        }

        private void HandleBrowseFolder()
        {
            // フォルダ選択ダイアログを表示し、結果をwebUI側に送る
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // A folder picker owned by this window through its native handle. Cancelling
                    // sends nothing.
                    var dlg = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog
                    {
                        IsFolderPicker = true,
                        Title          = UiText("dlg.selectWorkspace")
                    };
                    var wih = new System.Windows.Interop.WindowInteropHelper(this);
                    if (dlg.ShowDialog(wih.Handle) == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
                        SendToHtml("folderSelected", new { path = dlg.FileName });
                }
                catch (Exception ex)
                {
                    SendToHtml("error", new { key = "err.folderDialog", a0 = ex.Message, message = "フォルダ選択ダイアログの表示に失敗しました: " + ex.Message });
                }
            });
        }

        // ── 新規マニュアル＋フォルダを作成する場所を指定してフォルダ作成 ──
        private void HandleNewManualWithDialog(JObject? data)
        {
            string? themeId = data?["theme"]?.ToString();
            Dispatcher.Invoke(() =>
            {
                // Asks for the manual name, then creates <workspace>\<name>\manual.md plus an img
                // folder.
                var dlg = new RecorderNameWindow("新たなマニュアル", themeId, "新規マニュアル作成", "マニュアル名を入力してください", "作成")
                {
                    Owner = this
                };
                if (dlg.ShowDialog() != true) return;

                // Without a valid workspace folder, the manual is created next to the entry
                // assembly.
                string baseDir = (_config == null || string.IsNullOrWhiteSpace(_config.BaseDirectory) ||
                                  !Directory.Exists(_config.BaseDirectory))
                    ? (Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "") ?? ".")
                    : _config.BaseDirectory;

                // The folder name may gain a (2) or (3) suffix when the name is taken.
                string folderPath = ResolveManualFolderPath(baseDir, dlg.ManualName);
                try
                {
                    Directory.CreateDirectory(folderPath);
                    // img is created up front so image saves and recordings have a place to write.
                    Directory.CreateDirectory(Path.Combine(folderPath, "img"));

                    string mdPath = Path.Combine(folderPath, "manual.md");
                    // The heading uses the actual folder name, including any (n) suffix.
                    string manualName = Path.GetFileName(folderPath);
                    // An existing manual.md is never overwritten.
                    if (!System.IO.File.Exists(mdPath))
                        File.WriteAllText(mdPath, $"# {manualName}\n\n", new System.Text.UTF8Encoding(false));

                    SendToHtml("newManualReady", new { path = mdPath });
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(UiText("err.createManual") + ": " + ex.Message);
                }
            });
        }

        // ── v20: マニュアル名を安全なフォルダ名にサニタイズ ──
        private static string SanitizeManualName(string name)
        {
            // Null becomes "". Each character Windows forbids in file names becomes '_', so
            // "a/b:c" becomes "a_b_c".
            name = (name ?? "").Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        // ── 変更: 新規マニュアルのフォルダ名は表示名と同一にする（同名衝突時は (2), (3) の付与で回避）──
        private static string ResolveManualFolderPath(string root, string desiredName)
        {
            // A name that is empty after sanitizing falls back to the default manual name.
            string baseName = SanitizeManualName(desiredName);
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "新たなマニュアル";

            string folderName = baseName;
            int n = 2;
            // Checks both a folder and a sibling "<name>.md", since either one appears as a manual
            // in the tree. Example: with "Guide" taken, the loop tries "Guide(2)", then
            // "Guide(3)", and so on until both checks are free.
            while (Directory.Exists(Path.Combine(root, folderName)) || File.Exists(Path.Combine(root, folderName + ".md")))
            {
                folderName = baseName + "(" + n.ToString() + ")";
                n++;
            }
            return Path.Combine(root, folderName);
        }

        // ── 変更: フォルダ単位マニュアル（パッケージ形式・フォルダ名=マニュアル名・保存先フォルダ直下に複数可）──
        // manual.md を優先・無ければフォルダ内の単一md・0件／複数はnull
        private static string? TryResolveManualMdInFolder(string dir)
        {
            // manual.md wins. Otherwise exactly one .md file is accepted; zero, several, or an
            // unreadable folder give null.
            string canonical = Path.Combine(dir, "manual.md");
            if (File.Exists(canonical)) return canonical;
            string[] mds;
            try { mds = Directory.GetFiles(dir, "*.md"); } catch { return null; }
            return mds.Length == 1 ? mds[0] : null;
        }

        // 変更: フォルダ単位マニュアル検出（パッケージ形式フォルダ名=マニュアル名）
        private static bool IsFolderManualPath(string mdPath, string? baseDirectory)
        {
            // Returns true when a markdown path stands for a whole folder manual rather than a
            // loose file.
            if (string.IsNullOrEmpty(mdPath)) return false;
            string? parent = Path.GetDirectoryName(mdPath);
            if (string.IsNullOrEmpty(parent)) return false;
            // A file directly inside the workspace root is never a folder manual, even when it is
            // named manual.md.
            if (!string.IsNullOrEmpty(baseDirectory) &&
                string.Equals(parent.TrimEnd('\\'), baseDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return false;
            // manual.md in any subfolder marks a folder manual.
            if (string.Equals(Path.GetFileName(mdPath), "manual.md", StringComparison.OrdinalIgnoreCase))
                return true;
            string mdBase = Path.GetFileNameWithoutExtension(mdPath);
            string parentName = Path.GetFileName(parent);
            // A file named after its own folder also counts, compared case-sensitively. Example:
            // ...\Intro\Intro.md is true, while ...\Intro\notes.md is false.
            return string.Equals(mdBase, parentName, StringComparison.Ordinal);
        }

        // ── 変更: マニュアル名変更 ──
        private void HandleRenameManual(JObject? data)
        {
            string? mdPath  = data?["path"]?.ToString();
            string? newName = data?["newName"]?.ToString();
            // The path must point to an existing file; otherwise the reply is a not-found error.
            if (string.IsNullOrWhiteSpace(mdPath) || string.IsNullOrWhiteSpace(newName) || !File.Exists(mdPath))
            { SendToHtml("renameManualResult", new { ok = false, error = "対象が見つかりません" }); return; }

            try
            {
                // The new name is sanitized first. A name that becomes blank is rejected.
                string safeName = SanitizeManualName(newName);
                if (string.IsNullOrWhiteSpace(safeName))
                { SendToHtml("renameManualResult", new { ok = false, error = "名前が不正です" }); return; }

                string? dir = Path.GetDirectoryName(mdPath);
                string newMdPath;

                // Folder manuals are renamed by moving the whole folder, so images travel with the
                // text.
                if (IsFolderManualPath(mdPath, _config?.BaseDirectory))
                {
                    // フォルダ単位：フォルダを改名（中のmdは中身を保持して移動）
                    string parent = Path.GetDirectoryName(dir!)!;
                    // An identical name reports success with the old path and changes nothing.
                    if (string.Equals(Path.GetFileName(dir!), safeName, StringComparison.Ordinal))
                    { SendToHtml("renameManualResult", new { ok = true, path = mdPath, oldPath = mdPath }); return; } // 変更なし

                    // A change in letter case alone matches the folder itself, which the collision
                    // resolver would treat as taken and suffix with (2). It therefore uses the
                    // target path directly.
                    string newDir = string.Equals(Path.GetFileName(dir!), safeName, StringComparison.OrdinalIgnoreCase)
                        ? Path.Combine(parent, safeName)                 // 大文字小文字だけの変更は自分自身と重なるのでそのまま
                        : ResolveManualFolderPath(parent, safeName);     // 同名は (2), (3) を付与
                    Directory.Move(dir!, newDir);
                    // The markdown file keeps its own name inside the renamed folder.
                    newMdPath = Path.Combine(newDir, Path.GetFileName(mdPath));
                }
                else
                {
                    // 単一ファイル：mdを改名
                    string newFile = safeName + ".md";
                    // For single files, a name that differs only in letter case is reported as
                    // unchanged.
                    if (string.Equals(newFile, Path.GetFileName(mdPath), StringComparison.OrdinalIgnoreCase))
                    { SendToHtml("renameManualResult", new { ok = true, path = mdPath, oldPath = mdPath }); return; }
                    string candidate = Path.Combine(dir!, newFile);
                    int n = 2;
                    // When the name is taken, (2), (3) and so on are appended before the
                    // extension.
                    while (File.Exists(candidate))
                    {
                        candidate = Path.Combine(dir!, safeName + "(" + n.ToString() + ").md");
                        n++;
                    }
                    File.Move(mdPath, candidate);
                    newMdPath = candidate;
                }
                // The reply carries both the old and new paths so the page can update open tabs,
                // then the tree is rescanned.
                SendToHtml("renameManualResult", new { ok = true, path = newMdPath, oldPath = mdPath });
                HandleGetTree();
            }
            catch (Exception ex) { SendToHtml("renameManualResult", new { ok = false, error = ex.Message }); }
        }

        private void HandleDeleteManual(JObject? data)
        {
            string? mdPath = data?["path"]?.ToString();
            if (string.IsNullOrWhiteSpace(mdPath) || !File.Exists(mdPath))
            { SendToHtml("deleteManualResult", new { ok = false, error = "対象が見つかりません" }); return; }

            try
            {
                // A folder manual is deleted recursively with everything in its folder; a loose
                // file is deleted alone.
                if (IsFolderManualPath(mdPath, _config?.BaseDirectory))
                {
                    // フォルダ単位：フォルダごと削除（manual.mdと画像をまとめて捨てる）
                    string? dir = Path.GetDirectoryName(mdPath);
                    ForceDeleteDirectory(dir, recursive: true);
                }
                else
                {
                    // Clears a read-only attribute that would otherwise make File.Delete fail.
                    try { File.SetAttributes(mdPath, FileAttributes.Normal); } catch { }
                    File.Delete(mdPath);
                }
                SendToHtml("deleteManualResult", new { ok = true, path = mdPath });
                HandleGetTree();
            }
            catch (Exception ex) { SendToHtml("deleteManualResult", new { ok = false, error = ex.Message }); }
        }

        private void HandleSaveSetup(JObject? data)
        {
            // baseDirはUI側でOS標準ダイアログから得たパス
            string? baseDir = data?["baseDir"]?.ToString();
            // A blank folder is rejected with a localizable error key.
            if (string.IsNullOrWhiteSpace(baseDir))
            { SendToHtml("error", new { key = "err.folderRequired", message = "フォルダを指定してください" }); return; }

            // Creates the config on first setup, saves it, then initializes the chosen folder.
            if (_config is null) _config = new DocflowConfig();
            _config.BaseDirectory = baseDir;
            _configService.Save(_config);
            // Runs after the config is saved, so the folder choice is kept even if initialization
            // throws.
            new DirectoryInitializer().Initialize(baseDir);

            SendToHtml("setupDone", new { baseDir });
        }

        // ── フォルダ走査して階層情報返す ───────────────────────────
        private async void HandleGetTree()
        {
            // With no config or a missing folder, an empty tree is sent.
            if (_config is null || !Directory.Exists(_config.BaseDirectory))
            { SendToHtml("treeLoaded", new { nodes = Array.Empty<object>() }); return; }

            string baseDir = _config.BaseDirectory;
            List<TreeNode> nodes;
            try
            {
                // Scans on a pool thread. Any exception, such as an unreadable subfolder, replaces
                // the whole tree with an empty list.
                nodes = await Task.Run(() => ScanFolder(baseDir, 0));
            }
            catch (Exception)
            {
                nodes = new List<TreeNode>();
            }
            // After the await the code is back on the UI thread, and the tree goes to the page as
            // nested TreeNode objects.
            SendToHtml("treeLoaded", new { nodes });
        }

        private List<TreeNode> ScanFolder(string path, int depth)
        {
            // Depth 0 is the workspace root. Calls deeper than 6 return nothing, so folders more
            // than six levels down never appear.
            if (depth > 6) return new List<TreeNode>();
            var result = new List<TreeNode>();

            // Loose .md files come first, sorted by path, and their names keep the extension.
            foreach (var file in Directory.GetFiles(path, "*.md").OrderBy(f => f))
                result.Add(new TreeNode { type = "file", name = Path.GetFileName(file), path = file });

            foreach (var dir in Directory.GetDirectories(path).OrderBy(d => d))
            {
                string dirName = Path.GetFileName(dir);
                // Folders whose names start with a dot are skipped.
                if (dirName.StartsWith(".")) continue; // .git等は除外
                // フォルダ単位マニュアルは1件のマニュアルとして扱い、中は走査しない
                string? resolved = TryResolveManualMdInFolder(dir);
                if (resolved != null)
                {
                    // A folder manual is listed under its folder name but points at its markdown
                    // file. Its contents are not scanned, so nothing nested inside a manual shows
                    // up.
                    result.Add(new TreeNode { type = "file", name = dirName, path = resolved });
                    continue;
                }
                // マニュアルでないフォルダ：従来どおりサブフォルダ走査
                var children = ScanFolder(dir, depth + 1);
                // Folders containing no manuals at any depth are left out.
                if (children.Count > 0)
                    result.Add(new TreeNode { type = "folder", name = dirName, path = dir, children = children });
            }
            return result;
        }

        private void HandleGetLibraryManuals()
        {
            if (_config is null || !Directory.Exists(_config.BaseDirectory))
            {
                SendToHtml("libraryManualsLoaded", new { manuals = Array.Empty<object>() });
                return;
            }

            // Unlike HandleGetTree, this scan runs synchronously, so an exception reaches
            // OnWebMessageReceived's catch and is sent as an "error" message.
            var nodes = ScanFolder(_config.BaseDirectory, 0);
            var manuals = new List<object>();
            // Sends the full text of every manual, flattened from the tree.
            CollectLibraryManuals(nodes, manuals);
            SendToHtml("libraryManualsLoaded", new { manuals });
        }

        private void CollectLibraryManuals(List<TreeNode> nodes, List<object> outList)
        {
            foreach (var n in nodes)
            {
                if (n.type == "file")
                {
                    string content;
                    // A file that cannot be read is skipped and does not end the collection.
                    try { content = File.ReadAllText(n.path, System.Text.Encoding.UTF8); }
                    catch { continue; }
                    outList.Add(new { name = n.name, path = n.path, content = content });
                }
                else if (n.children != null)
                {
                    CollectLibraryManuals(n.children, outList);
                }
            }
        }

        private void HandleLoadLibraryImage(JObject? data)
        {
            string? path = data?["path"]?.ToString();
            string? tabId = data?["tabId"]?.ToString();
            // tabId and idx are echoed back so the page can place the image. A missing file gets a
            // null dataUrl.
            int idx = data?["idx"]?.Value<int>() ?? -1;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                SendToHtml("libraryImageLoaded", new { tabId, idx, dataUrl = (string?)null });
                return;
            }
            var bytes = File.ReadAllBytes(path);
            string ext = Path.GetExtension(path).ToLower();
            // Only .jpg and .jpeg are labelled image/jpeg. Every other extension, such as .gif, is
            // labelled image/png.
            string mimeType = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : "image/png";
            string dataUrl = "data:" + mimeType + ";base64," + Convert.ToBase64String(bytes);
            SendToHtml("libraryImageLoaded", new { tabId, idx, dataUrl });
        }

        // ── セットアップをリセット（接続先を変更したいとき用）──────
        private void HandleResetSetup()
        {
            // 設定ファイルのみ削除（マニュアルは消さない）
            string asmName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name!;
            // Deletes config.json under AppData\<assembly name>. Manuals and the workspace folder
            // stay.
            string cfgPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                asmName, "config.json");
            if (System.IO.File.Exists(cfgPath)) System.IO.File.Delete(cfgPath);
            // Clearing _config makes later workspace handlers act as if setup never happened.
            _config = null;
            SendToHtml("setupReset", new { });
        }

        // ── フォルダを作成（アイコンメニューから呼ぶ）────────────────
        private void HandleCreateFolder()
        {
            // The dialog's new-folder button is where the folder actually gets created. After OK
            // the tree is rescanned; the selected path itself is not used.
            Dispatcher.Invoke(() =>
            {
                using (var dlg = new WinForms.FolderBrowserDialog
                {
                    Description           = "新しいフォルダを作成する場所を選択してください",
                    ShowNewFolderButton   = true
                })
                {
                    // 現在設定されている作業フォルダをデフォルトとして使用
                    if (_config?.BaseDirectory != null &&
                        System.IO.Directory.Exists(_config.BaseDirectory))
                        dlg.SelectedPath = _config.BaseDirectory;

                    if (dlg.ShowDialog() == WinForms.DialogResult.OK)
                        HandleGetTree();
                }
            });
        }

        // ── フォルダに接続（手順書の保存先を変更する）──────────────
        private void HandleConnectFolder()
        {
            // Same dialog as above, but the choice becomes the workspace.
            Dispatcher.Invoke(() =>
            {
                using (var dlg = new WinForms.FolderBrowserDialog
                {
                    Description         = "手順書の保存先フォルダを選択してください",
                    ShowNewFolderButton = true
                })
                {
                    if (_config?.BaseDirectory != null &&
                        System.IO.Directory.Exists(_config.BaseDirectory))
                        dlg.SelectedPath = _config.BaseDirectory;

                    if (dlg.ShowDialog() == WinForms.DialogResult.OK)
                    {
                        var path = dlg.SelectedPath;
                        if (!string.IsNullOrEmpty(path))
                        {
                            // Unlike HandleSaveSetup, this path does not run DirectoryInitializer
                            // on the chosen folder.
                            if (_config == null) _config = new DocflowConfig();
                            _config.BaseDirectory = path;
                            _configService.Save(_config);
                            // Reuses setupDone so the page reloads as it does after first setup.
                            SendToHtml("setupDone", new { baseDir = path });
                        }
                    }
                }
            });
        }

        // ── PDF出力プリセット（ベースフォルダ内のファイルに保存して共有）──
        private string GetPdfPresetsFileName()
        {
            // Example: assembly "Docflow2" gives ".docflow2-pdf-presets.json". The leading dot
            // marks it as hidden-style, and ScanFolder lists only .md files anyway.
            string name = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name!;
            return "." + name.ToLower() + "-pdf-presets.json";
        }

        private void HandleSavePdfPreset(JObject? data)
        {
            string? name    = data?["name"]?.ToString();
            JToken? keepA   = data?["settings"];
            // Without a name or a workspace folder the preset is dropped and no reply is sent.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(_config?.BaseDirectory)) return;

            string file = Path.Combine(_config.BaseDirectory, GetPdfPresetsFileName());
            JObject presets;
            // An unreadable or corrupt presets file is replaced by an empty object, which drops
            // the earlier presets.
            try { presets = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject(); }
            catch { presets = new JObject(); }
            // Saving under an existing name overwrites it; missing settings are stored as {}.
            presets[name] = keepA ?? new JObject();
            System.IO.File.WriteAllText(file, presets.ToString(Newtonsoft.Json.Formatting.Indented));
            SendToHtml("pdfPresetSaved", new { name });
        }

        private void HandleGetPdfPresets()
        {
            // No workspace, no file, or invalid JSON each reply with an empty object instead of an
            // error.
            if (string.IsNullOrEmpty(_config?.BaseDirectory))
            {
                SendToHtml("pdfPresetsLoaded", new { presets = new JObject() });
                return;
            }
            string file = Path.Combine(_config.BaseDirectory, GetPdfPresetsFileName());
            if (!File.Exists(file))
            {
                SendToHtml("pdfPresetsLoaded", new { presets = new JObject() });
                return;
            }
            try
            {
                var presets = JObject.Parse(File.ReadAllText(file));
                SendToHtml("pdfPresetsLoaded", new { presets });
            }
            catch
            {
                SendToHtml("pdfPresetsLoaded", new { presets = new JObject() });
            }
        }

        // ── ファイルを開く ───────────────────────────────────────────
        private void HandleOpenFile(JObject? data)
        {
            string? path = data?["path"]?.ToString();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                SendToHtml("error", new { key = "err.fileNotFound", a0 = path, message = "ファイルが見つかりません: " + path });
                return;
            }
            // Read as UTF-8; the path is echoed so the editor knows which tab to fill.
            string content = File.ReadAllText(path, System.Text.Encoding.UTF8);
            SendToHtml("editorLoaded", new { path, content });
        }

        // ── ファイルを保存 ───────────────────────────────────────────
        private async void HandleSaveFile(JObject? data)
        {
            string? path    = data?["path"]?.ToString();
            string  content = data?["content"]?.ToString() ?? "";
            // A blank path gets an immediate failure reply.
            if (string.IsNullOrWhiteSpace(path))
            { SendToHtml("saveResult", new { ok = false, error = "パスが不正です" }); return; }

            // 保存先フォルダが存在しない時は自動作成（未接続でもManual保存を止めない）
            try
            {
                string? dir = Path.GetDirectoryName(path);
                // Creates missing parent folders, so saving into a workspace that is not connected
                // still works.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                SendToHtml("saveResult", new { ok = false, error = "保存先パスが不正です: " + ex.Message });
                return;
            }

            // 同期ソフト等のロック対策：5回までリトライ
            const int maxRetries = 5;
            const int delayMs = 200;
            // Writes to <path>.tmp and then moves it over the target. A failed write never leaves
            // a half-written manual.
            string tmpPath = path + ".tmp";
            // Up to five attempts 200 ms apart, about 0.8 s of waiting in total, retried only for
            // IOException such as a sync tool holding the file.
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    File.WriteAllText(tmpPath, content, System.Text.Encoding.UTF8);
                    File.Move(tmpPath, path, true); // 置き換えに失敗しても元のファイルは残る
                    SendToHtml("saveResult", new { ok = true });
                    break;
                }
                catch (IOException)
                {
                    // After the last failed attempt both saveResult and saveFailed are sent, and
                    // the page starts its own retry timer.
                    if (i < maxRetries - 1) { await Task.Delay(delayMs); continue; }
                    SendToHtml("saveResult", new { ok = false, error = "同期ソフトによるファイルロックが発生しました。数秒後に自動再試行されます" });
                    SendToHtml("saveFailed", new { path }); // UI側で再試行タイマーを開始
                }
                catch (Exception ex)
                {
                    SendToHtml("saveResult", new { ok = false, error = ex.Message });
                    break;
                }
                finally
                {
                    // Removes a leftover temp file after every attempt; after a successful move
                    // nothing remains to delete.
                    try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                }
            }
        }

        private async void HandleStartScreenCapture()
        {
            System.Drawing.Rectangle? selectedBounds = null;

            // 撮影中はメインウィンドウを隠してもアプリが終了しないようにする
            System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Visibility = Visibility.Hidden;

            try
            {
                // まず範囲選択
                var cap = new ScreenCaptureWindow();
                // SelectedBounds is nullable, and null means the user cancelled.
                cap.ShowDialog();
                selectedBounds = cap.SelectedBounds;
            }
            catch { }

            // ダイアログを閉じてから撮影
            if (selectedBounds.HasValue)
            {
                try
                {
                    // The 80 ms pause lets the selection overlay disappear before screen pixels
                    // are copied.
                    await System.Threading.Tasks.Task.Delay(80);
                    var bounds = selectedBounds.Value;
                    // The bitmap is exactly the selected rectangle and is filled from those screen
                    // coordinates.
                    using var bmp = new System.Drawing.Bitmap(bounds.Width, bounds.Height);
                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                        g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size);

                    string b64;
                    using (var ms = new System.IO.MemoryStream())
                    {
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        b64 = Convert.ToBase64String(ms.ToArray());
                    }

                    // Sent as a PNG data URL, ready for an <img>.
                    SendToHtml("screenshotCaptured", new { dataUrl = $"data:image/png;base64,{b64}" });
                }
                catch (Exception ex)
                {
                    SendToHtml("error", new { key = "err.screenshot", a0 = ex.Message, message = "スクリーンショット失敗: " + ex.Message });
                }
            }

            // ウィンドウを戻す
            Dispatcher.Invoke(() =>
            {
                // Runs whether or not a capture happened, restoring visibility first and then the
                // normal shutdown mode.
                Visibility = Visibility.Visible;
                System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
                Activate();
            });
        }

        private void HandleLoadImage(JObject? data)
        {
            string? path    = data?["path"]?.ToString();
            // stepIdx, subIdx and session are echoed so the page can ignore replies from an older
            // session. Missing values default to -1, 0 and 0.
            int     stepIdx = data?["stepIdx"]?.Value<int>() ?? -1;
            int     subIdx  = data?["subIdx"]?.Value<int>()  ?? 0;
            int     session = data?["session"]?.Value<int>() ?? 0;
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                SendToHtml("imageLoaded", new { path, stepIdx, subIdx, session, dataUrl = (string?)null });
                return;
            }
            var bytes    = System.IO.File.ReadAllBytes(path);
            var ext      = System.IO.Path.GetExtension(path).ToLower();
            var mimeType = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : "image/png";
            var dataUrl  = $"data:{mimeType};base64,{Convert.ToBase64String(bytes)}";
            SendToHtml("imageLoaded", new { path, stepIdx, subIdx, session, dataUrl });
        }

        // 変更: 元画像（title削除なし）を読み込んでbase64で返す
        private void HandleLoadOriginalImage(JObject? data)
        {
            string? path    = data?["path"]?.ToString();
            int     stepIdx = data?["stepIdx"]?.Value<int>() ?? -1;
            int     subIdx  = data?["subIdx"]?.Value<int>()  ?? 0;
            int     session = data?["session"]?.Value<int>() ?? 0;
            // Unlike HandleLoadImage, a missing file sends no reply at all.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
            var bytes    = System.IO.File.ReadAllBytes(path);
            var ext      = System.IO.Path.GetExtension(path).ToLower();
            var mimeType = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : "image/png";
            var dataUrl  = $"data:{mimeType};base64,{Convert.ToBase64String(bytes)}";
            SendToHtml("originalImageLoaded", new { stepIdx, subIdx, session, dataUrl });
        }

        // ── マニュアル保存時に画像をimgフォルダへコピー ──────────────
        private void HandleSaveManualImages(JObject? data)
        {
            string? mdPath = data?["mdPath"]?.ToString();
            var images     = data?["images"] as JArray;
            if (string.IsNullOrWhiteSpace(mdPath) || images is null) {
                SendToHtml("manualImagesSaved", new { ok = false, error = "Invalid data" });
                return;
            }

            // Images go to an img folder beside the markdown file, which is created if needed.
            string dir    = System.IO.Path.GetDirectoryName(mdPath)!;
            string imgDir = System.IO.Path.Combine(dir, "img");
            System.IO.Directory.CreateDirectory(imgDir);

            var savedPaths = new List<string>();
            try
            {
                // Each entry must be a JSON object; any other token makes the cast throw, and the
                // whole batch reports an error.
                foreach (JObject img in images)
                {
                    string? name   = img["name"]?.ToString();
                    string? base64 = img["base64"]?.ToString();
                    string? orig   = img["originalBase64"]?.ToString();
                    // Entries without a name or data are skipped and left out of the returned
                    // paths.
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(base64)) continue;

                    var b64 = base64!;
                    // Strips a "data:...;base64," prefix when present; plain base64 is also
                    // accepted.
                    int comma = b64.IndexOf(',');
                    if (comma >= 0) b64 = b64.Substring(comma + 1);
                    var bytes = Convert.FromBase64String(b64);
                    // The edited image overwrites any file with the same name.
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(imgDir, name!), bytes);
                    // The original is stored once as "<name>_original<ext>", so step01.png gets
                    // step01_original.png. Later saves never replace it, so it keeps the first
                    // unedited capture.
                    if (!string.IsNullOrEmpty(orig))
                    {
                        // 元画像を _original として保存（既にあれば上書きしない）
                        string origB64 = orig!;
                        int commaO = origB64.IndexOf(',');
                        if (commaO >= 0) origB64 = origB64.Substring(commaO + 1);
                        string origName = System.IO.Path.GetFileNameWithoutExtension(name!) + "_original" + System.IO.Path.GetExtension(name!);
                        string origPath = System.IO.Path.Combine(imgDir, origName);
                        if (!System.IO.File.Exists(origPath))
                            System.IO.File.WriteAllBytes(origPath, Convert.FromBase64String(origB64));
                    }
                    // Relative paths as the markdown should reference them.
                    savedPaths.Add($"./img/{name}");
                }
                // An exception part-way leaves the images already written in place and reports ok
                // = false.
                SendToHtml("manualImagesSaved", new { ok = true, paths = savedPaths });
            }
            catch (Exception ex)
            {
                SendToHtml("manualImagesSaved", new { ok = false, error = ex.Message });
            }
        }

        // ── 記録モード開始 ───────────────────────────────────────────
        private void HandleStartRecording(JObject? data)
        {
            // A session already running only logs "busy" and sends the page nothing.
            if (_recorderBar is not null)
            {
                try { Docflow2.Recorder.RecorderDiagLog.Log(new { t = "start_request", at = DateTime.Now.ToString("o"), status = "busy" }); } catch { }
                return;
            }

            // Pro users skip the daily limit. Free users are blocked once today's count reaches 5.
            bool isPro = EvaluateProMode();
            if (!isPro && !CanRecordFree())
            {
                try { Docflow2.Recorder.RecorderDiagLog.Log(new { t = "start_request", at = DateTime.Now.ToString("o"), status = "limit", count = _dailyRecordCount }); } catch { }
                SendToHtml("recordingLimitReached", new { limit = FREE_DAILY_RECORD_LIMIT, count = _dailyRecordCount });
                return;
            }

            // 診断用にライセンス状態を記録
            try
            {
                // Logs the license state for diagnostics only. A temporary store is used when none
                // exists yet, and any error is swallowed.
                var store = _licenseStore ?? new LicenseStore();
                var eval  = LicenseService.Evaluate(store.Data.code, DateTime.UtcNow, Environment.UserDomainName);
                Docflow2.Recorder.RecorderDiagLog.Log(new
                {
                    t = "start_request",
                    at = DateTime.Now.ToString("o"),
                    status = "ok",
                    pro = isPro,
                    count = _dailyRecordCount,
                    license = new
                    {
                        enforcement = store.Data.cfgEnforcement,
                        activated = eval.activated,
                        codeLength = (store.Data.code ?? "").Length,
                        trialDays = store.Data.cfgTrialDays,
                        trialStart = store.Data.trialStartUtc,
                        trialRemaining = store.TrialDaysRemaining(DateTime.UtcNow, store.Data.cfgTrialDays),
                        campaign = IsCampaignActive(DateTime.UtcNow)
                    }
                });
            }
            catch { }

            string? themeId    = data?["theme"]?.ToString();
            string? appendPath = data?["appendPath"]?.ToString();

            // 既存マニュアルへの追記記録
            if (!string.IsNullOrWhiteSpace(appendPath))
            {
                if (File.Exists(appendPath) &&
                    string.Equals(Path.GetFileName(appendPath), "manual.md", StringComparison.OrdinalIgnoreCase))
                {
                    StartRecordingSessionAppend(appendPath, themeId);
                    return;
                }
                SendToHtml("error", new { key = "err.appendTargetMissing", a0 = appendPath, message = "追記記録の対象が見つかりません: " + appendPath });
                return;
            }

            // The suggested name is manual_<yyyyMMdd_HHmm>; cancelling the dialog ends here.
            var nameDlg = new RecorderNameWindow("manual_" + DateTime.Now.ToString("yyyyMMdd_HHmm"), themeId, null, null, null)
            {
                Owner = this
            };
            if (nameDlg.ShowDialog() != true) return;
            StartRecordingSession(nameDlg.ManualName, themeId);
        }

        private void StartRecordingSession(string manualName, string? themeId)
        {
            // Second guard, because the self-test timer calls this directly.
            if (_recorderBar is not null) return;

            // Without a valid workspace, recordings go to a "records" folder beside the entry
            // assembly.
            string root = _config != null && !string.IsNullOrWhiteSpace(_config.BaseDirectory) && Directory.Exists(_config.BaseDirectory)
                ? _config.BaseDirectory
                : Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "") ?? ".", "records");
            // The display name is the final folder name, including any (n) suffix.
            string folderPath  = ResolveManualFolderPath(root, manualName);
            string displayName = Path.GetFileName(folderPath);

            // Web記録は有料機能（試用中・有効化済みのみ）
            try
            {
                // WebRecordingAllowed is a static flag on RecorderBarWindow, set before the bar is
                // built. Any license error turns web recording off.
                if (_licenseStore == null) _licenseStore = new LicenseStore();
                DateTime now = DateTime.UtcNow;
                // TouchStartup is called with the current time before the trial days are computed.
                _licenseStore.TouchStartup(now);
                var eval = LicenseService.Evaluate(_licenseStore.Data.code, now, Environment.UserDomainName);
                int remaining = _licenseStore.TrialDaysRemaining(now, _licenseStore.Data.cfgTrialDays);
                RecorderBarWindow.WebRecordingAllowed = !LicenseService.ShouldLockPaidFeatures(
                    _licenseStore.Data.cfgEnforcement, eval.activated, remaining);
            }
            catch
            {
                RecorderBarWindow.WebRecordingAllowed = false;
            }

            // 無料版は当日の記録回数を数えて表示
            string? freeBadge = null;
            // The free count goes up when a session starts, not when it ends, so cancelled or
            // empty recordings still count. It is persisted immediately.
            if (!EvaluateProMode())
            {
                EnsureDailyCountReset();
                _dailyRecordCount++;
                PersistDailyCounts();
                freeBadge = "本日 " + _dailyRecordCount.ToString() + "/" + FREE_DAILY_RECORD_LIMIT.ToString() + " 回目（無料版）";
            }

            // false marks a new manual. SessionEnded brings the main window back.
            _recorderBar = new RecorderBarWindow(displayName, folderPath, themeId, false, freeBadge);
            _recorderBar.SessionEnded += OnRecordingSessionEnded;
            // The main window is hidden while the recorder bar is shown.
            Hide();
            _recorderBar.Show();
        }

        private void StartRecordingSessionAppend(string mdPath, string? themeId)
        {
            if (_recorderBar is not null) return;

            string? folderPath = Path.GetDirectoryName(mdPath);
            // The manual's folder must still exist; the new steps are recorded into it.
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            {
                SendToHtml("error", new { key = "err.appendFolderMissing", a0 = mdPath, message = "追記記録の対象フォルダが見つかりません: " + mdPath });
                return;
            }
            string displayName = Path.GetFileName(folderPath);

            try
            {
                if (_licenseStore == null) _licenseStore = new LicenseStore();
                DateTime now = DateTime.UtcNow;
                _licenseStore.TouchStartup(now);
                var eval = LicenseService.Evaluate(_licenseStore.Data.code, now, Environment.UserDomainName);
                int remaining = _licenseStore.TrialDaysRemaining(now, _licenseStore.Data.cfgTrialDays);
                RecorderBarWindow.WebRecordingAllowed = !LicenseService.ShouldLockPaidFeatures(
                    _licenseStore.Data.cfgEnforcement, eval.activated, remaining);
            }
            catch
            {
                RecorderBarWindow.WebRecordingAllowed = false;
            }

            string? freeBadge = null;
            if (!EvaluateProMode())
            {
                EnsureDailyCountReset();
                _dailyRecordCount++;
                PersistDailyCounts();
                freeBadge = "本日 " + _dailyRecordCount.ToString() + "/" + FREE_DAILY_RECORD_LIMIT.ToString() + " 回目（無料版）";
            }

            // Set before the bar is created so OnRecordingSessionEnded knows not to clean up.
            _recorderAppendMode = true;
            // true tells the bar to add steps to the existing manual.
            _recorderBar = new RecorderBarWindow(displayName, folderPath, themeId, true, freeBadge);
            _recorderBar.SessionEnded += OnRecordingSessionEnded;
            Hide();
            _recorderBar.Show();
        }

        // 記録終了：ウィンドウを戻して記録結果を読み込む（手順0件の新規記録は空フォルダを片付ける）
        private void OnRecordingSessionEnded(string manualMdPath, int stepCount)
        {
            // Marshals to the UI thread whichever thread raises SessionEnded.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Clears the single-session guard before anything else, so a new recording can
                // start.
                _recorderBar = null;
                bool wasAppend = _recorderAppendMode;
                _recorderAppendMode = false;

                Show();
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                // Refreshes the license summary, since the day's recording count may have changed.
                SendToHtml("licenseConfigResult", new { ok = true, summary = BuildLicenseSummary() });

                // A session with steps opens its markdown in the editor and refreshes the tree.
                if (stepCount > 0 && File.Exists(manualMdPath))
                {
                    try
                    {
                        string content = File.ReadAllText(manualMdPath, System.Text.Encoding.UTF8);
                        SendToHtml("editorLoaded", new { path = manualMdPath, content });
                        HandleGetTree();
                    }
                    catch (Exception ex)
                    {
                        SendToHtml("error", new { key = "err.recordImport", a0 = ex.Message, message = "記録の取込みに失敗: " + ex.Message });
                    }
                }
                else if (stepCount == 0 && !wasAppend)
                {
                    try
                    {
                        string? dir    = Path.GetDirectoryName(manualMdPath);
                        string  imgDir = Path.Combine(dir ?? "", "img");
                        // Example: for folder "Guide", the file is untouched only if it is missing
                        // or exactly "# Guide\n\n". Together with an empty or missing img folder,
                        // this means the recording produced nothing.
                        bool noImages  = !Directory.Exists(imgDir) || Directory.GetFiles(imgDir).Length == 0;
                        string title   = !string.IsNullOrEmpty(dir) ? Path.GetFileName(dir) : Path.GetFileNameWithoutExtension(manualMdPath);
                        string emptyMd = "# " + title + "\n\n";
                        bool untouched = !File.Exists(manualMdPath) || File.ReadAllText(manualMdPath, System.Text.Encoding.UTF8) == emptyMd;
                        if (noImages && untouched)
                        {
                            // The markdown is deleted first so the folder can become empty.
                            if (File.Exists(manualMdPath)) File.Delete(manualMdPath);
                            // 記録側がまだフォルダを握っている場合があるため、少し待ちながら削除を試みる
                            Task.Run(async () =>
                            {
                                // Up to 8 tries 500 ms apart, about 4 s, deleting img and then the
                                // folder only while each is empty. The non-recursive deletes never
                                // remove files written in the meantime.
                                for (int attempt = 0; attempt < 8; attempt++)
                                {
                                    try
                                    {
                                        if (Directory.Exists(imgDir) && Directory.GetFiles(imgDir).Length == 0 && Directory.GetDirectories(imgDir).Length == 0)
                                            ForceDeleteDirectory(imgDir, false);
                                        if (dir != null && Directory.Exists(dir) && Directory.GetFiles(dir).Length == 0 && Directory.GetDirectories(dir).Length == 0)
                                            ForceDeleteDirectory(dir, false);
                                        // Stops once the manual folder is gone.
                                        if (!Directory.Exists(dir)) break;
                                    }
                                    catch (Exception ex)
                                    {
                                        try
                                        {
                                            // Failures are appended with a timestamp to diag.log
                                            // under LocalAppData.
                                            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Navicraft");
                                            Directory.CreateDirectory(logDir);
                                            File.AppendAllText(Path.Combine(logDir, "diag.log"),
                                                DateTime.Now.ToString("HH:mm:ss.fff") + " empty-record-cleanup attempt " + attempt.ToString() + ": " + ex.GetType().Name + " " + ex.Message + Environment.NewLine);
                                        }
                                        catch { }
                                    }
                                    await Task.Delay(500);
                                }
                            });
                        }
                    }
                    catch (Exception) { }
                }
            }));
        }

        // ── WebView(UI)へメッセージ送信 ─────────────────────────────
        private void SendToHtml(string action, object data)
        {
            // Action and data are serialized into one JSON object. JSON is a valid JavaScript
            // literal, so it is pasted directly into the script.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(new { action, data });
            Dispatcher.Invoke(() =>
            {
                // The guard turns messages that arrive before the page defines dispatchFromHost
                // into no-ops. Dispatcher.Invoke makes this callable from watcher threads and
                // background continuations.
                WebView.CoreWebView2.ExecuteScriptAsync("window.dispatchFromHost && window.dispatchFromHost(" + json + ")");
            });
        }

        // 埋め込みHTMLをローカルフォルダへ展開してパスを返す
        private string ExtractHtml(string fileName)
        {
            string asmName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name!;
            string uiDir   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), asmName, "ui");
            Directory.CreateDirectory(uiDir);
            string outPath      = Path.Combine(uiDir, fileName);
            string resourceName = "DocflowUI." + fileName;
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new InvalidOperationException("リソースが見つかりません: " + resourceName);
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    File.WriteAllText(outPath, reader.ReadToEnd(), System.Text.Encoding.UTF8);
            }
            return outPath;
        }

        // ── PDF出力（WebView2 で印刷用HTML → PDFファイル保存）──────────────
        private async void HandleExportPdfAsync(JObject? data)
        {
            // Missing options default to medium font, normal margins and colour.
            string title        = data?["title"]?.ToString() ?? "document";
            string previewHtml  = data?["previewHtml"]?.ToString() ?? "";
            string fontSize     = data?["fontSize"]?.ToString() ?? "medium";
            string margin       = data?["margin"]?.ToString() ?? "normal";
            string color        = data?["color"]?.ToString() ?? "color";
            string? pdfPath     = null;

            // The save dialog runs on the UI thread; a cancel replies with ok = false.
            Dispatcher.Invoke(() =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title      = UiText("dlg.savePdf"),
                    Filter     = "PDFファイル (*.pdf)|*.pdf",
                    FileName   = title + ".pdf",
                    DefaultExt = ".pdf"
                };
                if (dlg.ShowDialog() == true) pdfPath = dlg.FileName;
            });

            if (pdfPath is null)
            {
                SendToHtml("pdfExported", new { ok = false, error = "キャンセルされました" });
                return;
            }

            System.Windows.Window? printWin = null;
            Microsoft.Web.WebView2.Wpf.WebView2? printWv = null;
            try
            {
                // 印刷用HTMLを一時フォルダに書き出す
                var asmName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name!;
                // The print HTML is written to <temp>\<assembly>Print\print.html.
                string printHtmlDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), asmName + "Print");
                System.IO.Directory.CreateDirectory(printHtmlDir);

                string tempHtml = System.IO.Path.Combine(printHtmlDir, "print.html");

                // The free edition gets the credit block appended by BuildPrintHtml.
                bool exportedIsPro = EvaluateProMode();
                System.IO.File.WriteAllText(tempHtml, BuildPrintHtml(title, previewHtml, fontSize, margin, color, exportedIsPro, _uiLang), System.Text.Encoding.UTF8);

                // 印刷用の非表示ウィンドウとWebView2を作成
                await Dispatcher.InvokeAsync(() =>
                {
                    // Hosts the print WebView2 in a borderless window that is shown but not
                    // activated, placed at -9999 off-screen and kept out of the taskbar.
                    printWin = new System.Windows.Window
                    {
                        Width = 830, Height = 1200,
                        WindowStyle = WindowStyle.None,
                        ShowInTaskbar = false,
                        ShowActivated = false,
                        Left = -9999, Top = -9999
                    };
                    printWv = new Microsoft.Web.WebView2.Wpf.WebView2();
                    printWin.Content = printWv;
                    printWin.Show();
                });

                // 印刷用WebView2は専用のユーザーデータフォルダを使う
                string wv2DirP = System.IO.Path.Combine(System.IO.Path.GetTempPath(), asmName + "Print", "wv2");
                System.IO.Directory.CreateDirectory(wv2DirP);
                var printEnv = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, wv2DirP, null);
                await printWv.EnsureCoreWebView2Async(printEnv);

                // ナビゲーション完了を待つ
                var navTcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
                printWv.CoreWebView2.NavigationCompleted += (s2, e2) => navTcs.TrySetResult(true);
                printWv.CoreWebView2.Navigate("file:///" + tempHtml.Replace("\\", "/"));
                await navTcs.Task;

                // CSS描画待ち
                await System.Threading.Tasks.Task.Delay(1200);

                // A4・余白約20mm
                var settings = printEnv.CreatePrintSettings();
                // A4 in inches (8.27 × 11.69). 0.79 in is about 20 mm; the 0.98 in bottom is about
                // 25 mm.
                settings.PageWidth               = 8.27;
                settings.PageHeight              = 11.69;
                settings.MarginTop               = 0.79;
                settings.MarginBottom            = 0.98;
                settings.MarginLeft              = 0.79;
                settings.MarginRight             = 0.79;
                settings.ShouldPrintBackgrounds  = true;
                // Headers show the title. FooterUri is blanked so the temp file path does not
                // appear.
                settings.ShouldPrintHeaderAndFooter = true;
                settings.HeaderTitle = title;
                settings.FooterUri   = "";

                bool printed = await printWv.CoreWebView2.PrintToPdfAsync(pdfPath, settings);

                // The print window is closed before the result is reported.
                Dispatcher.Invoke(() => printWin?.Close());

                // 一時HTMLを削除
                try { System.IO.File.Delete(tempHtml); } catch { }

                SendToHtml("pdfExported", new { ok = printed });
                // A successful PDF opens in the default viewer.
                if (printed)
                    Dispatcher.Invoke(() =>
                        System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo
                            {
                                FileName        = pdfPath!,
                                UseShellExecute = true
                            }));
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => { try { printWin?.Close(); } catch { } });
                SendToHtml("pdfExported", new { ok = false, error = ex.Message });
                Dispatcher.Invoke(() =>
                    System.Windows.MessageBox.Show(
                        $"PDF出力に失敗しました。\n{ex.Message}",
                        "PDF出力エラー",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error));
            }
        }

        // UI側で生成した完全なHTMLをそのままPDFに変換する方式
        private async void HandleExportPdfHtmlAsync(JObject? data)
        {
            string title     = data?["title"]?.ToString() ?? "document";
            string fullHtml  = data?["fullHtml"]?.ToString() ?? "";

            // 無料版は末尾にクレジットを挿入
            bool includeCredit = !EvaluateProMode();
            if (includeCredit) {
                string credit = BuildCreditHtml(_uiLang);
                int lastBody = fullHtml.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                fullHtml = lastBody > 0 ? fullHtml.Insert(lastBody, credit) : fullHtml + credit;
            }

            string? pdfPath = null;

            // セルフテスト時は指定パスへ出力
            if (!string.IsNullOrEmpty(App.SelfTestPdfOut))
            {
                pdfPath = App.SelfTestPdfOut;
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    var dlg = new Microsoft.Win32.SaveFileDialog
                    {
                        Title      = UiText("dlg.savePdf"),
                        Filter     = "PDFファイル (*.pdf)|*.pdf",
                        FileName   = title + ".pdf",
                        DefaultExt = ".pdf"
                    };
                    if (dlg.ShowDialog() == true) pdfPath = dlg.FileName;
                });
            }

            if (pdfPath is null)
            {
                SendToHtml("pdfExported", new { ok = false, error = "キャンセルされました" });
                return;
            }

            System.Windows.Window? printWin = null;
            Microsoft.Web.WebView2.Wpf.WebView2? printWv = null;
            try
            {
                // 印刷用の非表示ウィンドウとWebView2を作成
                Dispatcher.Invoke(() =>
                {
                    printWin = new System.Windows.Window
                    {
                        Width = 830, Height = 1200,
                        WindowStyle = WindowStyle.None,
                        ShowInTaskbar = false,
                        ShowActivated = false,
                        Left = -9999, Top = -9999
                    };
                    printWv = new Microsoft.Web.WebView2.Wpf.WebView2();
                    printWin.Content = printWv;
                    printWin.Show();
                });

                // 印刷用WebView2は毎回作り直した専用フォルダを使う
                var asmName     = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name!;
                string wv2DirP  = System.IO.Path.Combine(System.IO.Path.GetTempPath(), asmName + "Print_wv2");
                // If deleting the old folder fails, the export carries on with whatever is there.
                try { if (System.IO.Directory.Exists(wv2DirP)) ForceDeleteDirectory(wv2DirP, recursive: true); } catch { }
                System.IO.Directory.CreateDirectory(wv2DirP);
                var printEnv = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, wv2DirP, null);
                await printWv.EnsureCoreWebView2Async(printEnv);

                // HTML文字列を表示して完了を待つ
                var navTcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
                printWv.CoreWebView2.NavigationCompleted += (s2, e2) => navTcs.TrySetResult(true);
                // Loads the HTML string directly, so relative resources in it have no base folder.
                printWv.CoreWebView2.NavigateToString(fullHtml);
                await navTcs.Task;

                // webフォント読み込み待ち
                await System.Threading.Tasks.Task.Delay(2000);

                // A4・余白0
                var settings = printEnv.CreatePrintSettings();
                settings.PageWidth         = 8.27;
                settings.PageHeight        = 11.69;
                // Zero margins leave page layout entirely to the document's own CSS.
                settings.MarginTop         = 0;
                settings.MarginBottom      = 0;
                settings.MarginLeft        = 0;
                settings.MarginRight       = 0;
                settings.ShouldPrintBackgrounds  = true;
                settings.ShouldPrintHeaderAndFooter = true;
                settings.HeaderTitle       = title;
                settings.FooterUri         = "";

                // 一時PDFへ出力し、完了後に指定されたpdfPathへコピー
                string tempPdfPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), asmName.ToLower() + "_output.pdf");
                try { if (System.IO.File.Exists(tempPdfPath)) System.IO.File.Delete(tempPdfPath); } catch { }
                // タイムアウト保護：巨大画像を含むマニュアルで変換が終わらない場合に備える
                var printTask = printWv.CoreWebView2.PrintToPdfAsync(tempPdfPath, settings);
                // Races the print against 120 000 ms. On timeout the exception goes to the catch
                // below; the print task itself is not cancelled.
                var finished  = await System.Threading.Tasks.Task.WhenAny(printTask, System.Threading.Tasks.Task.Delay(120000));
                if (finished != printTask) throw new System.TimeoutException("PDF変換がタイムアウトしました。マニュアル内に極端に大きい画像がある可能性があります（長辺2600px程度まで縮小すると改善します）");
                bool printed = await printTask;

                Dispatcher.Invoke(() => { try { printWin?.Close(); } catch { } });

                // The temp PDF is copied over the chosen path and then removed.
                if (printed && System.IO.File.Exists(tempPdfPath))
                {
                    System.IO.File.Copy(tempPdfPath, pdfPath!, overwrite: true);
                    try { System.IO.File.Delete(tempPdfPath); } catch { }
                }

                SendToHtml("pdfExported", new { ok = printed });
                if (printed)
                {
                    // The PDF opens only in normal runs, never in self-test.
                    if (string.IsNullOrEmpty(App.SelfTestPdfOut))
                        Dispatcher.Invoke(() =>
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            { FileName = pdfPath!, UseShellExecute = true }));
                    return;
                }

                // A failed print reports the temp path to help with diagnosis.
                Dispatcher.Invoke(() =>
                    System.Windows.MessageBox.Show(
                        $"PDF出力に失敗しました。\n一時出力先: {tempPdfPath}",
                        "PDF出力エラー",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error));
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => { try { printWin?.Close(); } catch { } });
                SendToHtml("pdfExported", new { ok = false, error = ex.Message });
                Dispatcher.Invoke(() =>
                    System.Windows.MessageBox.Show(
                        $"PDF出力に失敗しました。\n{ex.Message}",
                        "PDF出力エラー",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error));
            }
        }

        // プレビューHTMLを印刷用の完全なHTMLに変換
        private static string BuildPrintHtml(string title, string previewHtml, string fontSize = "medium", string margin = "normal", string color = "color", bool proMode = true, string uiLang = "ja")
{
    // 文字サイズ（small=0.88倍・large=1.18倍で 11pt 基準に全要素へ等比適用）
    // 余白（narrow=14mm・wide=24mm・標準18mm）／色（mono=グレースケール）
    double fs = fontSize == "small" ? 0.88 : fontSize == "large" ? 1.18 : 1.0;
    // Base size is 11 pt scaled by 0.88 or 1.18. Example for large: 11 × 1.18 = 12.98, printed as
    // "13.0pt", and the title's b × 1.9 gives "24.7pt".
    double b = 11.0 * fs;
    // Sides use 14, 24 or 18 mm. The bottom gets 6 mm more, so "normal" gives 18 mm on three sides
    // and 24 mm at the bottom.
    double mm = margin == "narrow" ? 14 : margin == "wide" ? 24 : 18;
    // The grayscale filter goes into the universal selector, so it applies to every element.
    string mono = color == "mono" ? "filter:grayscale(100%);" : "";
    // The title is escaped. previewHtml is inserted as given, and the credit follows only when
    // proMode is false.
    return $@"<!DOCTYPE html>
<html lang=""ja"">
<head>
<meta charset=""UTF-8"">
<title>{EscHtml(title)}</title>
<style>
@page {{
  size: A4;
  margin: {mm}mm {mm}mm {mm + 6}mm {mm}mm;
}}
*  {{ box-sizing:border-box; margin:0; padding:0; {mono} }}
body {{
  font-family:'Yu Gothic UI','Meiryo','MS Gothic',sans-serif;
  font-size:{b:F1}pt;
  color:#1E293B;
  line-height:1.75;
  background:white;
}}

/* ── ドキュメントタイトル ── */
.doc-title {{
  font-size:{b * 1.9:F1}pt;
  font-weight:900;
  color:#1E3A5F;
  border-bottom:3px solid #2563EB;
  padding-bottom:10px;
  margin-bottom:22px;
}}

/* ── 章ヘッダー ── */
.chapter-header {{
  background:linear-gradient(135deg,#1E3A5F 0%,#2563EB 100%);
  color:white;
  border-radius:6px;
  padding:9px 15px;
  margin:0 0 14px 0;
  break-before:page;
  max-width:none !important;
}}
.chapter-header.first-chapter {{ break-before:avoid; }}
.chapter-header-label {{ display:none; }}
.chapter-header-title {{
  font-size:{b * 1.25:F1}pt;
  font-weight:800;
}}

/* ── ステップタイル ── */
.step-tile {{
  background:white;
  border:1px solid #E2E8F0;
  border-radius:8px;
  overflow:hidden;
  margin:0 0 12pt 0;
  break-inside:avoid;
  max-width:none !important;
}}
.step-header {{
  background:linear-gradient(90deg,#1E40AF 0%,#2563EB 100%);
  color:white;
  padding:7pt 13pt;
  display:flex;
  align-items:center;
  gap:10pt;
}}
.step-number {{
  font-size:{b * 0.72:F1}pt;
  font-weight:700;
  letter-spacing:1.5px;
  opacity:0.75;
  white-space:nowrap;
}}
.step-title-text {{
  font-size:{b * 0.95:F1}pt;
  font-weight:700;
}}

/* ── サブ項目 ── */
.sub-item {{
  padding:6pt 13pt 8pt;
  border-top:1px solid #F1F5F9;
}}
.sub-item:first-child {{ border-top:none; }}
.sub-item-title {{
  font-size:{b * 0.88:F1}pt;
  font-weight:700;
  color:#1E293B;
  margin-bottom:3pt;
}}
.sub-item-desc {{
  font-size:{b * 0.85:F1}pt;
  color:#334155;
  line-height:1.75;
}}

/* ── 画像 ── */
.step-image-wrap {{
  padding:0 13pt 12pt;
  break-inside:avoid;
}}
.step-image-wrap img {{
  max-width:100%;
  max-height:150mm;
  border-radius:4px;
  display:block;
}}

/* ── Markdown見出し ── */
.ph-h1 {{ font-size:{b * 1.2:F1}pt; font-weight:800; color:#1E293B; margin:12pt 0 5pt; border-bottom:2px solid #E2E8F0; padding-bottom:3pt; }}
.ph-h2 {{ font-size:{b * 1.05:F1}pt; font-weight:700; color:#2563EB; margin:8pt 0 4pt; }}
.ph-h3 {{ font-size:{b}pt; font-weight:700; color:#475569; margin:6pt 0 3pt; }}

/* ── テーブル ── */
.preview-table {{ border-collapse:collapse; margin:5pt 0; width:100%; font-size:{b * 0.82:F1}pt; border:1px solid #E2E8F0; }}
.preview-table td {{ border:1px solid #E2E8F0; padding:4pt 7pt; }}
.preview-table.borderless,.preview-table.borderless td {{ border:none !important; padding:0 !important; }}

/* ── リンク ── */
.preview-link {{ color:#2563EB; text-decoration:underline; }}

/* ── ページ区切り制御 ── */
@media print {{
  * {{ -webkit-print-color-adjust:exact; print-color-adjust:exact; }}
  .step-tile      {{ break-inside:avoid; }}
  .chapter-header {{ break-before:page; }}
  .chapter-header.first-chapter {{ break-before:avoid; }}
  .step-image-wrap {{ break-inside:avoid; }}
}}
</style>
</head>
<body>
<div class=""doc-title"">{EscHtml(title)}</div>
{previewHtml}
{(proMode ? "" : BuildCreditHtml(uiLang))}
</body>
</html>";
        }

        /// <summary>
        /// &amp; is replaced first, so entities added by the later replacements are not escaped
        /// again. Single quotes are left as they are.
        /// </summary>
        private static string EscHtml(string s) =>
            (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        // AI下書き用画像エクスポート：マニュアルのimgフォルダの画像を数枚ずつ縦に連結し、
        // ai_exportsへPNG出力する（大きすぎる連結画像は分割）
        private const long AiImageGroupMaxBytes = 4 * 1024 * 1024; // 連結画像1枚あたりの上限サイズ

        private void HandleExportAiImages(JObject? data)
        {
            try
            {
                string? mdPath = data?["mdPath"]?.ToString();
                // groupSize defaults to 3 and is clamped to at least 1.
                int groupSize = data?["groupSize"]?.ToObject<int?>() ?? 3;
                if (groupSize < 1) groupSize = 1;
                if (string.IsNullOrEmpty(mdPath) || !File.Exists(mdPath))
                {
                    SendToHtml("aiImagesExported", new { ok = false, error = "マニュアルが保存されていません" });
                    return;
                }
                string? manualDir = Path.GetDirectoryName(mdPath);
                string imgDir = Path.Combine(manualDir!, "img");
                if (!Directory.Exists(imgDir))
                {
                    SendToHtml("aiImagesExported", new { ok = false, error = "img フォルダが見つかりません" });
                    return;
                }
                // 画像ファイルのみ（ファイル名順）
                var afters = Directory.GetFiles(imgDir)
                    .Where(f => { var x = Path.GetExtension(f).ToLowerInvariant(); return x == ".png" || x == ".jpg" || x == ".jpeg"; })
                    .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Only .png, .jpg and .jpeg files directly in img count, sorted by file name
                // ignoring case.
                if (afters.Count == 0)
                {
                    SendToHtml("aiImagesExported", new { ok = false, error = "画像が見つかりません" });
                    return;
                }

                // Earlier ai_images_*.png files are removed so stale images never mix with new
                // ones.
                string outDir = Path.Combine(manualDir!, "ai_exports");
                Directory.CreateDirectory(outDir);
                // 以前の出力は削除して作り直す
                foreach (var old in Directory.GetFiles(outDir, "ai_images_*.png"))
                    { try { File.Delete(old); } catch { } }

                // groupSize枚ずつに分けて連結
                var groups = new List<List<string>>();
                // Example: 7 images with groupSize 3 give groups of 3, 3 and 1.
                for (int i = 0; i < afters.Count; i += groupSize)
                    groups.Add(afters.Skip(i).Take(groupSize).ToList());

                // fileIndex is passed by ref through every group and split, so file numbers stay
                // continuous.
                int fileIndex = 1;
                foreach (var group in groups)
                    SaveAiImageGroupWithSplit(group, outDir, ref fileIndex);

                // count is the number of files written, which can exceed the number of groups
                // after splits.
                SendToHtml("aiImagesExported", new { ok = true, count = fileIndex - 1, path = outDir });
                // Opens the output folder in the shell.
                Process.Start(new ProcessStartInfo { FileName = outDir, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                SendToHtml("aiImagesExported", new { ok = false, error = ex.Message });
            }
        }

        // マニュアルフォルダをZIPで書き出す（無料版はクレジットを同梱）
        private void HandleExportFolderZip(JObject? data)
        {
            try
            {
                string? mdPath = data?["mdPath"]?.ToString();
                if (string.IsNullOrEmpty(mdPath) || !File.Exists(mdPath))
                {
                    SendToHtml("folderZipExported", new { ok = false, error = "マニュアルが保存されていません" });
                    return;
                }
                string? manualDir = Path.GetDirectoryName(mdPath);
                if (string.IsNullOrEmpty(manualDir) || !Directory.Exists(manualDir))
                {
                    SendToHtml("folderZipExported", new { ok = false, error = "マニュアルフォルダが見つかりません" });
                    return;
                }
                string folderName = Path.GetFileName(manualDir);

                // Self-test runs use a fixed output path instead of the dialog.
                string? zipPath = App.SelfTestZipOut;
                if (string.IsNullOrEmpty(zipPath))
                {
                    var dlg = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter   = "ZIP Archive (*.zip)|*.zip",
                        FileName = folderName + ".zip"
                    };
                    if (dlg.ShowDialog() != true)
                    {
                        SendToHtml("folderZipExported", new { ok = false, error = "cancelled" });
                        return;
                    }
                    zipPath = dlg.FileName;
                }

                // A GUID-named temp file avoids clashing with other exports.
                string tempZip = Path.Combine(Path.GetTempPath(), "NavicraftFolderZip_" + Guid.NewGuid().ToString() + ".zip");
                try
                {
                    if (File.Exists(tempZip)) File.Delete(tempZip);
                    // Entries are relative to the manual folder, without the folder itself as a
                    // top-level entry.
                    System.IO.Compression.ZipFile.CreateFromDirectory(manualDir, tempZip);
                    if (!EvaluateProMode())
                    {
                        // The free edition adds CREDIT.txt by reopening the archive in update
                        // mode.
                        using (var zip = System.IO.Compression.ZipFile.Open(tempZip, System.IO.Compression.ZipArchiveMode.Update))
                        using (var writer = new StreamWriter(zip.CreateEntry("CREDIT.txt").Open(), System.Text.Encoding.UTF8))
                            writer.Write(BuildCreditText(_uiLang));
                    }
                    // An existing destination is deleted so the move can take its place.
                    if (File.Exists(zipPath)) File.Delete(zipPath);
                    File.Move(tempZip, zipPath);
                    SendToHtml("folderZipExported", new { ok = true });
                }
                finally
                {
                    // Removes the temp archive whenever the move did not happen.
                    try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
                }
            }
            catch (Exception ex)
            {
                SendToHtml("folderZipExported", new { ok = false, error = ex.Message });
            }
        }

        // 連結画像が上限を超えたら半分ずつに分けて保存する
        private static void SaveAiImageGroupWithSplit(List<string> group, string outDir, ref int fileIndex)
        {
            // An empty group writes nothing and does not advance the index.
            if (group.Count == 0) return;
            byte[] png = BuildConcatenatedAiImage(group);
            // A PNG over 4 MiB is split, with the first half getting the floor. Example: 3 images
            // give [1] and [2], and the pair may split again. A single image over the limit is
            // written anyway.
            if (png.Length > AiImageGroupMaxBytes && group.Count > 1)
            {
                int half = group.Count / 2;
                SaveAiImageGroupWithSplit(group.Take(half).ToList(), outDir, ref fileIndex);
                SaveAiImageGroupWithSplit(group.Skip(half).ToList(), outDir, ref fileIndex);
                return;
            }
            // Files are named ai_images_01.png, ai_images_02.png, and so on. The D2 format only
            // pads, so index 100 becomes "100".
            File.WriteAllBytes(Path.Combine(outDir, $"ai_images_{fileIndex:D2}.png"), png);
            fileIndex++;
        }

        // 画像を縦に並べ、各画像の上にファイルパスのラベル帯を描いたPNGを作る
        private static byte[] BuildConcatenatedAiImage(List<string> imagePaths)
        {
            const int labelHeight = 30;
            const int gap = 6;
            var images = new List<System.Drawing.Image>();
            try
            {
                foreach (var p in imagePaths) images.Add(System.Drawing.Image.FromFile(p)); // 途中で失敗しても読めた分は finally で解放
                // The canvas is as wide as the widest image; narrower images sit at the left edge.
                int width  = images.Max(im => im.Width);
                // Example: images of 800×600 and 1000×400 give width 1000 and height (600+30) +
                // (400+30) + 6 = 1066.
                int height = images.Sum(im => im.Height + labelHeight) + gap * (images.Count - 1);
                using (var canvas  = new System.Drawing.Bitmap(width, height))
                using (var g       = System.Drawing.Graphics.FromImage(canvas))
                using (var font    = new System.Drawing.Font("Consolas", 11f, System.Drawing.FontStyle.Bold))
                using (var labelBg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 30, 41, 59)))
                using (var labelFg = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                using (var fmt     = new System.Drawing.StringFormat { LineAlignment = System.Drawing.StringAlignment.Center })
                {
                    // The white fill shows in gaps and beside narrow images.
                    g.Clear(System.Drawing.Color.White);
                    int y = 0;
                    for (int i = 0; i < images.Count; i++)
                    {
                        var img = images[i];
                        string label = "./img/" + Path.GetFileName(imagePaths[i]);
                        g.FillRectangle(labelBg, new System.Drawing.Rectangle(0, y, width, labelHeight));
                        // The label is inset 8 px on each side and centred vertically in the 30 px
                        // band.
                        g.DrawString(label, font, labelFg, new System.Drawing.RectangleF(8f, y, width - 16, labelHeight), fmt);
                        y += labelHeight;
                        // Drawn at native pixel size, without scaling.
                        g.DrawImage(img, 0, y, img.Width, img.Height);
                        y += img.Height + gap;
                    }
                    using (var ms = new MemoryStream())
                    {
                        canvas.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        return ms.ToArray();
                    }
                }
            }
            finally
            {
                foreach (var im in images) im.Dispose();
            }
        }

        // ── 無料版のクレジット ───────────────────────────────────────
        private static string BuildCreditHtml(string lang)
        {
            // Credit lines are HTML-encoded, and the link target is CreditUrl.
            return "<div style=\"text-align:center;color:#6B7280;font-size:9pt;line-height:1.6;margin-top:30pt;padding-top:8pt;border-top:1px solid #E5E7EB;\">"
                 + "<div>" + System.Net.WebUtility.HtmlEncode(UiTextFor("credit.madeWith", lang)) + "</div>"
                 + "<div>" + System.Net.WebUtility.HtmlEncode(UiTextFor("credit.nonCommercial", lang)) + "</div>"
                 + "<div><a href=\"" + CreditUrl + "\" style=\"color:#6B7280;\">product-site.example</a></div></div>";
        }

        private static string BuildCreditText(string lang)
        {
            // Unlike the HTML credit, the text version also includes the line saying a Pro license
            // is needed.
            string nl = Environment.NewLine;
            return UiTextFor("credit.madeWith", lang) + nl
                 + UiTextFor("credit.nonCommercial", lang) + nl
                 + UiTextFor("credit.proNeeded", lang) + nl
                 + CreditUrl + nl;
        }

        /// <summary>
        /// Looks up a dialog string in the language the page last reported.
        /// </summary>
        private string UiText(string key) => UiTextFor(key, _uiLang);

        private static string UiTextFor(string key, string lang)
        {
            // An unknown key returns the key itself, so a missing entry shows as its key.
            if (!UI_TEXT.TryGetValue(key, out var texts)) return key;
            int idx = 0;
            // Any language other than en, zh, ko or es selects index 0, the Japanese text.
            switch (lang)
            {
                case "en": idx = 1; break;
                case "zh": idx = 2; break;
                case "ko": idx = 3; break;
                case "es": idx = 4; break;
            }
            return texts[idx];
        }

        private async void HandleCheckUpdateAsync()
        {
            try
            {
                // Uses the 8-second client. ok is true only when a non-empty version is returned;
                // comparing it with the running version is up to the page.
                var json = await _updateHttpClient.GetStringAsync("https://product-site.example/version.json");
                var obj = JObject.Parse(json);
                string? remote = obj["version"]?.ToString();
                SendToHtml("updateCheckResult", new { ok = !string.IsNullOrEmpty(remote), version = remote });
            }
            catch (Exception)
            {
                SendToHtml("updateCheckResult", new { ok = false });
            }
        }

        // ── 無料版の1日あたり回数 ────────────────────
        private void EnsureDailyCountReset()
        {
            // Works on the local calendar date as yyyy-MM-dd.
            string today = System.DateTime.Now.ToString("yyyy-MM-dd");
            if (_dailyCountDate != today)
            {
                // When the day changes in memory, persisted counts are reloaded if the store
                // already holds today's date, for example after a restart. Otherwise both counts
                // start at zero.
                if (_licenseStore != null && _licenseStore.Data.dailyCountDate == today)
                {
                    _dailyRecordCount = _licenseStore.Data.dailyRecordCount;
                    _dailyAiCount = _licenseStore.Data.dailyAiCount;
                }
                else
                {
                    _dailyRecordCount = 0;
                    _dailyAiCount = 0;
                }
                _dailyCountDate = today;
            }
        }

        private void PersistDailyCounts()
        {
            // Without a store nothing is persisted, and the counts live only in memory.
            if (_licenseStore == null) return;
            _licenseStore.Data.dailyRecordCount = _dailyRecordCount;
            _licenseStore.Data.dailyAiCount = _dailyAiCount;
            // The MCP count, stored in the same data, is zeroed when the date moves on, so its day
            // stays in step.
            if (_licenseStore.Data.dailyCountDate != _dailyCountDate) _licenseStore.Data.dailyMcpCount = 0;
            _licenseStore.Data.dailyCountDate = _dailyCountDate;
            _licenseStore.Save();
        }

        private bool CanRecordFree()
        {
            // Brings the counters up to date before comparing.
            EnsureDailyCountReset();
            return _dailyRecordCount < FREE_DAILY_RECORD_LIMIT;
        }

        private bool CanAiFree()
        {
            EnsureDailyCountReset();
            return _dailyAiCount < FREE_DAILY_AI_LIMIT;
        }

        private bool EvaluateProMode()
        {
            try
            {
                // A failed IntegrityCheck forces free mode before anything else is checked.
                if (!Docflow2.Core.IntegrityCheck.IsEnvironmentClean()) return false;
                if (_licenseStore == null) _licenseStore = new LicenseStore();
                DateTime now = DateTime.UtcNow;
                // キャンペーン期間中は有料機能を開放
                if (IsCampaignActive(now)) return true;
                var eval = LicenseService.Evaluate(_licenseStore.Data.code, now, Environment.UserDomainName);
                int? remaining = _licenseStore.TrialDaysRemaining(now, _licenseStore.Data.cfgTrialDays);
                // Pro simply means paid features are not locked, based on enforcement, activation
                // and trial days left.
                return !LicenseService.ShouldLockPaidFeatures(
                    _licenseStore.Data.cfgEnforcement, eval.activated, remaining);
            }
            catch
            {
                // Any exception counts as free mode.
                return false;
            }
        }

        // キャンペーン判定：サーバーから取得した終了日時とサーバー時刻で判定する
        private bool IsCampaignActive(DateTime nowUtc)
        {
            // Needs a store, a campaign end, and a config that was fetched from the server at
            // least once.
            if (_licenseStore == null) return false;
            string? endStr = _licenseStore.Data.cfgCampaignEnd;
            if (string.IsNullOrEmpty(endStr)) return false;
            if (!_licenseStore.Data.cfgFetched) return false;
            DateTime end;
            // RoundtripKind keeps the offset or UTC marker of ISO strings, so the ToUniversalTime
            // calls below convert correctly.
            if (!DateTime.TryParse(endStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out end)) return false;
            DateTime serverNow;
            if (!DateTime.TryParse(_licenseStore.Data.cfgCampaignServerTime ?? "", null, System.Globalization.DateTimeStyles.RoundtripKind, out serverNow)) return false;
            // 時刻はUTCへ正規化
            serverNow = serverNow.ToUniversalTime();
            end = end.ToUniversalTime();
            // サーバー時刻が手元の時計より1時間以上先なら時計の不整合とみなす
            if (serverNow > nowUtc.AddHours(1)) return false;
            // 取得時点から90日超の終了日は無効
            if (end > serverNow.AddDays(90)) return false;
            return nowUtc < end;
        }

        private object BuildLicenseSummary()
        {
            // Each call records a startup time with TouchStartup and re-evaluates the license,
            // refreshing _licenseEval.
            if (_licenseStore == null) _licenseStore = new LicenseStore();
            DateTime now = DateTime.UtcNow;
            _licenseStore.TouchStartup(now);
            string? domain = Environment.UserDomainName;
            _licenseEval = LicenseService.Evaluate(_licenseStore.Data.code, now, domain);
            int trialDays = _licenseStore.Data.cfgTrialDays;
            int remaining = _licenseStore.TrialDaysRemaining(now, trialDays);
            bool enforcement = _licenseStore.Data.cfgEnforcement;
            bool exceeded = LicenseService.ShouldLockPaidFeatures(
                enforcement, _licenseEval.activated, remaining);
            // freeMode follows exceeded alone; the campaign is reported separately in
            // campaignActive. dailyMcpCount counts only when its stored date is today, against a
            // fixed limit of 3.
            return new
            {
                enforcement,
                activated = _licenseEval.activated,
                plan = _licenseEval.plan,
                expiry = _licenseEval.expiry,
                expired = _licenseEval.expired,
                daysRemaining = _licenseEval.daysRemaining,
                licenseId = _licenseEval.licenseId,
                domainBound = _licenseEval.domainBound,
                domainMismatch = _licenseEval.domainMismatch,
                clockRollback = _licenseStore.ClockRollbackSuspected,
                trialDays = trialDays,
                trialDaysRemaining = remaining,
                trialState = _licenseStore.TrialState(now, trialDays),
                termsAcceptedVersion = _licenseStore.Data.termsAcceptedVersion,
                exceeded = exceeded,
                invalidReason = _licenseEval.reason,
                prices = new { sub = _licenseStore.Data.cfgPriceSub, lifetime = _licenseStore.Data.cfgPriceLifetime, enterprise = _licenseStore.Data.cfgPriceEnterprise },
                notice = _licenseStore.Data.cfgNotice,
                storeUrl = _licenseStore.Data.cfgStoreUrl,
                paymentLink = _licenseStore.Data.cfgPaymentLink,
                // 無料版の1日あたり利用状況
                dailyRecordCount = _dailyRecordCount,
                dailyRecordLimit = FREE_DAILY_RECORD_LIMIT,
                dailyAiCount = _dailyAiCount,
                dailyMcpCount    = _licenseStore.Data.dailyCountDate == DateTime.Now.ToString("yyyy-MM-dd") ? _licenseStore.Data.dailyMcpCount : 0,
                dailyMcpLimit    = 3,
                dailyAiLimit = FREE_DAILY_AI_LIMIT,
                freeMode = exceeded ? "free" : "pro",
                campaignActive = IsCampaignActive(now),
                campaignEnd = _licenseStore.Data.cfgCampaignEnd,
                campaignLabel = _licenseStore.Data.cfgCampaignLabel,
                clockUnsynced = string.IsNullOrEmpty(_licenseStore.Data.cfgCampaignServerTime)
            };
        }

        // UIから指定されたURLを既定ブラウザで開く
        private void HandleOpenUrl(JObject? data)
        {
            // Only http and https open in the default browser; everything else, and any launch
            // error, is ignored.
            string? url = data?["url"]?.ToString();
            if (string.IsNullOrEmpty(url)) return;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { }
        }

        private async void HandleActivateLicense(JObject? data)
        {
            // The code is trimmed, and an empty code is rejected before any check.
            string? code = data?["code"]?.ToString()?.Trim();
            if (string.IsNullOrEmpty(code))
            { SendToHtml("licenseResult", new { ok = false, error = "empty" }); return; }

            if (_licenseStore == null) _licenseStore = new LicenseStore();

            // 第一関門：署名検査
            if (!LicenseService.TryVerify(code, out _, out string verifyReason))
            {
                SendToHtml("licenseResult", new { ok = false, error = verifyReason });
                return;
            }
            // Local evaluation rejects expired or domain-mismatched codes before any network call.
            var eval = LicenseService.Evaluate(code, DateTime.UtcNow, Environment.UserDomainName);
            if (eval.expired)
            {
                SendToHtml("licenseResult", new { ok = false, error = "expired" });
                return;
            }
            if (eval.domainMismatch)
            {
                SendToHtml("licenseResult", new { ok = false, error = "domain_mismatch" });
                return;
            }

            // オンライン有効数検証
            if (!string.IsNullOrEmpty(LicenseWorkerUrl))
            {
                // With no machine ID the online check is skipped, and the locally verified code is
                // stored.
                var mid = MachineId.Current();
                if (!string.IsNullOrEmpty(mid))
                {
                    try
                    {
                        var body = new Newtonsoft.Json.Linq.JObject { ["code"] = code, ["mid"] = mid };
                        var content = new System.Net.Http.StringContent(
                            body.ToString(Newtonsoft.Json.Formatting.None),
                            System.Text.Encoding.UTF8, "application/json");
                        // Sends the code and machine ID as JSON to /activate.
                        var resp = await _licenseHttpClient.PostAsync(LicenseWorkerUrl + "/activate", content);
                        var json = await resp.Content.ReadAsStringAsync();
                        var r = Newtonsoft.Json.Linq.JObject.Parse(json);
                        // A non-success status or a missing ok: true fails with the server's error
                        // text, or activate_failed. A body that is not JSON throws and becomes
                        // activate_error.
                        if (!resp.IsSuccessStatusCode || !(r["ok"]?.ToObject<bool>() ?? false))
                        {
                            // サーバーが返した理由をそのままUIへ
                            string reason = r["error"]?.ToString() ?? "activate_failed";
                            SendToHtml("licenseResult", new { ok = false, error = reason });
                            return;
                        }
                        // サーバーが署名済みコードを返し、検証に通ればそれを使う
                        var serverCode = r["code"]?.ToString();
                        LicensePayload? newPayload; string verifyReasonT;
                        // The server's code replaces the entered one only when it passes signature
                        // verification.
                        if (!string.IsNullOrEmpty(serverCode) && LicenseService.TryVerify(serverCode, out newPayload, out verifyReasonT))
                            code = serverCode;
                    }
                    catch (System.Net.Http.HttpRequestException) { SendToHtml("licenseResult", new { ok = false, error = "network_error" }); return; }
                    catch (System.Threading.Tasks.TaskCanceledException) { SendToHtml("licenseResult", new { ok = false, error = "network_error" }); return; }
                    catch (Exception) { SendToHtml("licenseResult", new { ok = false, error = "activate_error" }); return; }
                }
            }

            // Persists the code and replies with a fresh summary.
            _licenseStore.Data.code = code;
            _licenseStore.Save();
            SendToHtml("licenseResult", new { ok = true, summary = BuildLicenseSummary() });
        }

        // ── 30日試用の開始 ──────────────────────────────────────────
        private void HandleStartTrial()
        {
            if (_licenseStore == null) _licenseStore = new LicenseStore();
            DateTime now = DateTime.UtcNow;
            int days = _licenseStore.Data.cfgTrialDays;
            // The state is captured before StartTrial so a refusal can be explained.
            string prevState = _licenseStore.TrialState(now, days);
            bool started = _licenseStore.StartTrial(now, days);
            // "none" means trials are off, "available" but refused means blocked, and any other
            // state means a trial already ran.
            string reason = started ? "started" :
                prevState == "none" ? "unavailable" :       // 設定で試用が無効化されている
                prevState == "available" ? "blocked" :      // 起動直後は開始できない（クロック巻き戻し対策）
                "already";
            object summary = BuildLicenseSummary();         // 最新日で評価
            SendToHtml("trialResult", new { ok = started, reason, summary });
        }

        // 外部プロセスが書き出すファイル（lens_last.json / navimode.json / open_request.json）を監視してUIへ通知する
        private void StartLensWatcher()
        {
            try
            {
                // All three watched files live in AppData\Navicraft, which is created if needed.
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Navicraft");
                System.IO.Directory.CreateDirectory(dir);
                // Watches creation, size and write-time changes of one file name.
                _lensWatcher = new System.IO.FileSystemWatcher(dir, "lens_last.json")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                FileSystemEventHandler h = (s, e) =>
                {
                    // One write often raises several events, so events within 800 ms of the last
                    // handled one are dropped. This check runs on the watcher's thread.
                    if ((DateTime.Now - _lensLastNotify).TotalMilliseconds < 800) return;
                    _lensLastNotify = DateTime.Now;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Sleeps 120 ms on the UI thread so the writer can finish before the
                            // file is read. Read or parse errors are ignored.
                            System.Threading.Thread.Sleep(120);
                            var j = JObject.Parse(System.IO.File.ReadAllText(e.FullPath));
                            // Missing fields become null, and elements defaults to 0.
                            SendToHtml("lensCaptured", new { window = (string?)j["window"], process = (string?)j["process"], elements = (int?)j["elements"] ?? 0 });
                        }
                        catch { }
                    }));
                };
                _lensWatcher.Changed += h;
                _lensWatcher.Created += h;

                // navimode.json の変化をUIへ即時通知
                _modeWatcher = new System.IO.FileSystemWatcher(dir, "navimode.json")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                // Mode changes are not debounced and also react to deletion, so removing the file
                // reaches the page as a state change.
                FileSystemEventHandler hm = (s, e) =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Threading.Thread.Sleep(150); // 書き込み完了待ち
                        SendNaviModeState();
                    }));
                };
                _modeWatcher.Changed += hm;
                _modeWatcher.Created += hm;
                _modeWatcher.Deleted += hm;
                // open_request.json で外部から開くよう求められたマニュアルを読み込む
                _openWatcher = new System.IO.FileSystemWatcher(dir, "open_request.json")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                FileSystemEventHandler ho = (s, e) =>
                {
                    // Same 800 ms debounce as the lens watcher.
                    if ((DateTime.Now - _openLastNotify).TotalMilliseconds < 800) return;
                    _openLastNotify = DateTime.Now;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            System.Threading.Thread.Sleep(150);
                            string? op = (string?)JObject.Parse(System.IO.File.ReadAllText(e.FullPath))["path"];
                            // Only a path that exists is forwarded to the page.
                            if (!string.IsNullOrEmpty(op) && System.IO.File.Exists(op))
                            {
                                SendToHtml("openExternalRequest", new { path = op });
                                // Restores and activates the window so the user sees the opened
                                // manual.
                                try { WindowState = WindowState.Normal; Activate(); } catch { }
                            }
                            // The request file is deleted whether or not its path was usable, so
                            // each request is handled once.
                            try { System.IO.File.Delete(e.FullPath); } catch { }
                        }
                        catch { }
                    }));
                };
                _openWatcher.Changed += ho;
                _openWatcher.Created += ho;

                // 30秒ごとにモード状態（残り時間）を再送信
                _modeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                _modeTimer.Tick += (s, e) => SendNaviModeState();
                _modeTimer.Start();
                // 起動時の初期状態をUIへ送信
                Dispatcher.BeginInvoke(new Action(SendNaviModeState));
            }
            catch { }
        }

        // ナビ実行モードの状態（有効・残り分数）をUIへ送る
        private void SendNaviModeState()
        {
            try
            {
                // App.NaviModeActive reports whether the mode is on and until when.
                bool active = App.NaviModeActive(out DateTime until);
                // Minutes are rounded up and floored at 0, so 90 seconds left shows as 2.
                int remaining = active ? Math.Max(0, (int)Math.Ceiling((until - DateTime.Now).TotalMinutes)) : 0;
                SendToHtml("naviModeState", new { active, remaining });
            }
            catch { }
        }

        // ── 記録用AIレンズの状態変更（個人設定・共有設定には触らない）────────
        private void HandleSetAiLens(JObject? data)
        {
            if (_licenseStore == null) _licenseStore = new LicenseStore();
            // A missing "enabled" field means false.
            bool v = data != null && data["enabled"] != null && data["enabled"]!.ToObject<bool>();
            // Both fields are written together; aiLensEnabled holds the same value as
            // recordStructure.
            _licenseStore.Data.recordStructure = v;      // 機能の開始・終了判定に使う設定値
            _licenseStore.Data.aiLensEnabled = v;        // 旧名（互換用）
            _licenseStore.Save();
            try { Docflow2.Recorder.RecorderDiagLog.Log(new { t = "ai_lens_toggle", at = DateTime.Now.ToString("o"), v }); } catch { }
            SendToHtml("aiLensState", new { v });
        }

        // ── 利用規約（I-04）の同意記録 ──────────
        private void HandleAcceptTerms(JObject? data)
        {
            if (_licenseStore == null) _licenseStore = new LicenseStore();
            // A missing version is stored as "unknown", together with the UTC acceptance time.
            string? vTerms = data != null ? (string?)data["version"] : null;
            if (string.IsNullOrEmpty(vTerms)) vTerms = "unknown";
            _licenseStore.Data.termsAcceptedVersion = vTerms;
            _licenseStore.Data.termsAcceptedAt = DateTime.UtcNow.ToString("o");
            _licenseStore.Save();
        }

        private async void HandleDeactivateLicense()
        {
            if (_licenseStore == null) _licenseStore = new LicenseStore();
            string? code = _licenseStore.Data.code;
            // サーバー側の有効化を解除（失敗してもローカルは解除する）
            if (!string.IsNullOrEmpty(LicenseWorkerUrl) && !string.IsNullOrEmpty(code))
            {
                // Tells the server about the deactivation; the response and any exception are
                // ignored.
                string mid = MachineId.Current();
                try
                {
                    var body = new Newtonsoft.Json.Linq.JObject { ["code"] = code, ["mid"] = mid };
                    var content = new System.Net.Http.StringContent(
                        body.ToString(Newtonsoft.Json.Formatting.None),
                        System.Text.Encoding.UTF8, "application/json");
                    await _licenseHttpClient.PostAsync(LicenseWorkerUrl + "/deactivate", content);
                }
                catch { }
            }
            // The local code is cleared even when the server was unreachable.
            _licenseStore.Data.code = null;
            _licenseStore.Save();
            SendToHtml("licenseResult", new { ok = true, summary = BuildLicenseSummary() });
        }

        // ── AI校正（Groq API）────────
        private async void HandleAiPolishAsync(JObject? data)
        {
            // Empty text is rejected before any key or network check.
            string? content = data?["text"]?.ToString();
            if (string.IsNullOrWhiteSpace(content))
            {
                SendToHtml("aiPolishResult", new { ok = false, error = "empty_text" });
                return;
            }
            try
            {
                // Without a stored key the call is refused with groq_not_configured.
                string? groqKey = LoadGroqKey();
                if (string.IsNullOrEmpty(groqKey))
                {
                    SendToHtml("aiPolishResult", new { ok = false, error = "groq_not_configured" });
                    return;
                }
                // Up to 1024 output tokens. The system prompt asks for polished text only.
                var json = await CallGroqChatAsync(groqKey,
                    "You are a technical writing assistant. Polish the following manual step text to be clearer, more concise, and professional. Keep the same meaning and language. Output only the polished text, no explanations.",
                    content, 1024);
                if (json == null) { SendToHtml("aiPolishResult", new { ok = false, error = "invalid_response" }); return; }
                // The text is the first choice's message content; an error body has none, which
                // gives empty_response.
                string? text = json["choices"]?[0]?["message"]?["content"]?.ToString();
                if (!string.IsNullOrEmpty(text))
                {
                    SendToHtml("aiPolishResult", new { ok = true, text = text });
                }
                else
                {
                    SendToHtml("aiPolishResult", new { ok = false, error = "empty_response" });
                }
            }
            catch (Exception ex)
            {
                SendToHtml("aiPolishResult", new { ok = false, error = "network_error", message = ex.Message });
            }
        }

        // ── 次の手順タイトルを予測（Groq API）──
        private async void HandleAiPredictAsync(JObject? data)
        {
            var steps = data?["steps"] as JArray;
            if (steps == null || steps.Count == 0)
            {
                SendToHtml("aiPredictResult", new { ok = false, error = "no_steps" });
                return;
            }

            try
            {
                string? groqKey = LoadGroqKey();
                if (string.IsNullOrEmpty(groqKey))
                {
                    SendToHtml("aiPredictResult", new { ok = false, error = "groq_not_configured" });
                    return;
                }

                // 直近5件の手順のみを文脈として渡す
                var allLines = steps.Select(s => s.ToString()).ToList();
                // Only the last five steps are sent. With 8 steps, steps 4 to 8 are sent,
                // renumbered 1 to 5.
                var contextLines = allLines.Count > 5
                    ? allLines.Skip(allLines.Count - 5).ToList()
                    : allLines;
                var stepTitles = string.Join("\n", contextLines.Select((s, i) => $"{i + 1}. {s}"));

                var json = await CallGroqChatAsync(groqKey,
                    "You are a manual writing assistant. Given the previous steps of a procedure manual, predict the most likely next step title. Output ONLY the step title (one short line, same language as input, no numbering, no explanation).",
                    "Previous steps:\n" + stepTitles + "\n\nNext step title:", 100);
                if (json == null) { SendToHtml("aiPredictResult", new { ok = false, error = "invalid_response" }); return; }
                string? text = json["choices"]?[0]?["message"]?["content"]?.ToString()?.Trim();
                // 先頭の番号を除去
                if (!string.IsNullOrEmpty(text))
                {
                    // Strips a leading "3. " style number the model may add despite the prompt.
                    if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+\.\s*"))
                        text = System.Text.RegularExpressions.Regex.Replace(text, @"^\d+\.\s*", "");
                    SendToHtml("aiPredictResult", new { ok = true, title = text });
                }
                else
                {
                    SendToHtml("aiPredictResult", new { ok = false, error = "empty_response" });
                }
            }
            catch
            {
                SendToHtml("aiPredictResult", new { ok = false, error = "network_error" });
            }
        }

        private async void HandleAiPolishFlowAsync(JObject? data)
        {
            string? content = data?["flow"]?.ToString();
            string desc = data?["desc"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(content))
            {
                SendToHtml("aiPolishFlowResult", new { ok = false, error = "empty_text" });
                return;
            }
            try
            {
                string? groqKey = LoadGroqKey();
                if (!string.IsNullOrEmpty(groqKey))
                {
                    // The step description and current flowchart go into the system prompt. The
                    // user message is a fixed instruction, and output is capped at 512 tokens.
                    var systemPrompt = "You are a technical writing assistant creating flowcharts for operation manuals. Given the step description below, suggest an improved flowchart as a simple list (one node per line, plain text, no markdown, no arrows). Keep the same language. Output only the list.\n\nStep description:\n" + desc + "\n\nCurrent flowchart:\n" + content;
                    var json = await CallGroqChatAsync(groqKey, systemPrompt, "Suggest improved flowchart:", 512);
                    if (json == null) { SendToHtml("aiPolishFlowResult", new { ok = false, error = "invalid_response" }); return; }
                    string? text = json["choices"]?[0]?["message"]?["content"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(text))
                    {
                        SendToHtml("aiPolishFlowResult", new { ok = true, text = text });
                    }
                    else
                    {
                        SendToHtml("aiPolishFlowResult", new { ok = false, error = "empty_response" });
                    }
                }
                else
                {
                    SendToHtml("aiPolishFlowResult", new { ok = false, error = "groq_not_configured" });
                }
            }
            catch
            {
                SendToHtml("aiPolishFlowResult", new { ok = false, error = "network_error" });
            }
        }

        // 不具合報告：送信に失敗したらローカルに保存し、次回起動時に再送する（最大5件）
        private async void HandleBugReportAsync(JObject? data)
        {
            string? text = data?["text"]?.ToString();
            if (string.IsNullOrWhiteSpace(text)) { SendToHtml("bugReportResult", new { ok = false, error = "empty" }); return; }
            // A failed send is queued locally. The reply carries the failure code and whether it
            // was queued.
            var (ok, err) = await PostBugReportAsync(text);
            if (!ok) SavePendingBugReport(text);
            SendToHtml("bugReportResult", new { ok, failed = err, queued = !ok });
        }

        private async System.Threading.Tasks.Task<System.Tuple<bool, string>> PostBugReportAsync(string text)
        {
            try
            {
                // Adds the entry assembly version, the OS version and a UTC timestamp to the text.
                var body = new Newtonsoft.Json.Linq.JObject
                {
                    ["text"] = text,
                    ["version"] = System.Reflection.Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString() ?? "unknown",
                    ["os"] = System.Environment.OSVersion.ToString(),
                    ["at"] = DateTime.UtcNow.ToString("o")
                };
                var content = new System.Net.Http.StringContent(body.ToString(Newtonsoft.Json.Formatting.None), System.Text.Encoding.UTF8, "application/json");
                var resp = await _licenseHttpClient.PostAsync(LicenseWorkerUrl + "/bug-report", content);
                // Maps the status to short codes. Example: 429 gives rate_limited, 400 gives
                // too_long, and 503 gives "server_503".
                if (resp.IsSuccessStatusCode) return System.Tuple.Create(true, "");
                int code = (int)resp.StatusCode;
                if (code == 429) return System.Tuple.Create(false, "rate_limited");
                if (code == 400) return System.Tuple.Create(false, "too_long");
                return System.Tuple.Create(false, "server_" + code);
            }
            catch (System.Threading.Tasks.TaskCanceledException) { return System.Tuple.Create(false, "timeout"); }
            catch (System.Net.Http.HttpRequestException) { return System.Tuple.Create(false, "network"); }
            catch (Exception ex) { return System.Tuple.Create(false, "error_" + ex.GetType().Name); }
        }

        /// <summary>
        /// Queued reports are kept in AppData\Navicraft\pending_bug_report.json.
        /// </summary>
        private static string PendingBugReportPath() => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Navicraft", "pending_bug_report.json");

        private void SavePendingBugReport(string text)
        {
            try
            {
                string path = PendingBugReportPath();
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                var list = LoadPendingBugReports();
                // Only the five newest reports are kept; the oldest ones are dropped first.
                list.Add(text);
                while (list.Count > 5) list.RemoveAt(0);
                // Written as a JSON string array in UTF-8 without a BOM. Write errors are ignored.
                System.IO.File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(list), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        private System.Collections.Generic.List<string> LoadPendingBugReports()
        {
            try
            {
                string path = PendingBugReportPath();
                if (!System.IO.File.Exists(path)) return new System.Collections.Generic.List<string>();
                // A missing or corrupt file gives an empty list, so the next save starts fresh.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<string>>(System.IO.File.ReadAllText(path)) ?? new System.Collections.Generic.List<string>();
            }
            catch { return new System.Collections.Generic.List<string>(); }
        }

        private async void RetryPendingBugReportsAsync()
        {
            try
            {
                var list = LoadPendingBugReports();
                if (list.Count == 0) return;
                var rest = new System.Collections.Generic.List<string>();
                // Reports are retried one at a time, in order.
                foreach (var t in list)
                {
                    var (okNow, _) = await PostBugReportAsync(t);
                    if (!okNow) rest.Add(t);
                }
                string path = PendingBugReportPath();
                // The file is deleted when every report went through; otherwise it is rewritten
                // with only the failures.
                if (rest.Count == 0) { try { System.IO.File.Delete(path); } catch { } }
                else System.IO.File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(rest), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        // マニュアル全体から本文検索
        private async void HandleSearchContentAsync(JObject? data)
        {
            // The query is trimmed. An empty query or no workspace returns no matches.
            string query = (data?["query"]?.ToString() ?? "").Trim();
            if (string.IsNullOrEmpty(query) || _config == null || string.IsNullOrWhiteSpace(_config.BaseDirectory))
            {
                SendToHtml("searchContentResult", new { matches = Array.Empty<object>() });
                return;
            }
            var matches = new List<object>();
            // The list is filled on a pool thread and read only after the await.
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Searches all subfolders, including dot folders and depths that ScanFolder
                    // leaves out. An unreadable folder ends the whole search.
                    string[] mdFiles = Directory.GetFiles(_config.BaseDirectory, "*.md", SearchOption.AllDirectories);
                    foreach (string f in mdFiles)
                    {
                        try
                        {
                            // Read with the default encoding detection. Unreadable files are
                            // skipped.
                            string content = File.ReadAllText(f);
                            if (content.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // The path is relative to the workspace, with forward slashes.
                                string rel = f.Substring(_config.BaseDirectory.Length).TrimStart('\\', '/').Replace('\\', '/');
                                int idx = content.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                                // Only the first match per file is used. The snippet starts up to
                                // 30 characters before it and is at most 80 long; for a match at
                                // index 10 it covers characters 0 to 79.
                                int start = Math.Max(0, idx - 30);
                                int len = Math.Min(content.Length - start, 80);
                                // Line breaks become spaces so the snippet fits on one line.
                                string snippet = content.Substring(start, len).Replace('\n', ' ').Replace('\r', ' ');
                                matches.Add(new { path = rel, snippet = snippet });
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            });
            SendToHtml("searchContentResult", new { matches });
        }

        // ビューアー出力用のマニュアル一覧（manual_refined.md があればそちらを優先）
        private async void HandleListManualsForViewer()
        {
            var items = new List<object>();
            if (_config != null && !string.IsNullOrWhiteSpace(_config.BaseDirectory) && Directory.Exists(_config.BaseDirectory))
            {
                List<TreeNode> nodes;
                // The scan runs off the UI thread; a failure gives an empty list.
                try { nodes = await System.Threading.Tasks.Task.Run(() => ScanFolder(_config.BaseDirectory, 0)); }
                catch (Exception) { nodes = new List<TreeNode>(); }
                CollectManualNodes(nodes, items);
            }
            // Lists are sent even when empty, for example with no workspace.
            SendToHtml("manualsForViewer", new { items });
        }

        private void CollectManualNodes(List<TreeNode> nodes, List<object> items)
        {
            if (nodes == null) return;
            foreach (var n in nodes)
            {
                if (n.type == "file")
                {
                    string mdPath = n.path;
                    try
                    {
                        // A manual_refined.md beside the manual replaces it as the export source;
                        // the listed name stays the same.
                        string refined = Path.Combine(Path.GetDirectoryName(mdPath)!, "manual_refined.md");
                        if (File.Exists(refined)) mdPath = refined;
                    }
                    catch { }
                    items.Add(new { name = n.name, path = mdPath });
                }
                else if (n.children != null)
                {
                    CollectManualNodes(n.children, items);
                }
            }
        }

        // マニュアルビューアー：選択した複数のマニュアルを1つのビューアーへまとめて書き出し
        private void HandleExportViewer(JObject? data)
        {
            // The page must send data; otherwise no_data is returned.
            if (data == null) { SendToHtml("viewerExported", new { ok = false, error = "no_data" }); return; }
            string? title = data["title"]?.ToString();
            var items = new List<Docflow2.Core.ViewerExporter.ManualRef>();
            var manuals = data["manuals"] as JArray;
            if (manuals != null)
            {
                foreach (var m in manuals)
                {
                    // Entries are added even when the name or path is missing.
                    items.Add(new Docflow2.Core.ViewerExporter.ManualRef
                    {
                        Name = m["name"]?.ToString(),
                        MdPath = m["path"]?.ToString()
                    });
                }
            }
            // An empty selection is refused before any file work.
            if (items.Count == 0) { SendToHtml("viewerExported", new { ok = false, error = "empty" }); return; }
            try
            {
                // ビューアー出力先（保存先フォルダが無ければTEMP）
                string viewerOutBase = (_config != null && !string.IsNullOrWhiteSpace(_config.BaseDirectory)
                                        && Directory.Exists(_config.BaseDirectory))
                    ? _config.BaseDirectory
                    : Path.GetTempPath();
                // Output goes to viewer_exports in the workspace, or in the temp folder when there
                // is no workspace.
                string outDir = Path.Combine(viewerOutBase, "viewer_exports");
                bool isPro = EvaluateProMode();
                bool includeChecklist = data["checklist"]?.Value<bool>() ?? false;
                // ブランドカラーはPro版のみ
                string? bp = isPro ? data["brandPrimary"]?.ToString() : null;
                // Brand colours pass through only in Pro and are null in the free edition.
                string? ba = isPro ? data["brandAccent"]?.ToString() : null;
                string? bb = isPro ? data["brandBg"]?.ToString() : null;
                // 無料版のクレジット文言
                string[] credit = new string[] { UiText("credit.madeWith"), UiText("credit.nonCommercial"), UiText("credit.proNeeded") };
                // Returns the path of the written HTML, which Explorer then selects.
                string html = Docflow2.Core.ViewerExporter.ExportSelfContainedHtml(items, outDir, title, isPro, includeChecklist, bp, ba, bb, credit);
                // 出力ファイルをエクスプローラーで選択表示
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + html + "\""); } catch { }
                SendToHtml("viewerExported", new { ok = true, path = html });
            }
            catch (Exception ex)
            {
                SendToHtml("viewerExported", new { ok = false, error = ex.Message });
            }
        }

        // サーバーからライセンス設定を再取得（UI起動時）
        private async void HandleCheckLicenseConfigAsync()
        {
            if (_licenseStore == null) _licenseStore = new LicenseStore();
            try
            {
                // Fetches the license config with the 8-second client and overwrites the cached
                // fields.
                var json = await _updateHttpClient.GetStringAsync("https://product-site.example/license_config.json");
                var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
                // A missing enforcement flag means true. A missing trialDays keeps the previous
                // value.
                _licenseStore.Data.cfgEnforcement = obj["enforcement"]?.ToObject<bool>() ?? true;
                _licenseStore.Data.cfgTrialDays = obj["trialDays"]?.ToObject<int>() ?? _licenseStore.Data.cfgTrialDays;
                var price = obj["price"] as Newtonsoft.Json.Linq.JObject;
                if (price != null)
                {
                    // Prices are replaced only when a price object is present.
                    _licenseStore.Data.cfgPriceSub = price["sub"]?.ToString();
                    _licenseStore.Data.cfgPriceLifetime = price["lifetime"]?.ToString();
                    _licenseStore.Data.cfgPriceEnterprise = price["enterprise"]?.ToString();
                }
                // These fields are set to null when absent, including the Groq model override.
                _licenseStore.Data.cfgNotice = obj["notice"]?.ToString();
                _licenseStore.Data.cfgStoreUrl = obj["storeUrl"]?.ToString();
                _licenseStore.Data.cfgPaymentLink = obj["paymentLink"]?.ToString();
                _licenseStore.Data.cfgGroqModel = obj["groqModel"]?.ToString();
                // キャンペーン情報（無ければ解除）
                var campaign = obj["campaign"] as Newtonsoft.Json.Linq.JObject;
                if (campaign != null)
                {
                    // The campaign end, label and server time all come from the campaign object.
                    _licenseStore.Data.cfgCampaignEnd = campaign["end"]?.ToString();
                    _licenseStore.Data.cfgCampaignLabel = campaign["label"]?.ToString();
                    _licenseStore.Data.cfgCampaignServerTime = campaign["serverTime"]?.ToString();
                }
                else { _licenseStore.Data.cfgCampaignEnd = null; _licenseStore.Data.cfgCampaignLabel = null; }
                // Setting cfgFetched lets IsCampaignActive consider the campaign. Without a
                // campaign object the end is null, so IsCampaignActive returns false anyway.
                _licenseStore.Data.cfgFetched = true;
                _licenseStore.Save();
                // The page gets a summary recomputed from the new settings. Any fetch or parse
                // error leaves the stored settings as they were.
                SendToHtml("licenseConfigResult", new { ok = true, summary = BuildLicenseSummary() });
            }
            catch (Exception) { SendToHtml("licenseConfigResult", new { ok = false }); }
        }

        /// <summary>
        /// Wraps a native window handle as the IWin32Window owner type that WinForms dialogs
        /// accept.
        /// </summary>
        public class WindowWrapper : WinForms.IWin32Window
        {
            public IntPtr Handle { get; }

            public WindowWrapper(IntPtr handle)
            {
                Handle = handle;
            }
        }

        /// <summary>
        /// Property names are lowercase so they serialize exactly as the page reads them: type,
        /// name, path and children.
        /// </summary>
        private class TreeNode
        {
            public string type { get; set; } = "";
            public string name { get; set; } = "";
            public string path { get; set; } = "";
            /// <summary>
            /// null for files; folders always get a non-empty list from ScanFolder.
            /// </summary>
            public List<TreeNode>? children { get; set; }
        }
    }
}
