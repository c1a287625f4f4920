/*
 * Stores AI API keys for each provider in the current user's registry, encrypted with Windows
 * DPAPI in CurrentUser scope plus a fixed entropy. The selected provider, URL and model are stored
 * under the same key as plain strings. The parameterless overloads all act on the default provider
 * id. Each key is stored as Base64 of the DPAPI ciphertext, under a value name from
 * GetProviderKeyName. Read failures return null or defaults instead of exceptions.
 * GetConnectionSettings uses AIService.GetProvider to normalise the stored provider id and to fill
 * blank fields from its preset.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ExcelMergePlugin
{
    /// <summary>
    /// API Key 安全管理器
    /// 使用 Windows DPAPI 加密后存储到注册表
    /// </summary>
    public sealed class AIConnectionSettings
    {
        /// <summary>
        /// These defaults match the first preset.
        /// </summary>
        public string ProviderId { get; set; } = "DeepSeek";
        public string ApiUrl { get; set; } = "https://api.deepseek.com/chat/completions";
        public string ModelName { get; set; } = "deepseek-chat";
    }

    public static class ApiKeyManager
    {
        private const string RegistryPath = @"SOFTWARE\RENRIFENTools";
        private const string KeyName = "AI_ApiKey";
        private const string ProviderName = "AI_Provider";
        private const string ApiUrlName = "AI_ApiUrl";
        private const string ModelName = "AI_ModelName";

        // 加密附加熵（固定值，保证跨会话可解密）
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("RENRIFEN_AI_Formula@2024#Secure");

        /// <summary>用 DPAPI 加密后保存 API Key</summary>
        public static void SaveKey(string apiKey)
        {
            SaveKey("DeepSeek", apiKey);
        }

        public static void SaveKey(string providerId, string apiKey)
        {
            // Throws for a blank key. The key is trimmed before encryption, so GetKey returns it
            // trimmed.
            if (string.IsNullOrWhiteSpace(apiKey)) throw new ArgumentException("API Key 不能为空。", "apiKey");

            byte[] raw = Encoding.UTF8.GetBytes(apiKey.Trim());
            // CurrentUser scope means only the same Windows user account can decrypt the value.
            byte[] encrypted = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);

            // CreateSubKey opens the key if it exists and creates it otherwise.
            using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                regKey.SetValue(GetProviderKeyName(providerId), Convert.ToBase64String(encrypted),
                    RegistryValueKind.String);
            }
        }

        /// <summary>读取并解密 API Key，未保存返回 null</summary>
        public static string GetKey()
        {
            return GetKey("DeepSeek");
        }

        /// <summary>
        /// Returns null for a missing key or value, bad Base64, or a failed Unprotect, for example
        /// under another Windows user.
        /// </summary>
        public static string GetKey(string providerId)
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    string encoded = regKey?.GetValue(GetProviderKeyName(providerId))?.ToString();
                    if (string.IsNullOrEmpty(encoded)) return null;

                    byte[] encrypted = Convert.FromBase64String(encoded);
                    byte[] decrypted = ProtectedData.Unprotect(
                        encrypted, Entropy, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(decrypted);
                }
            }
            catch { return null; }
        }

        /// <summary>是否已配置 API Key</summary>
        public static bool HasKey()
        {
            return HasKey("DeepSeek");
        }

        /// <summary>
        /// The value is fully decrypted here, so a stored value that cannot be decrypted counts as
        /// no key.
        /// </summary>
        public static bool HasKey(string providerId)
        {
            return !string.IsNullOrWhiteSpace(GetKey(providerId));
        }

        /// <summary>清除已保存的 API Key</summary>
        public static void DeleteKey()
        {
            DeleteKey("DeepSeek");
        }

        public static void DeleteKey(string providerId)
        {
            try
            {
                // The key is opened writable. Passing false to DeleteValue means a missing value
                // does not throw, and a missing key gives null, so nothing is done.
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(RegistryPath, true))
                {
                    regKey?.DeleteValue(GetProviderKeyName(providerId), false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Null fields are stored as the default id or as empty strings. For preset providers,
        /// empty URL and model values are filled from the preset when read back.
        /// </summary>
        public static void SaveConnectionSettings(AIConnectionSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                regKey.SetValue(ProviderName, settings.ProviderId ?? "DeepSeek", RegistryValueKind.String);
                regKey.SetValue(ApiUrlName, settings.ApiUrl ?? "", RegistryValueKind.String);
                regKey.SetValue(ModelName, settings.ModelName ?? "", RegistryValueKind.String);
            }
        }

        public static AIConnectionSettings GetConnectionSettings()
        {
            var defaults = AIService.GetProvider("DeepSeek");
            AIConnectionSettings result = new AIConnectionSettings
            {
                ProviderId = defaults.Id,
                ApiUrl = defaults.ApiUrl,
                ModelName = defaults.ModelName
            };

            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (regKey == null) return result;
                    // Each value falls back on its own, so a missing model keeps the default while
                    // a stored URL is still used.
                    result.ProviderId = regKey.GetValue(ProviderName)?.ToString() ?? result.ProviderId;
                    result.ApiUrl = regKey.GetValue(ApiUrlName)?.ToString() ?? result.ApiUrl;
                    result.ModelName = regKey.GetValue(ModelName)?.ToString() ?? result.ModelName;
                    // Example: a stored "qwen" becomes "Qwen". An unknown id such as "Foo"
                    // resolves to the first preset and is rewritten to its id, but a stored
                    // non-blank URL and model are kept. For the custom entry, the stored values
                    // are kept even when blank.
                    var provider = AIService.GetProvider(result.ProviderId);
                    if (!provider.IsCustom)
                    {
                        result.ProviderId = provider.Id;
                        if (string.IsNullOrWhiteSpace(result.ApiUrl)) result.ApiUrl = provider.ApiUrl;
                        if (string.IsNullOrWhiteSpace(result.ModelName)) result.ModelName = provider.ModelName;
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// A blank id maps to the default provider. The default id, in any case, uses the plain
        /// value name; any other id gets "_" and the trimmed id appended, so "Kimi" becomes
        /// AI_ApiKey_Kimi.
        /// </summary>
        private static string GetProviderKeyName(string providerId)
        {
            string id = string.IsNullOrWhiteSpace(providerId) ? "DeepSeek" : providerId.Trim();
            return string.Equals(id, "DeepSeek", StringComparison.OrdinalIgnoreCase)
                ? KeyName
                : KeyName + "_" + id;
        }
    }
}
