using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace Docflow2.Core
{
    /// <summary>
    /// ライセンス・試用・取得済みライセンス設定・1日の利用回数を %APPDATA%\Navicraft\license.json に保存する。
    /// </summary>
    public class LicenseStore
    {
        public class LicenseData
        {
            public string? code { get; set; }
            public string? trialStartUtc { get; set; }
            /// <summary>これまでに見た最も新しい時刻（時計の巻き戻し検出用）</summary>
            public string? lastSeenUtc { get; set; }

            // サーバーの license_config.json から取得した設定のキャッシュ
            public bool cfgEnforcement { get; set; } = true;
            public int cfgTrialDays { get; set; } = 30;
            public bool cfgFetched { get; set; }
            public string? cfgCampaignEnd { get; set; }
            public string? cfgCampaignServerTime { get; set; }
            public string? cfgCampaignLabel { get; set; }
            public string? cfgPriceSub { get; set; }
            public string? cfgPriceLifetime { get; set; }
            public string? cfgPriceEnterprise { get; set; }
            public string? cfgNotice { get; set; }
            public string? cfgStoreUrl { get; set; }
            public string? cfgPaymentLink { get; set; }
            public string? cfgGroqModel { get; set; }

            // 画面構造の取得スイッチ（aiLensEnabled は旧名）
            public bool recordStructure { get; set; }
            public bool aiLensEnabled { get; set; }
            public string? termsAcceptedVersion { get; set; }
            public string? termsAcceptedAt { get; set; }

            // 無料版の1日あたりの利用回数（dailyCountDate はローカル日付 yyyy-MM-dd）
            public string? dailyCountDate { get; set; }
            public int dailyRecordCount { get; set; }
            public int dailyAiCount { get; set; }
            public int dailyMcpCount { get; set; }
        }

        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Navicraft", "license.json");

        public LicenseData Data { get; private set; } = new LicenseData();

        /// <summary>起動時刻が記録済みの最新時刻より1時間以上前なら true（時計の巻き戻しの疑い）。</summary>
        public bool ClockRollbackSuspected { get; private set; }

        public LicenseStore()
        {
            Load();
        }

        private void Load()
        {
            try
            {
                if (File.Exists(StorePath))
                    Data = JsonConvert.DeserializeObject<LicenseData>(File.ReadAllText(StorePath)) ?? new LicenseData();
            }
            catch { Data = new LicenseData(); }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(Data, Formatting.Indented), new System.Text.UTF8Encoding(false));
        }

        /// <summary>起動を記録する。最新時刻を更新し、時計が1時間以上戻っていれば巻き戻しを疑う。</summary>
        public void TouchStartup(DateTime nowUtc)
        {
            // 別プロセス（--mcp-quota）が保存した回数を取り込んでから記録する
            Load();
            var last = ParseUtc(Data.lastSeenUtc);
            if (last.HasValue && nowUtc < last.Value.AddHours(-1)) ClockRollbackSuspected = true;
            if (!last.HasValue || nowUtc > last.Value)
            {
                Data.lastSeenUtc = nowUtc.ToString("o");
                try { Save(); } catch { }
            }
        }

        /// <summary>試用の状態: none（試用なし）/ available（未開始）/ active（試用中）/ expired（終了）</summary>
        public string TrialState(DateTime nowUtc, int trialDays)
        {
            if (trialDays <= 0) return "none";
            if (ParseUtc(Data.trialStartUtc) == null) return "available";
            return TrialDaysRemaining(nowUtc, trialDays) > 0 ? "active" : "expired";
        }

        /// <summary>未開始のときだけ試用を開始して保存する。時計の巻き戻しが疑われるときは開始しない。</summary>
        public bool StartTrial(DateTime nowUtc, int trialDays)
        {
            if (ClockRollbackSuspected || TrialState(nowUtc, trialDays) != "available") return false;
            Data.trialStartUtc = nowUtc.ToString("o");
            Save();
            return true;
        }

        /// <summary>試用の残り日数（切り上げ、0未満にはならない）。未開始・巻き戻しの疑いがあれば 0。</summary>
        public int TrialDaysRemaining(DateTime nowUtc, int trialDays)
        {
            var start = ParseUtc(Data.trialStartUtc);
            if (start == null || ClockRollbackSuspected) return 0;
            var left = start.Value.AddDays(trialDays) - nowUtc;
            return Math.Max(0, (int)Math.Ceiling(left.TotalDays));
        }

        private static DateTime? ParseUtc(string? s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)) return d;
            return null;
        }
    }
}
