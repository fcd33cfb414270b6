using System;
using System.Diagnostics;

namespace Docflow2.Core
{
    /// <summary>有料機能の判定の前に、プロセスへ外部のコードが差し込まれていないかを確かめる。</summary>
    public static class IntegrityCheck
    {
        /// <summary>デバッガーの接続中、プロファイラーやスタートアップフックの読み込み指定があれば false。</summary>
        public static bool IsEnvironmentClean()
        {
            if (Debugger.IsAttached) return false;
            if (Environment.GetEnvironmentVariable("CORECLR_ENABLE_PROFILING") == "1") return false;
            if (Environment.GetEnvironmentVariable("COR_ENABLE_PROFILING") == "1") return false;
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DOTNET_STARTUP_HOOKS"))) return false;
            return true;
        }
    }
}
