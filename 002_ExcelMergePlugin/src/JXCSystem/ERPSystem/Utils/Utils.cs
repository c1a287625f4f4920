/*
 * Provides two stateless helpers: order numbers from a prefix plus local time to the millisecond,
 * and an MD5 hex digest.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace JXCSystem.ERPSystem.Utils
{
    public static class Utils
    {
        /// <summary>单号：前缀 + 到毫秒的时间，如 PO20261218221057123</summary>
        public static string GenerateOrderNumber(string prefix) => prefix + DateTime.Now.ToString("yyyyMMddHHmmssfff");

        /// <summary>UTF-8 文本的 MD5，32 位小写十六进制（密码以此保存和比对）</summary>
        public static string MD5Hash(string text)
        {
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder();
                // A null text hashes like the empty string; each of the 16 bytes becomes two
                // lowercase hex digits.
                foreach (var b in md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
