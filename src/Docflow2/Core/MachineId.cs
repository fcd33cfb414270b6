using System;
using System.Security.Cryptography;
using System.Text;

namespace Docflow2.Core
{
    /// <summary>ライセンスの有効化・解除でサーバーへ送る、この機械の識別子。</summary>
    public static class MachineId
    {
        /// <summary>Windows の MachineGuid（読めなければマシン名）の SHA-256 を16進で返す。どちらも読めなければ空文字。</summary>
        public static string Current()
        {
            string? source = null;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    source = key?.GetValue("MachineGuid") as string;
                }
            }
            catch { }
            if (string.IsNullOrEmpty(source))
            {
                try { source = Environment.MachineName; } catch { }
            }
            if (string.IsNullOrEmpty(source)) return "";
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
        }
    }
}
