/*
 * Derives a stable machine identifier by hashing the machine name, OS platform and processor
 * count.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PelneFen.Services
{
    /// <summary>
    /// 机器码 - 随试用激活请求发送的本机稳定标识
    /// </summary>
    public static class MachineCodeHelper
    {
        /// <summary>
        /// 由机器名、系统和处理器数量计算的机器码（16位大写十六进制，同一台机器始终相同）
        /// </summary>
        public static string GetMachineCode()
        {
            var source = $"{Environment.MachineName}|{Environment.OSVersion.Platform}|{Environment.ProcessorCount}";
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
            // The first 8 bytes of the SHA-256 digest become 16 uppercase hex characters; renaming
            // the machine changes the code.
            return Convert.ToHexString(hash, 0, 8);
        }
    }
}
