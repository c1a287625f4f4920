/*
 * Binds activation keys to a fingerprint of the current Windows machine and keeps activation state
 * in the current user's registry. GenerateMachineCode joins a fixed prefix with CPU, motherboard
 * and disk identifiers read through WMI and the Win32 volume API, each with its own chain of
 * fallbacks. Keys are hashes of that code plus a membership letter and constant salts, written as
 * dash-separated hex groups, and ValidateKey tells three layouts apart by their dash count.
 * SaveActivation writes key, type letter and time. IsActivated re-checks the stored key against
 * several candidate machine codes, and the expiry helpers derive dates from the stored type and
 * time. A separate replacement code carries the machine code and a timestamp together with three
 * checksums computed from them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Management;
using System.Security.Cryptography;

namespace AlmeRia
{
    /// <summary>
    /// 授权管理器 - 处理激活码生成、验证等
    /// </summary>
    public static class LicenseManager
    {
        // 存储密钥的注册表位置
        private const string RegistryPath = @"SOFTWARE\RENRIFENTools";
        /// <summary>
        /// Value names under the registry path: the key as entered, the one-letter type from
        /// GetTypePrefix, and the local activation time as yyyy-MM-dd HH:mm:ss. SaveActivation
        /// writes all three and DeleteActivation removes all three.
        /// </summary>
        private const string ActivationKeyName = "ActivationKey";
        private const string ActivationTypeName = "ActivationType";
        private const string ActivationTimeName = "ActivationTime";

        // 加密盐值 - 不要修改！
        private const string SecretSalt = "SECRET_SALT_PLACEHOLDER";
        /// <summary>
        /// Both salts feed GenerateExpectedKey, and the first alone feeds the two MD5 layouts.
        /// Changing either value makes every key already issued under the matching layout fail
        /// validation.
        /// </summary>
        private const string SecretSalt2 = "SECRET_SALT2_PLACEHOLDER";

        /// <summary>
        /// 获取卷信息（用于读取卷序列号）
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

        /// <summary>
        /// 获取激活码前缀（用于区分会员类型）
        /// </summary>
        public static char GetTypePrefix(VipType type)
        {
            // Enum values outside the three known ones fall back to 'L', so the prefix written
            // into a key or the registry can always be mapped back by GetVipTypeFromPrefix.
            switch (type)
            {
                case VipType.Monthly:
                    return 'M';
                case VipType.Yearly:
                    return 'Y';
                case VipType.Lifetime:
                    return 'L';
                default:
                    return 'L';
            }
        }

        /// <summary>
        /// 从激活码前缀获取会员类型
        /// </summary>
        public static VipType? GetVipTypeFromPrefix(char prefix)
        {
            // Case-insensitive, so 'm' and 'M' both give Monthly. Any other character returns
            // null, which ValidateKey treats as an invalid key and GetSavedActivationType passes
            // straight through.
            switch (char.ToUpper(prefix))
            {
                case 'M':
                    return VipType.Monthly;
                case 'Y':
                    return VipType.Yearly;
                case 'L':
                    return VipType.Lifetime;
                default:
                    return null;
            }
        }

        /// <summary>
        /// 获取会员类型的显示名称
        /// </summary>
        public static string GetVipTypeDisplayName(VipType type)
        {
            // Used for the label in GetExpirationStatusText; enum values outside the three known
            // ones show as 未知.
            switch (type)
            {
                case VipType.Monthly:
                    return "月度尊享会员（月卡）";
                case VipType.Yearly:
                    return "年度尊享会员（年卡）";
                case VipType.Lifetime:
                    return "长效尊享会员";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// 获取机器指纹 - 基于硬件信息（支持虚拟机和真实机器）
        /// </summary>
        public static string GenerateMachineCode()
        {
            // Any exception replaces the whole fingerprint with a fixed error string, and that
            // string will not match keys generated for a normal machine code.
            try
            {
                // Parts are joined with '/' as prefix/cpu/board/disk.
                // GenerateMachineCodeCandidates builds the same layout, so both must change
                // together or stored keys stop validating.
                string prefix = "DZYTOOLS";

                // 获取CPU序列号（虚拟机也可能支持）
                string cpuId = GetCpuId();

                // 获取主板信息（虚拟机通常会分配）
                string boardInfo = GetMotherboardInfo();

                // 获取系统盘盘符+磁盘序列号（最稳定，推荐首选）
                string diskSerial = GetDiskSerial();

                // 组合机器码
                return $"{prefix}/{cpuId}/{boardInfo}/{diskSerial}";
            }
            catch
            {
                return "ERROR-GET-MACHINE-CODE";
            }
        }

        /// <summary>
        /// 获取CPU序列号（优先使用ProcessorId，回退到其他方式）
        /// </summary>
        private static string GetCpuId()
        {
            // Tries three sources in order: the first non-empty ProcessorId, then a space-free
            // processor name of at most 20 characters followed by the core count, then the logical
            // processor count. WMI errors in a stage are swallowed so the next stage runs.
            try
            {
                // 优先尝试获取 ProcessorId
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // With several processors, the first one WMI enumerates that has a
                        // non-empty ID decides the result.
                        string cpuId = obj["ProcessorId"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(cpuId))
                        {
                            return cpuId;
                        }
                    }
                }
            }
            catch { }

            // 备用方案：使用 CPU 型号 + 核心数
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,NumberOfCores FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string name = obj["Name"]?.ToString()?.Trim()?.Replace(" ", "")?.Substring(0, Math.Min(20, obj["Name"].ToString().Length));
                        // If the core count is null it is appended as nothing, leaving only the
                        // name.
                        string cores = obj["NumberOfCores"]?.ToString();
                        if (!string.IsNullOrEmpty(name))
                        {
                            return name + cores;
                        }
                    }
                }
            }
            catch { }

            // 最后方案：使用处理器数量
            return Environment.ProcessorCount.ToString();
        }

        /// <summary>
        /// 获取主板信息（序列号+UUID，虚拟机兼容）
        /// </summary>
        private static string GetMotherboardInfo()
        {
            // Reads both the baseboard serial and the system UUID and joins whichever are
            // non-empty: serial S1 and UUID U1 give S1_U1, only S1 gives S1, and only U1 gives U1.
            // With neither, or on any WMI error, the computer name is used instead.
            try
            {
                string serialNumber = "";
                string systemUuid = "";

                // 获取主板序列号
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // The ?. chain can leave null here; the IsNullOrEmpty checks below treat
                        // null the same as empty.
                        serialNumber = obj["SerialNumber"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(serialNumber))
                        {
                            break;
                        }
                    }
                }

                // 获取系统UUID（虚拟机通常有UUID，比序列号稳定）
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        systemUuid = obj["UUID"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(systemUuid))
                        {
                            break;
                        }
                    }
                }

                // 优先使用UUID（虚拟机兼容性更好）
                if (!string.IsNullOrEmpty(serialNumber) && !string.IsNullOrEmpty(systemUuid))
                {
                    return serialNumber + "_" + systemUuid;
                }
                else if (!string.IsNullOrEmpty(serialNumber))
                {
                    return serialNumber;
                }
                else if (!string.IsNullOrEmpty(systemUuid))
                {
                    return systemUuid;
                }
            }
            catch { }

            // 备用方案：使用计算机名
            return Environment.MachineName;
        }

        /// <summary>
        /// 获取系统盘（C盘）的磁盘序列号 - 最稳定的设备标识
        /// </summary>
        private static string GetSystemDiskSerial()
        {
            // Follows two WMI associations: from logical disk C: to its partitions, then from each
            // partition to its physical drive. It returns the first non-empty drive serial. No
            // match or any WMI error gives an empty string, which GetDiskSerial reads as a signal
            // to try the next source.
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='C:'} " +
                    "WHERE AssocClass=Win32_LogicalDiskToPartition"))
                {
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        string deviceId = drive["DeviceID"]?.ToString();
                        if (!string.IsNullOrEmpty(deviceId))
                        {
                            using (ManagementObjectSearcher partitionSearcher = new ManagementObjectSearcher(
                                "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + deviceId + "'} " +
                                "WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                            {
                                foreach (ManagementObject diskDrive in partitionSearcher.Get())
                                {
                                    string serial = diskDrive["SerialNumber"]?.ToString()?.Trim();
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
        /// 获取第一个物理磁盘的序列号（备用方案）
        /// </summary>
        private static string GetFirstDiskSerial()
        {
            // Returns the serial of the first physical drive WMI lists with a non-empty serial,
            // which need not be the system disk; an empty string means none was found.
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT SerialNumber FROM Win32_DiskDrive"))
                {
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        string serial = drive["SerialNumber"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(serial))
                        {
                            return serial;
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// 获取磁盘序列号（稳定：C盘磁盘 > 第一个物理磁盘 > 卷序列号）
        /// </summary>
        private static string GetDiskSerial()
        {
            // 方案1: 优先使用系统盘（C盘）的磁盘序列号 - 最稳定，重启后不变
            string systemSerial = GetSystemDiskSerial();
            // The order of sources here matches GenerateMachineCodeCandidates, so its first
            // candidate equals this result as long as the hardware reads give the same values.
            // Here only the first source that yields a value is used.
            if (!string.IsNullOrEmpty(systemSerial))
            {
                return systemSerial;
            }

            // 方案2: 使用第一个物理磁盘序列号
            string firstSerial = GetFirstDiskSerial();
            if (!string.IsNullOrEmpty(firstSerial))
            {
                return firstSerial;
            }

            // 方案3: 使用卷序列号（最后备用）
            try
            {
                string volumeSerial = GetVolumeSerial("C");
                // A genuine volume serial of zero formats the same as the failure value, so it is
                // skipped like a failure and falls through to UNKNOWN_DISK.
                if (volumeSerial != "00000000")
                {
                    return volumeSerial;
                }
            }
            catch { }

            // Every machine with no readable disk identifier shares this constant as its last
            // fingerprint component.
            return "UNKNOWN_DISK";
        }

        /// <summary>
        /// 获取卷序列号 - 某些虚拟机返回0，使用备用方案
        /// </summary>
        private static string GetVolumeSerial(string driveLetter)
        {
            // The name and file-system buffers are passed as null with size 0 because only the
            // serial number is read.
            uint serialNumber = 0;
            uint maxComponentLength = 0;
            uint fileSystemFlags = 0;

            if (GetVolumeInformation(
                driveLetter + ":\\", 
                null, 
                0, 
                ref serialNumber, 
                ref maxComponentLength, 
                ref fileSystemFlags, 
                null, 
                0))
            {
                // Eight uppercase hex digits with leading zeros, e.g. 0x00A1B2C3 becomes 00A1B2C3.
                return serialNumber.ToString("X8");
            }
            
            // 如果获取失败，返回全零
            return "00000000";
        }

        /// <summary>
        /// 根据会员类型生成激活码 - 新版（带类型前缀）
        /// 格式: DZYTOOLS-{类型}-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX（8部分）
        /// </summary>
        public static string GenerateExpectedKey(string machineCode, VipType type)
        {
            try
            {
                char prefix = GetTypePrefix(type);
                // The hash input is salt, machine code, type letter and second salt concatenated
                // in that order and encoded as UTF-8. Changing the order or the letter changes
                // every key.
                string data = SecretSalt + machineCode + prefix + SecretSalt2;
                
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(data));
                    // SHA-256 gives 32 bytes, which is 64 uppercase hex characters once
                    // BitConverter's dashes are removed. Only the first 24 are used, as six groups
                    // of 4. A key is therefore DZYTOOLS-M followed by six -XXXX groups: 40
                    // characters and 8 dash-separated parts.
                    string hashHex = BitConverter.ToString(hashBytes).Replace("-", "");
                    
                    string p1 = hashHex.Substring(0, 4);
                    string p2 = hashHex.Substring(4, 4);
                    string p3 = hashHex.Substring(8, 4);
                    string p4 = hashHex.Substring(12, 4);
                    string p5 = hashHex.Substring(16, 4);
                    string p6 = hashHex.Substring(20, 4);
                    
                    return $"DZYTOOLS-{prefix}-{p1}-{p2}-{p3}-{p4}-{p5}-{p6}";
                }
            }
            catch
            {
                // An empty result cannot equal ValidateKey's input, which is at least 12
                // characters long, so a failure here rejects the key.
                return "";
            }
        }

        /// <summary>
        /// 生成旧版激活码（用于向后兼容）
        /// </summary>
        public static string GenerateOldExpectedKey(string machineCode)
        {
            try
            {
                // Legacy untyped layout: MD5 of the machine code followed by the first salt. Its
                // 16 bytes give 32 hex characters, and the first 16 form four groups, e.g.
                // DZYTOOLS-XXXX-XXXX-XXXX-XXXX, 28 characters and 5 parts.
                string data = machineCode + SecretSalt;
                
                using (MD5 md5 = MD5.Create())
                {
                    byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(data));
                    string hashHex = BitConverter.ToString(hashBytes).Replace("-", "");
                    
                    string p1 = hashHex.Substring(0, 4);
                    string p2 = hashHex.Substring(4, 4);
                    string p3 = hashHex.Substring(8, 4);
                    string p4 = hashHex.Substring(12, 4);
                    
                    return $"DZYTOOLS-{p1}-{p2}-{p3}-{p4}";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 验证激活码 - 返回会员类型（null表示无效）
        /// </summary>
        public static VipType? ValidateKey(string machineCode, string inputKey)
        {
            // Dispatches on the number of '-' separated parts: 8 is the current typed layout, 6
            // the older typed MD5 layout and 5 the untyped MD5 layout. In each branch the expected
            // key is regenerated from the machine code and compared with the whole input, so that
            // comparison checks the leading text and the hex groups.
            if (string.IsNullOrEmpty(machineCode) || string.IsNullOrEmpty(inputKey))
                return null;

            // Trimming and upper-casing let a pasted key with surrounding spaces or lower-case hex
            // still match the uppercase hex produced by BitConverter.
            string normalizedInput = inputKey.Trim().ToUpper();
            
            // 检查激活码格式（新版）
            if (normalizedInput.Length < 12)
                return null;
            
            string[] parts = normalizedInput.Split('-');
            
            if (parts.Length == 8)
            {
                // 新版激活码（8部分）：DZYTOOLS-M-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX
                string prefixPart = parts[1];
                // The type letter is taken from the input itself. A part longer than one
                // character, or an unknown letter, rejects the key before any hashing.
                if (prefixPart.Length == 1)
                {
                    var type = GetVipTypeFromPrefix(prefixPart[0]);
                    if (type != null)
                    {
                        string expectedFullKey = GenerateExpectedKey(machineCode, type.Value);
                        if (string.Equals(expectedFullKey, normalizedInput, StringComparison.OrdinalIgnoreCase))
                        {
                            return type;
                        }
                    }
                }
            }
            else if (parts.Length == 6)
            {
                // 兼容旧版6段激活码（DZYTOOLS-M-XXXX-XXXX-XXXX-XXXX）
                string prefixPart = parts[1];
                if (prefixPart.Length == 1)
                {
                    var type = GetVipTypeFromPrefix(prefixPart[0]);
                    if (type != null)
                    {
                        // Regenerated with the MD5 layout, which leaves out the second salt, so a
                        // 6-part key matches only when it was produced by GenerateOldTypeKey.
                        string expectedKey = GenerateOldTypeKey(machineCode, type.Value);
                        if (string.Equals(expectedKey, normalizedInput, StringComparison.OrdinalIgnoreCase))
                        {
                            return type;
                        }
                    }
                }
            }
            else if (parts.Length == 5)
            {
                // 兼容旧版激活码（无类型，默认为长效会员）
                string expectedKey = GenerateOldExpectedKey(machineCode);
                // Untyped legacy keys carry no letter, so a match is reported as Lifetime.
                if (string.Equals(expectedKey, normalizedInput, StringComparison.OrdinalIgnoreCase))
                {
                    return VipType.Lifetime;  // 旧版默认为长效会员
                }
            }

            // Reached for any other part count and for a failed comparison in the chosen branch.
            return null;
        }

        /// <summary>
        /// 生成带类型的旧版激活码（用于兼容，不包含盐值2）
        /// </summary>
        public static string GenerateOldTypeKey(string machineCode, VipType type)
        {
            try
            {
                char prefix = GetTypePrefix(type);
                // Uses the same letter-in-hash idea as GenerateExpectedKey, but hashes only the
                // machine code, the letter and the first salt with MD5. It keeps four groups:
                // DZYTOOLS-M-XXXX-XXXX-XXXX-XXXX, 30 characters and 6 parts.
                string data = machineCode + prefix + SecretSalt;
                
                using (MD5 md5 = MD5.Create())
                {
                    byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(data));
                    string hashHex = BitConverter.ToString(hashBytes).Replace("-", "");
                    
                    string p1 = hashHex.Substring(0, 4);
                    string p2 = hashHex.Substring(4, 4);
                    string p3 = hashHex.Substring(8, 4);
                    string p4 = hashHex.Substring(12, 4);
                    
                    return $"DZYTOOLS-{prefix}-{p1}-{p2}-{p3}-{p4}";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 检查激活码格式是否为旧版
        /// </summary>
        private static bool IsOldFormatKey(string key)
        {
            // Looks only at the part count, not the contents, so any string with 4 or 5 dashes
            // counts as old format. GetSavedActivationType consults it only when no one-letter
            // type is stored.
            if (string.IsNullOrEmpty(key)) return false;
            string[] parts = key.Trim().Split('-');
            return parts.Length == 5 || parts.Length == 6;
        }

        /// <summary>
        /// 保存已激活状态（含会员类型）
        /// </summary>
        public static void SaveActivation(string key, VipType type)
        {
            try
            {
                // CreateSubKey opens the key or creates it under HKEY_CURRENT_USER, so activation
                // is stored per Windows user. Registry errors are swallowed, and the caller gets
                // no signal that nothing was saved.
                using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    regKey.SetValue(ActivationKeyName, key);
                    // The type is stored as its one-letter prefix so that GetSavedActivationType
                    // can map it back through GetVipTypeFromPrefix.
                    regKey.SetValue(ActivationTypeName, GetTypePrefix(type).ToString());
                    // Stored in local time, not UTC. GetActivationTime parses this text back, and
                    // expiry dates are computed from it.
                    regKey.SetValue(ActivationTimeName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            catch { }
        }

        /// <summary>
        /// 获取已保存的会员类型
        /// </summary>
        public static VipType? GetSavedActivationType()
        {
            // A stored value of exactly one character always decides the result, even when it maps
            // to null. Only when the value is missing or has another length does the saved key's
            // dash count decide, and 5- or 6-part keys are then reported as Lifetime.
            try
            {
                // OpenSubKey returns null when the key is absent, and the ?. chain turns that into
                // an empty string.
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    string typeStr = regKey?.GetValue(ActivationTypeName)?.ToString() ?? "";
                    if (typeStr.Length == 1)
                    {
                        return GetVipTypeFromPrefix(typeStr[0]);
                    }
                }
                
                // 检查旧版格式
                string savedKey = GetSavedKey();
                if (IsOldFormatKey(savedKey))
                {
                    return VipType.Lifetime;  // 旧版默认为长效会员
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 获取激活时间
        /// </summary>
        public static DateTime? GetActivationTime()
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    string timeStr = regKey?.GetValue(ActivationTimeName)?.ToString() ?? "";
                    // A missing or unparsable value gives null, which in turn makes
                    // GetExpirationTime return null for monthly and yearly memberships.
                    if (DateTime.TryParse(timeStr, out DateTime time))
                    {
                        return time;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 获取到期时间
        /// </summary>
        public static DateTime? GetExpirationTime()
        {
            // Works only from the stored type and time, not the key. Lifetime returns
            // DateTime.MaxValue, so later comparisons never pass it. Monthly adds one calendar
            // month and Yearly one year; AddMonths clamps to the month's length, so an activation
            // on January 31 expires on the last day of February.
            var type = GetSavedActivationType();
            if (type == null)
                return null;

            if (type.Value == VipType.Lifetime)
            {
                return DateTime.MaxValue;  // 长效会员无到期时间
            }

            DateTime? activationTime = GetActivationTime();
            if (activationTime == null)
                return null;

            // Lifetime has already returned above, so the default branch only covers enum values
            // outside the three known ones.
            switch (type.Value)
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
        /// 生成多个候选的机器码（包括不同磁盘序列的版本）
        /// </summary>
        private static List<string> GenerateMachineCodeCandidates()
        {
            // Builds one machine code per distinct disk identifier, so a stored key validates if
            // it was generated for any of them. For example, system disk serial A, first-disk
            // serial A and volume serial V give two candidates ending /A and /V, in that priority
            // order.
            List<string> candidates = new List<string>();
            
            try
            {
                string prefix = "DZYTOOLS";
                string cpuId = GetCpuId();
                string boardInfo = GetMotherboardInfo();

                // 获取所有可能的磁盘序列号
                List<string> diskSerials = new List<string>();
                
                // 优先级 1: 系统盘序列号
                string systemSerial = GetSystemDiskSerial();
                if (!string.IsNullOrEmpty(systemSerial))
                    diskSerials.Add(systemSerial);
                
                // 优先级 2: 第一个磁盘序列号
                string firstSerial = GetFirstDiskSerial();
                // Contains removes duplicates, so when the system disk and the first physical disk
                // report the same serial they yield a single candidate.
                if (!string.IsNullOrEmpty(firstSerial) && !diskSerials.Contains(firstSerial))
                    diskSerials.Add(firstSerial);
                
                // 优先级 3: 卷序列号
                try
                {
                    string volumeSerial = GetVolumeSerial("C");
                    if (volumeSerial != "00000000" && !diskSerials.Contains(volumeSerial))
                        diskSerials.Add(volumeSerial);
                }
                catch { }

                // 如果没有找到任何磁盘序列号，添加默认值
                if (diskSerials.Count == 0)
                    diskSerials.Add("UNKNOWN_DISK");

                // 为每个磁盘序列号生成机器码
                foreach (var diskSerial in diskSerials)
                {
                    // The CPU and board parts are read once and shared by every candidate; only
                    // the disk part differs.
                    string machineCode = $"{prefix}/{cpuId}/{boardInfo}/{diskSerial}";
                    candidates.Add(machineCode);
                }
            }
            catch
            {
                // 如果出错，返回默认机器码
                candidates.Add(GenerateMachineCode());
            }

            // The list is never empty: the disk list holds at least UNKNOWN_DISK, or the catch has
            // added one code.
            return candidates;
        }

        /// <summary>
        /// 检查是否已激活 - 支持硬件变化后自动恢复激活状态
        /// </summary>
        public static bool IsActivated()
        {
            // Each call runs all the WMI queries again. It checks only that the saved key matches
            // some candidate, and ignores expiry and the stored type letter.
            try
            {
                string savedKey = GetSavedKey();
                if (string.IsNullOrEmpty(savedKey))
                    return false;

                // 生成多个候选的机器码
                var candidates = GenerateMachineCodeCandidates();
                
                // 依次尝试每个候选机器码
                foreach (string machineCode in candidates)
                {
                    // The returned type is discarded; only whether any candidate matches matters.
                    var type = ValidateKey(machineCode, savedKey);
                    if (type != null)
                    {
                        return true;
                    }
                }

                // 所有候选都失败，激活状态失效
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 检查是否已过期
        /// </summary>
        public static bool IsExpired()
        {
            // Both "not activated" and "unknown expiry" report false, so callers need IsActivated
            // to tell a valid activation from no activation.
            if (!IsActivated())
                return false;  // 未激活的状态，过期概念不适用

            DateTime? expirationTime = GetExpirationTime();
            if (expirationTime == null)
                return false;  // 未知过期时间

            // Compares local time with the locally saved activation time. For Lifetime, the
            // MaxValue expiry makes this always false.
            return DateTime.Now > expirationTime.Value;
        }

        /// <summary>
        /// 获取当前会员类型
        /// </summary>
        public static VipType? GetCurrentVipType()
        {
            // Reads the stored letter without checking the key against this machine.
            return GetSavedActivationType();
        }

        /// <summary>
        /// 获取激活时间的格式化字符串
        /// </summary>
        public static string GetActivationTimeText()
        {
            // Formatted to minutes, dropping the seconds stored in the registry.
            DateTime? time = GetActivationTime();
            if (time == null)
                return "未知";
            return time.Value.ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>
        /// 获取到期时间的格式化字符串
        /// </summary>
        public static string GetExpiryTimeText()
        {
            var type = GetSavedActivationType();
            // Lifetime returns fixed text instead of formatting DateTime.MaxValue.
            if (type == VipType.Lifetime)
                return "2099-12-31";
            
            DateTime? time = GetExpirationTime();
            if (time == null)
                return "未知";
            return time.Value.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// 获取到期时间的文本描述
        /// </summary>
        public static string GetExpirationStatusText()
        {
            if (!IsActivated())
                return "未激活";
            
            var type = GetSavedActivationType();
            DateTime? activationTime = GetActivationTime();
            DateTime? expirationTime = GetExpirationTime();
            
            // The label falls back to 已激活 when neither a stored letter nor the saved key's format
            // yields a type.
            string typeName = type != null ? GetVipTypeDisplayName(type.Value) : "已激活";
            string startTime = activationTime != null ? activationTime.Value.ToString("yyyy-MM-dd HH:mm") : "未知";
            
            // Lifetime shows the same fixed expiry text as GetExpiryTimeText instead of the
            // MaxValue date.
            if (type == VipType.Lifetime)
            {
                return $"{typeName} | 激活时间: {startTime} | 到期时间: 2099-12-31";
            }
            
            string expireTime = expirationTime != null ? expirationTime.Value.ToString("yyyy-MM-dd") : "未知";
            
            return $"{typeName} | 激活时间: {startTime} | 到期时间: {expireTime}";
        }

        /// <summary>
        /// 从注册表获取保存的密钥
        /// </summary>
        public static string GetSavedKey()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    // A missing key, a missing value or a registry error all give an empty string,
                    // never null, and IsActivated treats that as not activated.
                    return key?.GetValue(ActivationKeyName)?.ToString() ?? "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 删除激活信息（退出激活）
        /// </summary>
        public static void DeleteActivation()
        {
            try
            {
                // Opened writable; if the key is absent there is nothing to delete. DeleteValue
                // with false does not throw for a missing value, and the subkey itself is kept.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(ActivationKeyName, false);
                        key.DeleteValue(ActivationTypeName, false);
                        key.DeleteValue(ActivationTimeName, false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 生成更换设备的临时码
        /// 结合机器指纹 + 当前时间戳
        /// </summary>
        public static string GenerateReplacementCode()
        {
            try
            {
                // The code is the machine code, the literal 更换设备 and the local time to the second,
                // joined by '|', followed by three checksums joined by '-'. These are the first 4
                // hex characters of SHA-256 of the machine code, 6 characters starting at index 4
                // of the MD5 hex of the time text, and the CRC-32 of machine code plus time text.
                string machineCode = GenerateMachineCode();
                // The time text contains '-' and ':' but no '|', so it stays one field when
                // ValidateReplacementCode splits on '|'.
                string nowStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                
                // 生成校验和（基于机器指纹）
                string checksum = ComputeSHA256(machineCode).Substring(0, 4).ToUpper();
                
                // 生成6位MD5作为时间验证（基于时间字符串）
                string timeChecksum = ComputeMD5(nowStr).Substring(4, 6).ToUpper();
                
                // 生成CRC32校验和（防止篡改）
                uint crc32 = ComputeCRC32(machineCode + nowStr);
                // X8 pads to eight hex digits, e.g. a CRC of 0x1234 becomes 00001234, so the third
                // checksum always has a fixed width.
                string crcStr = crc32.ToString("X8");
                
                // 临时码格式：{机器指纹}|更换设备|{时间}|{校验和}-{时间校验}-{CRC32}
                string tempCode = $"{machineCode}|更换设备|{nowStr}|{checksum}-{timeChecksum}-{crcStr}";
                
                return tempCode;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 验证更换设备临时码
        /// </summary>
        public static bool ValidateReplacementCode(string code)
        {
            try
            {
                if (string.IsNullOrEmpty(code))
                    return false;
                
                // Exactly four '|' fields are required, so a machine code that itself contained
                // '|' would split into more fields and be rejected.
                string[] parts = code.Split('|');
                if (parts.Length != 4)
                    return false;
                
                string machineCode = parts[0];
                string type = parts[1];
                string nowStr = parts[2];
                string checksums = parts[3];
                
                if (type != "更换设备")
                    return false;
                
                // The checksums are plain hex and contain no '-', so a well-formed code gives
                // exactly three parts here.
                string[] checksumParts = checksums.Split('-');
                if (checksumParts.Length != 3)
                    return false;
                
                // All three checksums are recomputed from the machine code and time text carried
                // inside the code, then compared after ToUpper. The carried time is not compared
                // with the current clock, and the machine code is not compared with this machine.
                string expectedChecksum = ComputeSHA256(machineCode).Substring(0, 4).ToUpper();
                string expectedTimeChecksum = ComputeMD5(nowStr).Substring(4, 6).ToUpper();
                uint expectedCrc = ComputeCRC32(machineCode + nowStr);
                string expectedCrcStr = expectedCrc.ToString("X8");
                
                return checksumParts[0].ToUpper() == expectedChecksum &&
                       checksumParts[1].ToUpper() == expectedTimeChecksum &&
                       checksumParts[2].ToUpper() == expectedCrcStr;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// 计算SHA256哈希
        /// </summary>
        private static string ComputeSHA256(string input)
        {
            // Returns 64 uppercase hex characters with the separators removed.
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                return BitConverter.ToString(hashBytes).Replace("-", "");
            }
        }
        
        /// <summary>
        /// 计算MD5哈希
        /// </summary>
        private static string ComputeMD5(string input)
        {
            // Returns 32 uppercase hex characters with the separators removed.
            using (MD5 md5 = MD5.Create())
            {
                byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                return BitConverter.ToString(hashBytes).Replace("-", "");
            }
        }
        
        /// <summary>
        /// 计算CRC32校验和
        /// </summary>
        private static uint ComputeCRC32(string input)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            // Standard reflected CRC-32. The register starts at all ones, and each byte is XORed
            // in and shifted right eight times, XORing 0xEDB88320 whenever the bit shifted out was
            // 1. The register is inverted at the end, so the ASCII string 123456789 gives
            // 0xCBF43926.
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < bytes.Length; i++)
            {
                crc ^= bytes[i];
                for (int j = 0; j < 8; j++)
                {
                    crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320 : 0);
                }
            }
            return ~crc;
        }
    }
}
