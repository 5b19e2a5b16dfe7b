using System;
using System.Security.Cryptography;
using System.Text;

namespace PelneFen.Utils
{
    /// <summary>
    /// 安全工具 - 账号密码的加密存储与脚本字符串转义
    /// </summary>
    public static class SecurityHelper
    {
        /// <summary>
        /// 加密密钥：由本机名和当前用户名派生，密文只能在同一台机器的同一用户下解开
        /// </summary>
        private static readonly byte[] Key = SHA256.HashData(
            Encoding.UTF8.GetBytes($"PelneFen|{Environment.MachineName}|{Environment.UserName}"));

        /// <summary>
        /// 加密（AES，随机IV置于密文前，Base64输出）
        /// </summary>
        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return string.Empty;

            using var aes = Aes.Create();
            aes.Key = Key;
            aes.GenerateIV();
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            var output = new byte[aes.IV.Length + cipher.Length];
            aes.IV.CopyTo(output, 0);
            cipher.CopyTo(output, aes.IV.Length);
            return Convert.ToBase64String(output);
        }

        /// <summary>
        /// 解密；无法解密的内容返回空字符串，不抛异常
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return string.Empty;

            try
            {
                var data = Convert.FromBase64String(cipherText);
                using var aes = Aes.Create();
                aes.Key = Key;
                var iv = data.AsSpan(0, 16).ToArray();
                var plain = aes.DecryptCbc(data.AsSpan(16), iv);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 转义字符串，使其可放入单引号的 JavaScript 字符串字面量（反斜杠必须最先替换）
        /// </summary>
        public static string SafeJavaScriptEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            return value
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }
    }
}
