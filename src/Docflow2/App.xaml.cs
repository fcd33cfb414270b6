/*
 * Runs the WPF application's startup in one of two ways. With a recognised leading flag it runs a
 * headless command that writes a JSON result file and exits with a numeric code. Otherwise it
 * parses startup flags and shows the main window under a single-instance mutex. The license-aware
 * commands build a LicenseStore, try to refresh its cached remote config, touch its startup record
 * and ask LicenseService whether paid features are locked. A time-limited mode is kept as a JSON
 * file with an expiry, and every command method reports its outcome through _cliExitCode, which
 * startup passes to Shutdown.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Docflow2.Core;

namespace Docflow2
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Created already owned by the first instance and kept in a static field so it stays
        /// referenced until the main window's Closed handler releases it.
        /// </summary>
        private static Mutex _mutex;
        /// <summary>
        /// Remote config read by TryRefreshLicenseConfig; in this file only the quota and
        /// viewer-export commands fetch it.
        /// </summary>
        private const string LicenseConfigUrl = "https://license.example/license_config.json";
        /// <summary>
        /// Grant cap per local day when paid features are locked; RunMcpQuotaCli refuses once
        /// dailyMcpCount reaches it, so with 3 the fourth request of a day is denied.
        /// </summary>
        public const int FreeDailyMcpLimit = 3;
        /// <summary>
        /// Window length written by NaviModeTouch: each touch sets expiresAt to now plus this many
        /// minutes, replacing rather than adding to the previous expiry.
        /// </summary>
        public const int NaviModeMinutes = 30;

        /// <summary>
        /// Used with ShowWindow only on the second-instance path, to bring an already running
        /// instance forward.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// These are assigned only by argument parsing in Application_Startup; the private setters
        /// keep other code read-only.
        /// </summary>
        public static bool SelfTestRecord { get; private set; }
        public static string OpenOnStart { get; private set; }
        public static string SelfTestPdfOut { get; private set; }
        public static string SelfTestZipOut { get; private set; }
        /// <summary>
        /// Stays 0 unless a --cdp-port= value parses to an integer from 1 to 65535.
        /// </summary>
        public static int CdpPort { get; private set; }

        // v3.14.1: 静的ライセンス設定 (license_config.json) の取得を試みる。
        // 成功時はキャッシュを更新し、失敗(オフライン等)はキャッシュ値で継続する。
        // v3.14.2: 追加項目 campaign (end/serverTime) をキャンペーンキャッシュへ反映。
        private static void TryRefreshLicenseConfig(LicenseStore store)
        {
            // The fetch is synchronous and blocks the caller for up to the 3-second timeout. Any
            // exception, whether network or JSON, skips Save, so the stored cache keeps its
            // previous values.
            try
            {
                using (var http = new System.Net.Http.HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(3);
                    // GetAwaiter().GetResult() blocks and rethrows the original exception rather
                    // than wrapping it in an AggregateException.
                    var json = http.GetStringAsync(LicenseConfigUrl).GetAwaiter().GetResult();
                    var j = JObject.Parse(json);
                    // An absent enforcement key turns enforcement on, while an absent trialDays
                    // key keeps the cached value.
                    store.Data.cfgEnforcement = j["enforcement"]?.ToObject<bool>() ?? true;
                    store.Data.cfgTrialDays = j["trialDays"]?.ToObject<int>() ?? store.Data.cfgTrialDays;
                    // A campaign that is absent or not an object clears the end date; in that case
                    // serverTime keeps its cached value.
                    var cj = j["campaign"] as JObject;
                    if (cj != null)
                    {
                        store.Data.cfgCampaignEnd = cj["end"]?.ToString();
                        store.Data.cfgCampaignServerTime = cj["serverTime"]?.ToString();
                    }
                    else
                    {
                        store.Data.cfgCampaignEnd = null;
                    }
                    // Save runs only after every field is assigned, and cfgFetched marks that a
                    // fetch has succeeded.
                    store.Data.cfgFetched = true; store.Save();
                }
            }
            catch { /* オフライン等はキャッシュで継続 */ }
        }

        /// <summary>
        /// The mode file shares this roaming folder with lens_last.json and open_request.json;
        /// NaviModeTouch does not create the folder, but RunNaviModeCli does.
        /// </summary>
        private static string NaviModePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Navicraft", "navimode.json");
        }

        // ---- ナビクラモード: navimode.json の期限（開始・撮影成功から30分）で有効かどうかを判定する。
        public static bool NaviModeActive(out DateTime expiresAt)
        {
            // The method returns false with expiresAt left at MinValue when the file is missing or
            // lacks expiresAt, and also on any read, JSON or date parse failure.
            expiresAt = DateTime.MinValue;
            try
            {
                var p = NaviModePath();
                if (File.Exists(p))
                {
                    var jo = JObject.Parse(File.ReadAllText(p));
                    // Newtonsoft はISO8601文字列を DateTime に自動変換するため、
                    // JToken を取り、Date 型なら絶対時刻、そうでなければ文字列で解釈する。
                    var tok = jo["expiresAt"];
                    if (tok != null)
                    {
                        DateTimeOffset exp;
                        // A Date token may hold a DateTimeOffset or a DateTime. ToUniversalTime
                        // treats a Local or Unspecified DateTime as local time, so a value written
                        // by NaviModeTouch becomes the same instant at offset zero.
                        if (tok.Type == JTokenType.Date)
                        {
                            var dv = ((JValue)tok).Value;
                            exp = dv is DateTimeOffset dto ? dto : new DateTimeOffset(((DateTime)((JValue)tok).Value).ToUniversalTime(), TimeSpan.Zero);
                        }
                        else
                        {
                            // Strings that were not auto-converted are parsed with the invariant
                            // culture. A string with no offset is taken as local time.
                            exp = DateTimeOffset.Parse((string)tok, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        expiresAt = exp.LocalDateTime;
                        // Comparing absolute instants means a time-zone change between writing and
                        // reading does not move the expiry. Only the out value is converted to
                        // local time.
                        return DateTimeOffset.Now < exp;
                    }
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Rewrites the whole file, resetting startedAt as well. The encoding writes no BOM, and
        /// any write failure, such as a missing folder, is ignored.
        /// </summary>
        private static void NaviModeTouch()
        {
            try
            {
                var p = NaviModePath();
                var now = DateTime.Now;
                File.WriteAllText(p, JsonConvert.SerializeObject(new
                {
                    startedAt = now.ToString("o"),
                    expiresAt = now.AddMinutes(NaviModeMinutes).ToString("o"),
                    lastActivityAt = now.ToString("o")
                }), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }
        /// <summary>
        /// Starts at 2, the code for an unknown navi-mode action. Other codes used: 0 success, 3
        /// missing manual, 4 general failure, 5 locked, 6 daily limit, 7 structure switch off, 8
        /// mode inactive.
        /// </summary>
        private int _cliExitCode = 2;

        private void RunNaviModeCli(string action)
        {
            try
            {
                var p = NaviModePath();
                // Creates the folder first so NaviModeTouch's write can succeed. "end" deletes the
                // file, after which NaviModeActive returns false.
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                if (string.Equals(action, "start", StringComparison.OrdinalIgnoreCase))
                {
                    NaviModeTouch();
                    _cliExitCode = 0;
                }
                else if (string.Equals(action, "end", StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(p); } catch { }
                    _cliExitCode = 0;
                }
                else { _cliExitCode = 2; }
                // This is logged for every action, including unrecognised ones, and a logging
                // failure leaves the exit code alone.
                try { Recorder.RecorderDiagLog.Log(new { type = "navi_mode", at = DateTime.Now.ToString("o"), action = action }); } catch { }
            }
            catch { _cliExitCode = 4; }
        }

        /// <summary>
        /// Checks the structure switch first (exit 7) and then the active mode (exit 8). Each
        /// refusal writes lens-result.json with ok false and a code, and only after both checks
        /// pass does a capture run.
        /// </summary>
        private void RunLensCaptureCli(string outDir, string windowTitleContains)
        {
            string outPath = null;
            try
            {
                Directory.CreateDirectory(outDir);
                outPath = Path.Combine(outDir, "lens-result.json");
                var st = new LicenseStore();
                if (!st.Data.recordStructure)
                {
                    File.WriteAllText(outPath, JsonConvert.SerializeObject(new { ok = false, code = "lens_disabled",
                        message = "「画面構造の取得」がオフです。Navicraft のヘッダーのスイッチを利用者本人がオンにしてください。 / Screen structure capture is off. The user must turn on the header switch in Navicraft." }), new System.Text.UTF8Encoding(false));
                    _cliExitCode = 7; return;
                }
                if (!NaviModeActive(out _))
                {
                    File.WriteAllText(outPath, JsonConvert.SerializeObject(new { ok = false, code = "navi_mode_off",
                        message = "ナビクラモードではありません（/navicraft で開始してください。30分操作がないと自動で終了します）。 / Not in Navicraft mode. Start with /navicraft (auto-ends after 30 min idle)." }), new System.Text.UTF8Encoding(false));
                    _cliExitCode = 8; return;
                }
                // windowTitleContains is null when no third argument was given. The returned
                // object is also serialized unchanged as the result file.
                var result = ScreenLens.Capture(outDir, windowTitleContains);
                // A successful capture restarts the window; for example, a capture at 10:20 moves
                // the expiry to 10:50.
                if (result.ok) NaviModeTouch(); // 撮影成功でモードの期限を延長
                // The diagnostic entry records only the element count, not the elements
                // themselves.
                try { Recorder.RecorderDiagLog.Log(new { type = "lens_capture", at = DateTime.Now.ToString("o"), ok = result.ok, window = result.window, process = result.process, elements = result.elements.Count, image = result.image }); } catch { }
                // 成功時のみ最終キャプチャ情報を lens_last.json に記録する
                if (result.ok)
                    try { File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Navicraft", "lens_last.json"),
                        JsonConvert.SerializeObject(new { at = DateTime.Now.ToString("o"), ok = result.ok, window = result.window, process = result.process, elements = result.elements.Count }), new System.Text.UTF8Encoding(false)); } catch { }
                // The result file is written after the log and last-capture side effects, and the
                // exit code follows result.ok: 0 or 4.
                File.WriteAllText(outPath, JsonConvert.SerializeObject(result), new System.Text.UTF8Encoding(false));
                _cliExitCode = result.ok ? 0 : 4;
            }
            catch (Exception ex)
            {
                _cliExitCode = 4;
                // outPath is still null only when CreateDirectory itself threw, and then no result
                // file is written.
                try { if (outPath != null) File.WriteAllText(outPath, JsonConvert.SerializeObject(new { ok = false, error = ex.Message }), new System.Text.UTF8Encoding(false)); } catch { }
            }
        }
        // MCP撮影の利用可否クエリ（ロック時は1日3回、ロックされていなければ無制限）をCLI経由で判定する。出力 mcp-quota.json
        private void RunMcpQuotaCli(string outDir)
        {
            string outPath = null;
            try
            {
                Directory.CreateDirectory(outDir);
                outPath = Path.Combine(outDir, "mcp-quota.json");
                var store = new LicenseStore();
                TryRefreshLicenseConfig(store);
                // License evaluation uses UTC, while the daily counter below is keyed by the local
                // date string.
                var now = DateTime.UtcNow;
                store.TouchStartup(now);
                var eval = LicenseService.Evaluate(store.Data.code, now, Environment.UserDomainName);
                int daysLeft = store.TrialDaysRemaining(now, store.Data.cfgTrialDays);
                // The lock decision chooses between the unlimited path and the counted path.
                bool isNaviLock = LicenseService.ShouldLockPaidFeatures(store.Data.cfgEnforcement, eval.activated, daysLeft);
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                // A new local date resets all three daily counters. In this method, only the Save
                // on the counted path persists that reset.
                if (store.Data.dailyCountDate != today) { store.Data.dailyCountDate = today; store.Data.dailyRecordCount = 0; store.Data.dailyAiCount = 0; store.Data.dailyMcpCount = 0; }
                if (!isNaviLock)
                {
                    // Unlimited path: reports the current count without incrementing it, with a
                    // null limit.
                    File.WriteAllText(outPath, JsonConvert.SerializeObject(new { ok = true, navi = true, used = store.Data.dailyMcpCount, limit = (int?)null }), new System.Text.UTF8Encoding(false));
                    _cliExitCode = 0; return;
                }
                // For example, with used at 3 and limit 3, the request is refused with exit 6 and
                // the counter is left unchanged.
                if (store.Data.dailyMcpCount >= App.FreeDailyMcpLimit)
                {
                    File.WriteAllText(outPath, JsonConvert.SerializeObject(new { ok = false, navi = false, used = store.Data.dailyMcpCount, limit = App.FreeDailyMcpLimit, reason = "daily_limit" }), new System.Text.UTF8Encoding(false));
                    _cliExitCode = 6; return;
                }
                // The grant is counted and saved before it is reported; for example, used goes
                // from 2 to 3, making this the third grant today.
                store.Data.dailyMcpCount += 1;
                store.Save();
                File.WriteAllText(outPath, JsonConvert.SerializeObject(new { ok = true, navi = false, used = store.Data.dailyMcpCount, limit = App.FreeDailyMcpLimit }), new System.Text.UTF8Encoding(false));
                _cliExitCode = 0;
            }
            catch (Exception ex)
            {
                _cliExitCode = 4;
                try { if (outPath != null) File.WriteAllText(outPath, JsonConvert.SerializeObject(new { ok = false, error = ex.Message }), new System.Text.UTF8Encoding(false)); } catch { }
            }
        }

        // 配布ビューアー（単一HTML）をCLI経由でPro判定付きでエクスポートする。出力JSON: { ok, path } または { ok:false, error }
        private void RunViewerExportCli(string mdPath, string outDir)
        {
            string outPath = null;
            try
            {
                Directory.CreateDirectory(outDir);
                outPath = Path.Combine(outDir, "export-result.json");
                // The code is set to 3 before throwing so the catch keeps it, since that handler
                // only overwrites 0 or 2.
                if (string.IsNullOrWhiteSpace(mdPath) || !File.Exists(mdPath)) { _cliExitCode = 3; throw new FileNotFoundException("対象の manual.md が見つかりません: " + mdPath); }
                // The manual's parent folder name becomes both the manual name and the export
                // name; for example, C:\docs\Guide\manual.md gives "Guide".
                string mdDir = Path.GetFileName(Path.GetDirectoryName(mdPath));
                if (string.IsNullOrEmpty(mdDir)) mdDir = "マニュアル";
                // 事前プランチェック（エクスポート直前の有効性確認）
                bool naviLock = true;
                try
                {
                    var store = new LicenseStore();
                    TryRefreshLicenseConfig(store);
                    var now = DateTime.UtcNow;
                    store.TouchStartup(now);
                    var eval = LicenseService.Evaluate(store.Data.code, now, Environment.UserDomainName);
                    int daysLeft = store.TrialDaysRemaining(now, store.Data.cfgTrialDays);
                    naviLock = LicenseService.ShouldLockPaidFeatures(store.Data.cfgEnforcement, eval.activated, daysLeft);
                }
                catch { naviLock = true; } // 判定不可はロック扱い（フェイルセーフ）
                if (naviLock)
                {
                    _cliExitCode = 5;
                    throw new System.InvalidOperationException("配布ビューアーの出力はPro版の機能です。設定 > ライセンスから認証してください。 / The distributable viewer requires Navicraft Pro. Activate under Settings > License.");
                }
                // Exports a single manual reference, and the returned path goes into the result
                // file.
                string result = ViewerExporter.ExportSelfContainedHtml(new System.Collections.Generic.List<ViewerExporter.ManualRef> { new ViewerExporter.ManualRef { Name = mdDir, MdPath = mdPath } }, outDir, mdDir, true);
                File.WriteAllText(outPath, JsonConvert.SerializeObject(new { ok = true, path = result }), new System.Text.UTF8Encoding(false));
                _cliExitCode = 0;
            }
            catch (Exception ex)
            {
                // Keeps specific codes such as 3 and 5, and maps everything else to 4.
                if (_cliExitCode == 0 || _cliExitCode == 2) _cliExitCode = 4;
                try { if (outPath != null) File.WriteAllText(outPath, JsonConvert.SerializeObject(new { ok = false, error = ex.Message }), new System.Text.UTF8Encoding(false)); } catch { }
            }
        }

        /// <summary>
        /// The crash handler is registered first. The command modes are then tested in order and
        /// the first match wins; each exits before the mutex is taken, so commands can run beside
        /// an open main window.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // v3.16.11: どんな未処理例外でも黙って落とさずクラッシュログに記録
            DispatcherUnhandledException += (s, ex) =>
            {
                try
                {
                    var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Navicraft");
                    System.IO.Directory.CreateDirectory(dir);
                    System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "crash.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [DispatcherUnhandled] " + ex.Exception?.ToString() + Environment.NewLine + Environment.NewLine);
                }
                catch { }
                // crash.log goes to LocalApplicationData, not the roaming folder used elsewhere.
                // Marking the exception handled keeps the dispatcher running.
                ex.Handled = true; // ユーザーの編集データを道連れにしない（握りつぶしつつ記録）
            };
            // 指名起動モード（v4.0.1）: 配布ビューアーのエクスポートをCLIから実行
            if (e.Args.Length >= 3 && string.Equals(e.Args[0], "--export-viewer", StringComparison.OrdinalIgnoreCase))
            {
                RunViewerExportCli(e.Args[1], e.Args[2]);
                Shutdown(_cliExitCode);
                return;
            }
            // 指名起動モード（v4.0.0）: --mcp-quota <出力ディレクトリ> ... 撮影サービス用の利用可否クエリ（ロック時は1日3回）
            if (e.Args.Length >= 2 && string.Equals(e.Args[0], "--mcp-quota", StringComparison.OrdinalIgnoreCase))
            {
                RunMcpQuotaCli(e.Args[1]);
                Shutdown(_cliExitCode);
                return;
            }
            // 指名起動モード（v4.0.6）: --navi-mode <start|end> ... ナビクラモード（30分窓）の制御
            if (e.Args.Length >= 2 && string.Equals(e.Args[0], "--navi-mode", StringComparison.OrdinalIgnoreCase))
            {
                RunNaviModeCli(e.Args[1]);
                Shutdown(_cliExitCode);
                return;
            }
            // 指名起動モード（v4.0.0）: --lens-capture <出力ディレクトリ> [ウィンドウ名] ... 画面構造の取得（ナビクラモード＋スイッチオン時）
            if (e.Args.Length >= 2 && string.Equals(e.Args[0], "--lens-capture", StringComparison.OrdinalIgnoreCase))
            {
                RunLensCaptureCli(e.Args[1], e.Args.Length >= 3 ? e.Args[2] : null);
                Shutdown(_cliExitCode);
                return;
            }
            // --open <path> で起動時に開くファイルを受け取る（存在するファイルのみ）。
            for (int k = 0; k + 1 < e.Args.Length; k++)
            {
                if (string.Equals(e.Args[k], "--open", StringComparison.OrdinalIgnoreCase))
                {
                    var p0 = e.Args[k + 1].Trim('"');
                    if (File.Exists(p0)) OpenOnStart = p0;
                }
            }
            // --selftest-record で起動された場合は、読み込み後に自動で録画を開始する（検証用・通常起動では無効）
            foreach (var arg in e.Args)
            {
                if (string.Equals(arg, "--selftest-record", StringComparison.OrdinalIgnoreCase)) SelfTestRecord = true;
                else if (arg != null && arg.StartsWith("--selftest-pdf-out=", StringComparison.OrdinalIgnoreCase)) SelfTestPdfOut = arg.Substring("--selftest-pdf-out=".Length).Trim('"');
                else if (arg != null && arg.StartsWith("--selftest-zip-out=", StringComparison.OrdinalIgnoreCase)) SelfTestZipOut = arg.Substring("--selftest-zip-out=".Length).Trim('"');
                // --cdp-port=<port> でCDPのポートを指定
                else if (arg != null && arg.StartsWith("--cdp-port=", StringComparison.OrdinalIgnoreCase) && int.TryParse(arg.Substring("--cdp-port=".Length).Trim('"'), out int cdpp) && cdpp > 0 && cdpp < 65536) CdpPort = cdpp;
            }
            // 二重起動時は --open の指定を open_request.json で既存本体へ渡し、既存ウィンドウを前面に出して終了する。
            var procName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            // The name comes from the assembly name, and without a Global\ prefix a mutex name is
            // scoped to the session. createdNew is false when another instance already holds it.
            _mutex = new Mutex(true, procName + "_SingleInstance_v1", out bool createdNew);
            if (!createdNew)
            {
                // Only a validated --open path is forwarded; a plain second launch just raises the
                // existing window.
                if (!string.IsNullOrEmpty(OpenOnStart))
                {
                    try
                    {
                        File.WriteAllText(
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Navicraft", "open_request.json"),
                            JsonConvert.SerializeObject(new { path = OpenOnStart, requestedAt = DateTime.Now.ToString("o") }),
                            new System.Text.UTF8Encoding(false));
                    }
                    catch { }
                }
                // Every other process with the same name that has a main window is restored (9)
                // and brought forward. Windowless processes, such as a running command, are
                // skipped.
                foreach (var p in Process.GetProcessesByName(procName))
                {
                    if (p.Id != Process.GetCurrentProcess().Id)
                    {
                        if (p.MainWindowHandle != IntPtr.Zero)
                        {
                            ShowWindow(p.MainWindowHandle, 9); // SW_RESTORE
                            SetForegroundWindow(p.MainWindowHandle);
                        }
                    }
                }
                // The second instance never owned the mutex, so it exits without releasing it.
                Shutdown();
                return;
            }
            // メインウィンドウは手動で生成し、閉じたら終了する。
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var win = new UI.MainWindow();
            win.Closed += (s, e2) => { _mutex?.ReleaseMutex(); Shutdown(); };
            win.Show();
        }
    }
}
