/*
 * Builds a machine code from processor, board and disk identifiers read through WMI, with a
 * fallback for each. It turns that code into typed license keys by hashing it with two salts, and
 * checks entered keys in three formats. The accepted key, a type letter and the activation time
 * are stored under a current-user registry key. IsActivated re-derives several machine-code
 * candidates, so a saved key still matches when disk detection answers from a different source.
 * Expiry is the saved time plus one month or one year, and Lifetime never expires. A replacement
 * code packs the machine code and a timestamp with three checksums so it can be verified later.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Management;
using System.Windows.Forms;
using System.Collections.Generic;
using VipType = AlmeRia.VipType;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 授权管理类
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER holding the three values named below. SaveActivation
        /// creates it, the readers open it read-only, and DeleteActivation removes the values but
        /// keeps the key.
        /// </summary>
        private const string RegistryPath = @"SOFTWARE\DrareNo";
        private const string ActivationKeyName = "ActivationKey";
        private const string ActivationTypeName = "ActivationType";
        private const string ActivationTimeName = "ActivationTime";
        /// <summary>
        /// Both salts feed the key hashes, so changing either makes every key already issued fail
        /// validation. The SHA-256 keys place the machine code and prefix between the two salts;
        /// the MD5 keys use only the first salt.
        /// </summary>
        private const string SecretSalt = "<SECRET_SALT_1>";
        private const string SecretSalt2 = "<SECRET_SALT_2>";

        /// <summary>
        /// Win32 call used only by GetVolumeSerial. The name and file-system buffers are passed as
        /// null with size 0 because only the serial number is read.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(
            string rootPathName,
            StringBuilder volumeNameBuffer,
            int volumeNameSize,
            ref uint volumeSerialNumber,
            ref uint maximumComponentLength,
            ref uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer,
            int fileSystemNameSize);

        /// <summary>获取VIP类型前缀</summary>
        public static char GetTypePrefix(VipType type)
        {
            // The letter is embedded in the key text, mixed into the hash and saved in the
            // registry. Any value not listed falls back to 'L', so it produces the same key as
            // Lifetime.
            switch (type)
            {
                case VipType.Monthly: return 'M';
                case VipType.Yearly: return 'Y';
                case VipType.Lifetime: return 'L';
                default: return 'L';
            }
        }

        /// <summary>根据前缀字符获取VIP类型</summary>
        public static VipType? GetVipTypeFromPrefix(char prefix)
        {
            // Inverse of GetTypePrefix and case-insensitive. Any other character yields null, so
            // callers reject the key instead of assuming a type.
            switch (char.ToUpper(prefix))
            {
                case 'M': return VipType.Monthly;
                case 'Y': return VipType.Yearly;
                case 'L': return VipType.Lifetime;
                default: return null;
            }
        }

        /// <summary>获取 VIP 类型显示名称</summary>
        public static string GetVipTypeDisplayName(VipType type)
        {
            // Used as the leading label of GetExpirationStatusText.
            switch (type)
            {
                case VipType.Monthly: return "月度尊享会员（月卡）";
                case VipType.Yearly: return "年度尊享会员（年卡）";
                case VipType.Lifetime: return "长效尊享会员";
                default: return "未知";
            }
        }

        /// <summary>生成机器码（CPU + 主板 + 硬盘）</summary>
        public static string GenerateMachineCode()
        {
            // The result is the header, CPU, board and disk parts joined by '/'. Each reader has
            // its own fallback, so all four parts are normally filled. If an exception escapes, a
            // fixed error string is returned and is then hashed like any other machine code.
            try
            {
                string header = "DRARENO";
                string cpuId = GetCpuId();
                string mbInfo = GetMotherboardInfo();
                string diskSerial = GetDiskSerial();
                return header + "/" + cpuId + "/" + mbInfo + "/" + diskSerial;
            }
            catch
            {
                return "ERROR-GET-MACHINE-CODE";
            }
        }

        /// <summary>
        /// Tries the first non-empty ProcessorId. Next it tries the first processor's name, trimmed
        /// and stripped of spaces, followed by its core count. Last it uses the logical processor
        /// count. Each WMI stage swallows its own exceptions and moves on to the next.
        /// </summary>
        private static string GetCpuId()
        {
            // 主方式：直接读 ProcessorId
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string id = obj["ProcessorId"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(id))
                            return id;
                    }
                }
            }
            catch { }

            // 备用方式：CPU 名称 + 核心数
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name,NumberOfCores FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string name = obj["Name"]?.ToString()?.Trim()?.Replace(" ", "")?.Substring(0, Math.Min(20, obj["Name"].ToString().Length));
                        string cores = obj["NumberOfCores"]?.ToString();
                        if (!string.IsNullOrEmpty(name))
                            return name + cores;
                    }
                }
            }
            catch { }

            // Final fallback, so the CPU part is never empty.
            return Environment.ProcessorCount.ToString();
        }

        /// <summary>
        /// Returns the base board serial and the system UUID joined by '_' when both are present,
        /// for example "ABC" and "1234" give "ABC_1234". Otherwise it returns whichever one is
        /// non-empty, and failing that the machine name.
        /// </summary>
        private static string GetMotherboardInfo()
        {
            try
            {
                string boardSerial = "";
                string boardUuid = "";

                // 步骤1：主板序列号（Win32_BaseBoard.SerialNumber）
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // Keeps the last value read. If every row is blank the variable ends empty
                        // or null, and the checks below treat both the same way.
                        boardSerial = obj["SerialNumber"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(boardSerial))
                            break;
                    }
                }

                // 步骤2：系统 UUID（Win32_ComputerSystemProduct.UUID）
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        boardUuid = obj["UUID"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(boardUuid))
                            break;
                    }
                }

                // 组合两个值
                if (!string.IsNullOrEmpty(boardSerial) && !string.IsNullOrEmpty(boardUuid))
                    return boardSerial + "_" + boardUuid;
                if (!string.IsNullOrEmpty(boardSerial))
                    return boardSerial;
                if (!string.IsNullOrEmpty(boardUuid))
                    return boardUuid;
            }
            catch { }

            // Reached both when both values are empty and when a WMI query throws.
            return Environment.MachineName;
        }

        /// <summary>
        /// Walks from the C: logical disk to its partitions and then to the physical drive, using
        /// two ASSOCIATORS queries. Returns the first non-empty drive serial. An empty result tells
        /// GetDiskSerial to try the next source.
        /// </summary>
        private static string GetSystemDiskSerial()
        {
            // 系统盘（C:）所在物理盘的序列号
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='C:'} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                {
                    foreach (ManagementObject partition in searcher.Get())
                    {
                        string partitionId = partition["DeviceID"]?.ToString();
                        if (!string.IsNullOrEmpty(partitionId))
                        {
                            // The partition DeviceID from the first query becomes the object path
                            // of the second query.
                            using (var diskSearcher = new ManagementObjectSearcher(
                                "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partitionId + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                            {
                                foreach (ManagementObject disk in diskSearcher.Get())
                                {
                                    string serial = disk["SerialNumber"]?.ToString()?.Trim();
                                    if (!string.IsNullOrEmpty(serial))
                                        return serial;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// 备用方案：获取第一个物理磁盘的序列号
        /// 当找不到 C: 盘序列号时作为兜底
        /// </summary>
        private static string GetFirstDiskSerial()
        {
            try
            {
                // WMI enumeration order decides which drive counts as first.
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string serial = obj["SerialNumber"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(serial))
                            return serial;
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>获取硬盘序列号（系统盘优先）</summary>
        private static string GetDiskSerial()
        {
            // 优先尝试系统盘
            string serial = GetSystemDiskSerial();
            // The order of sources decides which disk identifier ends up in the machine code.
            // GenerateMachineCodeCandidates tries the same order, so its first candidate equals
            // GenerateMachineCode's result when nothing throws.
            if (!string.IsNullOrEmpty(serial))
                return serial;

            // 兜底：任意物理盘
            serial = GetFirstDiskSerial();
            if (!string.IsNullOrEmpty(serial))
                return serial;

            // 再兜底：卷序列号
            try
            {
                // "00000000" is what GetVolumeSerial returns when the API call fails, so it is
                // skipped. A volume whose real serial is zero is skipped too.
                string volSerial = GetVolumeSerial("C");
                // 过滤获取失败时的默认值
                if (volSerial != "00000000")
                    return volSerial;
            }
            catch { }
            // Fixed placeholder, so the machine code still has four '/'-separated parts.
            return "UNKNOWN_DISK";
        }

        /// <summary>获取卷序列号</summary>
        private static string GetVolumeSerial(string driveLetter)
        {
            uint serial = 0;
            uint maxCompLen = 0;
            uint flags = 0;

            if (GetVolumeInformation(driveLetter + ":\\", null, 0,
                ref serial, ref maxCompLen, ref flags, null, 0))
            {
                // X8 gives eight uppercase hex digits with leading zeros, for example 0x1A2B
                // becomes "00001A2B".
                return serial.ToString("X8");
            }
            return "00000000";
        }

        /// <summary>生成指定类型的授权码</summary>
        public static string GenerateExpectedKey(string machineCode, VipType type)
        {
            // Hashes salt, machine code, prefix and second salt as UTF-8 with SHA-256.
            // BitConverter gives uppercase hex, and its first 24 characters are cut into six
            // groups of four. With the header and the prefix this makes eight dash-separated
            // parts, which is the count ValidateKey dispatches on.
            try
            {
                char prefix = GetTypePrefix(type);
                string rawStr = SecretSalt + machineCode + prefix + SecretSalt2;

                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawStr));
                    string hex = BitConverter.ToString(hash).Replace("-", "");
                    string key = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" +
                                 hex.Substring(8, 4) + "-" + hex.Substring(12, 4) + "-" +
                                 hex.Substring(16, 4) + "-" + hex.Substring(20, 4);

                    return "DRARENO-" + prefix + "-" + key;
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>生成旧版本长效授权码（向后兼容）</summary>
        public static string GenerateOldExpectedKey(string machineCode)
        {
            // MD5 of the machine code followed by the first salt. The first 16 hex characters are
            // cut into four groups, so the key has five parts and carries no type. ValidateKey
            // treats such keys as Lifetime.
            try
            {
                string rawStr = machineCode + SecretSalt;
                using (MD5 md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(rawStr));
                    string hex = BitConverter.ToString(hash).Replace("-", "");
                    string key = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" +
                                 hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
                    return "DRARENO-" + key;
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>验证授权码，返回VIP类型，null表示验证失败</summary>
        public static VipType? ValidateKey(string machineCode, string inputKey)
        {
            // Chooses the format by the number of dash-separated parts in the normalized key.
            // Eight parts means a SHA-256 typed key, six an MD5 typed key, and five an MD5 untyped
            // key. The expected key for the given machine code is regenerated and compared
            // ignoring case. Returns the matched type, or null.
            if (string.IsNullOrEmpty(machineCode) || string.IsNullOrEmpty(inputKey))
                return null;

            // Lets lowercase hex and a lowercase type letter through. The comparisons below ignore
            // case anyway.
            string trimmedKey = inputKey.Trim().ToUpper();
            // Quick reject for short input. Every accepted format is much longer than 12
            // characters.
            if (trimmedKey.Length < 12)
                return null;

            // 新版授权码格式: 前缀-类型-6组4位hex，分割后8段
            string[] parts = trimmedKey.Split('-');

            if (parts.Length == 8)
            {
                // 带类型前缀的授权码
                string prefixPart = parts[1];
                // The type segment must be one recognized letter. The letter chooses which hash is
                // recomputed, so editing it changes the expected key and the comparison fails.
                if (prefixPart.Length == 1)
                {
                    VipType? type = GetVipTypeFromPrefix(prefixPart[0]);
                    if (type.HasValue)
                    {
                        string expected = GenerateExpectedKey(machineCode, type.Value);
                        if (string.Equals(expected, trimmedKey, StringComparison.OrdinalIgnoreCase))
                            return type;
                    }
                }
                // An eight-part key that does not match is rejected here and never tried against
                // the other formats.
                return null;
            }
            else if (parts.Length == 6)
            {
                // 带类型前缀的旧版授权码
                string prefixPart = parts[1];
                if (prefixPart.Length == 1)
                {
                    VipType? type = GetVipTypeFromPrefix(prefixPart[0]);
                    if (type.HasValue)
                    {
                        // Six parts are the header, the type letter and four groups, as produced
                        // by GenerateOldTypeKey.
                        string expected = GenerateOldTypeKey(machineCode, type.Value);
                        if (string.Equals(expected, trimmedKey, StringComparison.OrdinalIgnoreCase))
                            return type;
                    }
                }
                return null;
            }
            else if (parts.Length == 5)
            {
                // 旧版本授权码，无类型前缀，视为终身授权
                string expected = GenerateOldExpectedKey(machineCode);
                // Old untyped keys map to Lifetime.
                if (string.Equals(expected, trimmedKey, StringComparison.OrdinalIgnoreCase))
                    return VipType.Lifetime;
            }

            // Any other part count, and a five-part key that did not match.
            return null;
        }

        /// <summary>生成旧版本类型授权码（向后兼容）</summary>
        public static string GenerateOldTypeKey(string machineCode, VipType type)
        {
            // MD5 of the machine code, the prefix and the first salt, in that order, which differs
            // from the SHA-256 input order. The result is the header, the prefix and four groups.
            try
            {
                char prefix = GetTypePrefix(type);
                string rawStr = machineCode + prefix + SecretSalt;
                using (MD5 md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(rawStr));
                    string hex = BitConverter.ToString(hash).Replace("-", "");
                    string key = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" +
                                 hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
                    return "DRARENO-" + prefix + "-" + key;
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>判断授权码是否为旧格式（5/6段）</summary>
        private static bool IsOldFormatKey(string key)
        {
            // Counts parts only and checks no hash. GetSavedActivationType uses it to infer
            // Lifetime when no type letter was saved.
            if (string.IsNullOrEmpty(key)) return false;
            string[] parts = key.Trim().Split('-');
            return parts.Length == 5 || parts.Length == 6;
        }

        /// <summary>保存激活状态（保存类型+激活时间）</summary>
        public static void SaveActivation(string key, VipType type)
        {
            // The key is stored as given; IsActivated re-validates it against this machine on
            // every call. The current local time becomes the start of the expiry period, so saving
            // again restarts that period.
            try
            {
                using (var subKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    subKey.SetValue(ActivationKeyName, key);
                    subKey.SetValue(ActivationTypeName, GetTypePrefix(type).ToString());
                    // GetActivationTime reads this text back with DateTime.TryParse.
                    subKey.SetValue(ActivationTimeName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            catch { }
        }

        /// <summary>获取保存的VIP类型</summary>
        public static VipType? GetSavedActivationType()
        {
            // Maps a saved one-letter type through GetVipTypeFromPrefix. With no type value, a
            // saved key of five or six parts is taken as Lifetime. It reads stored values only;
            // whether the key is valid is decided separately by IsActivated.
            try
            {
                using (var subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    string prefix = subKey?.GetValue(ActivationTypeName)?.ToString() ?? "";
                    // A single unknown letter returns null here without falling through to
                    // key-based inference.
                    if (prefix.Length == 1)
                        return GetVipTypeFromPrefix(prefix[0]);
                }

                // 如果没有保存类型前缀信息，尝试根据授权码判断
                // 5/6段旧格式 → 视为终身授权
                if (IsOldFormatKey(GetSavedKey()))
                    return VipType.Lifetime;
            }
            catch { }
            return null;
        }

        /// <summary>获取激活时间</summary>
        public static DateTime? GetActivationTime()
        {
            try
            {
                using (var subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    string timeStr = subKey?.GetValue(ActivationTimeName)?.ToString() ?? "";
                    DateTime parsed;
                    // TryParse uses the current culture. Missing or unparsable text yields null.
                    if (DateTime.TryParse(timeStr, out parsed))
                        return parsed;
                }
            }
            catch { }
            return null;
        }

        /// <summary>计算到期时间</summary>
        public static DateTime? GetExpirationTime()
        {
            // Lifetime returns DateTime.MaxValue, Monthly adds one calendar month and Yearly adds
            // one year to the saved activation time. AddMonths clamps to the end of a shorter
            // month, so activating on the 31st before a 30-day month expires on the 30th.
            var type = GetSavedActivationType();
            if (type == null) return null;

            if (type == VipType.Lifetime)
                return DateTime.MaxValue; // 永不过期

            var activationTime = GetActivationTime();
            // Monthly and Yearly need a saved time. Without one the result is null, which
            // IsExpired treats as not expired.
            if (activationTime == null) return null;

            switch (type)
            {
                case VipType.Monthly:
                    return activationTime.Value.AddMonths(1);
                case VipType.Yearly:
                    return activationTime.Value.AddYears(1);
                default:
                    return null;
            }
        }

        /// <summary>
        /// 生成所有可能的机器码候选值
        /// 从系统盘到物理盘、卷序列号逐级尝试
        /// </summary>
        private static System.Collections.Generic.List<string> GenerateMachineCodeCandidates()
        {
            // Every candidate shares the same CPU and board parts. There is one candidate per
            // distinct disk identifier found, tried in the order system disk, first physical
            // drive, then volume serial, so there are at most three. If none is found, the
            // placeholder disk part matches GenerateMachineCode's last fallback. If an exception
            // escapes, the list holds GenerateMachineCode's single result instead.
            var candidates = new System.Collections.Generic.List<string>();
            try
            {
                string header = "DRARENO";
                string cpuId = GetCpuId();
                string mbInfo = GetMotherboardInfo();

                // 收集硬盘相关信息（多种来源，去重）
                var diskParts = new System.Collections.Generic.List<string>();

                // 尝试1：系统盘序列号
                string sysDisk = GetSystemDiskSerial();
                if (!string.IsNullOrEmpty(sysDisk)) diskParts.Add(sysDisk);

                // 尝试2：第一个物理盘序列号
                string firstDisk = GetFirstDiskSerial();
                if (!string.IsNullOrEmpty(firstDisk) && !diskParts.Contains(firstDisk))
                    diskParts.Add(firstDisk);

                // 尝试3：卷序列号（C:）
                try
                {
                    string volSerial = GetVolumeSerial("C");
                    if (volSerial != "00000000" && !diskParts.Contains(volSerial))
                        diskParts.Add(volSerial);
                }
                catch { }

                // 如果全部获取失败，用固定值
                if (diskParts.Count == 0) diskParts.Add("UNKNOWN_DISK");

                // For example, system disk "S1", first drive "S1" and volume "0A0B0C0D" give two
                // candidates, ending in /S1 and /0A0B0C0D.
                foreach (string disk in diskParts)
                    candidates.Add(header + "/" + cpuId + "/" + mbInfo + "/" + disk);
            }
            catch
            {
                candidates.Add(GenerateMachineCode());
            }
            return candidates;
        }

        /// <summary>
        /// 检查是否已激活（使用多机器码候选匹配，兼容旧机器码）
        /// 步骤：对每个候选机器码生成的授权码与保存的授权码比对
        /// </summary>
        public static bool IsActivated()
        {
            // True when the saved key validates against any candidate in any of the three formats.
            // It ignores expiry and the saved type letter. Every call re-runs the WMI queries.
            try
            {
                string savedKey = GetSavedKey();
                if (string.IsNullOrEmpty(savedKey))
                    return false;

                var candidates = GenerateMachineCodeCandidates();
                foreach (string machineCode in candidates)
                {
                    VipType? type = ValidateKey(machineCode, savedKey);
                    if (type != null)
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 检查激活是否已过期
        /// 未激活或无法确定到期时间时返回 false
        /// </summary>
        public static bool IsExpired()
        {
            // A not-activated state is never reported as expired. Lifetime's MaxValue can never be
            // passed, and the comparison uses local time.
            if (!IsActivated())
                return false; // 未激活时不会单独报过期

            var expirationTime = GetExpirationTime();
            if (expirationTime == null)
                return false; // 无法确定时视为未过期

            return DateTime.Now > expirationTime.Value;
        }

        /// <summary>获取当前VIP类型</summary>
        public static VipType? GetCurrentVipType()
        {
            // Reads the registry only and does not call IsActivated.
            return GetSavedActivationType();
        }

        /// <summary>格式化时间显示</summary>
        public static string GetActivationTimeText()
        {
            var activationTime = GetActivationTime();
            if (activationTime == null) return "未知";
            return activationTime.Value.ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>获取有效期显示文本</summary>
        public static string GetExpiryTimeText()
        {
            var type = GetSavedActivationType();
            // Lifetime is shown with a fixed display date instead of formatting MaxValue.
            if (type == VipType.Lifetime) return "2099-12-31";

            var expirationTime = GetExpirationTime();
            if (expirationTime == null) return "未知";
            return expirationTime.Value.ToString("yyyy-MM-dd");
        }

        /// <summary>获取完整的授权状态显示</summary>
        public static string GetExpirationStatusText()
        {
            // An eight-part key saved without a type letter gives a null type. In that case the
            // generic activated label is shown.
            if (!IsActivated()) return "未激活";

            var type = GetSavedActivationType();
            var activationTime = GetActivationTime();
            var expirationTime = GetExpirationTime();

            string typeName = type != null ? GetVipTypeDisplayName(type.Value) : "已激活";
            string actText = activationTime != null ? activationTime.Value.ToString("yyyy-MM-dd HH:mm") : "未知";

            if (type == VipType.Lifetime)
                return typeName + " | 激活时间: " + actText + " | 到期时间: 2099-12-31";

            string expText = expirationTime != null ? expirationTime.Value.ToString("yyyy-MM-dd") : "未知";
            IsExpired();
            return typeName + " | 激活时间: " + actText + " | 到期时间: " + expText;
        }

        /// <summary>获取已保存的授权码</summary>
        public static string GetSavedKey()
        {
            // Returns an empty string when the subkey or the value is missing or the read fails.
            // IsActivated treats empty as not activated.
            try
            {
                using (var subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    return subKey?.GetValue(ActivationKeyName)?.ToString() ?? "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>删除激活记录</summary>
        public static void DeleteActivation()
        {
            try
            {
                // Opened writable. The false argument keeps DeleteValue from throwing when a value
                // is already absent.
                using (var subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath, true))
                {
                    if (subKey != null)
                    {
                        subKey.DeleteValue(ActivationKeyName, false);
                        subKey.DeleteValue(ActivationTypeName, false);
                        subKey.DeleteValue(ActivationTimeName, false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 生成更换设备码
        /// 格式：机器码|更换设备|时间戳|SHA256校验(4)-MD5校验(6)-CRC32校验(8)
        /// </summary>
        public static string GenerateReplacementCode()
        {
            // Layout is machine code, marker, timestamp and checks, separated by '|'. The checks
            // are the first 4 hex characters of the SHA-256 of the machine code, hex characters 4
            // through 9 of the MD5 of the timestamp, and the CRC-32 of the machine code plus the
            // timestamp. Uses the single GenerateMachineCode value, not the candidate list.
            try
            {
                string machineCode = GenerateMachineCode();
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // 生成 SHA256 校验码（前4位）
                string sha256Check = ComputeSHA256(machineCode).Substring(0, 4).ToUpper();
                // 生成 MD5 校验码（6位）
                string md5Check = ComputeMD5(timestamp).Substring(4, 6).ToUpper();
                // 生成 CRC32 校验码（4字节）
                uint crc32 = ComputeCRC32(machineCode + timestamp);
                // Pads the CRC to eight uppercase hex digits.
                string crc32Check = crc32.ToString("X8");

                // 组合替换设备码
                string replacementCode = machineCode + "|更换设备|" + timestamp + "|" + sha256Check + "-" + md5Check + "-" + crc32Check;

                return replacementCode;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 验证更换设备码
        /// </summary>
        public static bool ValidateReplacementCode(string code)
        {
            // Needs exactly four '|' parts and the marker text. It then recomputes the three
            // checks from the embedded machine code and timestamp and compares them in uppercase.
            // Nothing is compared against the current machine or the current time.
            try
            {
                if (string.IsNullOrEmpty(code)) return false;

                string[] parts = code.Split('|');
                if (parts.Length != 4) return false;

                string machineCode = parts[0];
                string marker = parts[1];
                string timestamp = parts[2];
                string checkCode = parts[3];

                // 检查标识
                if (marker != "更换设备") return false;

                // 验证校验码格式
                string[] checkParts = checkCode.Split('-');
                // The check part must split into exactly three dash-separated pieces.
                if (checkParts.Length != 3) return false;

                // 重新计算校验码
                string sha256Check = ComputeSHA256(machineCode).Substring(0, 4).ToUpper();
                string md5Check = ComputeMD5(timestamp).Substring(4, 6).ToUpper();
                uint crc32 = ComputeCRC32(machineCode + timestamp);
                string crc32Check = crc32.ToString("X8");

                // 比较校验码
                return checkParts[0].ToUpper() == sha256Check &&
                       checkParts[1].ToUpper() == md5Check &&
                       checkParts[2].ToUpper() == crc32Check;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>SHA256 哈希计算</summary>
        private static string ComputeSHA256(string input)
        {
            // Uppercase hex with no separators, 64 characters long.
            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        /// <summary>MD5 哈希计算</summary>
        private static string ComputeMD5(string input)
        {
            // Uppercase hex with no separators, 32 characters long, so Substring(4, 6) stays in
            // range.
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        /// <summary>CRC32 计算</summary>
        private static uint ComputeCRC32(string input)
        {
            // Bitwise reflected CRC-32 without a lookup table, using polynomial 0xEDB88320, an
            // all-ones start and a final inversion. This is the common zip CRC-32, which maps
            // "123456789" to 0xCBF43926.
            byte[] data = Encoding.UTF8.GetBytes(input);
            uint crc = 0xFFFFFFFF;

            for (int i = 0; i < data.Length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    crc = (crc >> 1) ^ (uint)((crc & 1) != 0 ? 0xEDB88320 : 0);
                }
            }

            return ~crc;
        }
    }
}
