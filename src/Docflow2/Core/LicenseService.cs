using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Docflow2.Core
{
    /// <summary>ライセンスコードの中身（署名対象のJSON）。</summary>
    public class LicensePayload
    {
        public string? id { get; set; }
        public string? plan { get; set; }
        /// <summary>有効期限（ISO 8601）。無ければ無期限。</summary>
        public string? exp { get; set; }
        /// <summary>利用を許すWindowsドメイン。無ければどこでも可。</summary>
        public string? domain { get; set; }
    }

    /// <summary>ライセンスコードの評価結果（UIのライセンス表示と機能の開放判定に使う）。</summary>
    public class LicenseEvaluation
    {
        public bool activated { get; set; }
        public string? plan { get; set; }
        public string? expiry { get; set; }
        public bool expired { get; set; }
        public int? daysRemaining { get; set; }
        public string? licenseId { get; set; }
        public bool domainBound { get; set; }
        public bool domainMismatch { get; set; }
        /// <summary>有効でない理由: none / format / signature / expired / domain_mismatch。有効なら null。</summary>
        public string? reason { get; set; }
    }

    /// <summary>
    /// ライセンスコード「base64url(ペイロードJSON).base64url(署名)」を検証する。
    /// 署名は ECDSA P-256 / SHA-256（r||s の64バイト）。
    /// </summary>
    public static class LicenseService
    {
        // 発行元の公開鍵はこのソースに含まれていない。ここにあるのは一度だけ生成した P-256 公開鍵で、
        // 対になる秘密鍵は生成直後に破棄し、保存もコミットもしていない。よってこの鍵で通るコードは存在しない。
        private const string PublicKeySpki =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHGPLoY0n6vVNFu95zlD2LCveOpPr0qGy8AbWZ/TDJlEfT+QMv79xjy8w6iBpaUl1WoXrINGahGqDGo73vjar3g==";

        public static bool TryVerify(string? code, out LicensePayload? payload, out string reason)
        {
            payload = null;
            reason = "format";
            var parts = (code ?? "").Trim().Split('.');
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return false;
            byte[] body, sig;
            try { body = Base64UrlDecode(parts[0]); sig = Base64UrlDecode(parts[1]); }
            catch (FormatException) { return false; }

            using (var ecdsa = ECDsa.Create())
            {
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeySpki), out _);
                if (!ecdsa.VerifyData(body, sig, HashAlgorithmName.SHA256))
                {
                    reason = "signature";
                    return false;
                }
            }
            try { payload = JsonConvert.DeserializeObject<LicensePayload>(Encoding.UTF8.GetString(body)); }
            catch (JsonException) { payload = null; }
            if (payload == null) return false;
            reason = "";
            return true;
        }

        public static LicenseEvaluation Evaluate(string? code, DateTime nowUtc, string? userDomain)
        {
            var ev = new LicenseEvaluation { reason = "none" };
            if (string.IsNullOrWhiteSpace(code)) return ev;
            if (!TryVerify(code, out var p, out string reason)) { ev.reason = reason; return ev; }

            ev.plan = p!.plan;
            ev.licenseId = p.id;
            if (!string.IsNullOrEmpty(p.exp))
            {
                // 日付を読めない期限は期限切れとして扱う
                if (DateTime.TryParse(p.exp, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var exp))
                {
                    ev.expiry = exp.ToString("o");
                    ev.expired = nowUtc > exp;
                    ev.daysRemaining = Math.Max(0, (int)Math.Ceiling((exp - nowUtc).TotalDays));
                }
                else ev.expired = true;
            }
            ev.domainBound = !string.IsNullOrEmpty(p.domain);
            ev.domainMismatch = ev.domainBound && !string.Equals(p.domain, userDomain, StringComparison.OrdinalIgnoreCase);
            ev.activated = !ev.expired && !ev.domainMismatch;
            ev.reason = ev.expired ? "expired" : ev.domainMismatch ? "domain_mismatch" : null;
            return ev;
        }

        /// <summary>有料機能をロックするか：強制が有効で、未認証で、試用の残り日数が無いとき。</summary>
        public static bool ShouldLockPaidFeatures(bool enforcement, bool activated, int? trialDaysRemaining)
        {
            return enforcement && !activated && (trialDaysRemaining ?? 0) <= 0;
        }

        private static byte[] Base64UrlDecode(string s)
        {
            string b = s.Replace('-', '+').Replace('_', '/');
            switch (b.Length % 4)
            {
                case 2: b += "=="; break;
                case 3: b += "="; break;
            }
            return Convert.FromBase64String(b);
        }
    }
}
