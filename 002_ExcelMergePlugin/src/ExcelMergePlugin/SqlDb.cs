/*
 * Turns a stored connection description into an ADO.NET connection for one of six database kinds,
 * and backs the connection dialog with connection tests and database listing. SqlDbFactory maps
 * the type to a driver class. For Access and CSV/TXT it picks an OLE DB provider by checking the
 * registry for ACE 16.0, ACE 12.0 and Jet 4.0, in that order. For CSV/TXT it first has
 * CsvConnSettings write a schema.ini into the data folder, then rebuild the semicolon-separated
 * stored string as an OLE DB text-driver string. Once registered, SqlDriverAssemblyResolver
 * answers assembly-resolve events for a fixed set of driver dlls. It reuses an assembly already
 * loaded in the domain or reads the dll bytes from probe folders, caching results under a lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace ExcelMergePlugin
{
    internal static class SqlDbFactory
    {
        /// <summary>
        /// OLE DB provider ProgIDs. Both BuildOleDbProviderCandidates and ResolveTextProvider use
        /// them in the order declared here.
        /// </summary>
        private const string Ace16 = "Microsoft.ACE.OLEDB.16.0";
        private const string Ace12 = "Microsoft.ACE.OLEDB.12.0";
        private const string Jet4 = "Microsoft.Jet.OLEDB.4.0";

        /// <summary>
        /// Any enum value without a case here falls back to its enum member name.
        /// </summary>
        public static string DisplayName(SqlDbType t)
        {
            switch (t)
            {
                case SqlDbType.SQLite: return "SQLite";
                case SqlDbType.MySQL: return "MySQL";
                case SqlDbType.SQLServer: return "SQL Server";
                case SqlDbType.Oracle: return "Oracle";
                case SqlDbType.Access: return "Access";
                case SqlDbType.CsvTxt: return "CSV|TXT";
                default: return t.ToString();
            }
        }

        /// <summary>
        /// Returns a new, unopened connection, and the caller owns and disposes it. The Access
        /// branch adds a Provider only when the string has none. The CSV/TXT branch treats the
        /// built string as the stored key/value form and converts it for the text driver.
        /// </summary>
        public static IDbConnection Create(SqlConnInfo info)
        {
            string cs = SqlConnStore.BuildConnectionString(info);
            switch (info.DbType)
            {
                case SqlDbType.SQLite:
                    return new SQLiteConnection(cs);
                case SqlDbType.MySQL:
                    return new MySqlConnector.MySqlConnection(cs);
                case SqlDbType.SQLServer:
                    return new System.Data.SqlClient.SqlConnection(cs);
                case SqlDbType.Oracle:
                    return new Oracle.ManagedDataAccess.Client.OracleConnection(cs);
                case SqlDbType.Access:
                    return new System.Data.OleDb.OleDbConnection(EnsureAccessProvider(cs));
                case SqlDbType.CsvTxt:
                    // The schema.ini must be in place before the text driver reads the folder,
                    // because the delimiter is only passed to the driver through that file. The
                    // call does nothing if the folder is missing or the file already exists.
                    CsvConnSettings.EnsureSchemaIni(cs);
                    return new System.Data.OleDb.OleDbConnection(
                        CsvConnSettings.BuildOleDbConnectionString(cs, ResolveTextProvider()));
                default:
                    // Unknown types throw instead of returning null, so callers always get a
                    // usable object or an exception.
                    throw new NotSupportedException("不支持的数据库类型: " + info.DbType);
            }
        }

        /// <summary>
        /// Opens and immediately closes a connection. Returns null on success and a readable
        /// message on failure, and any exception is caught and turned into its message. CSV/TXT
        /// reads info.ConnectionString directly, while the other types go through
        /// SqlConnStore.BuildConnectionString.
        /// </summary>
        public static string Test(SqlConnInfo info)
        {
            try
            {
                if (info.DbType == SqlDbType.CsvTxt)
                {
                    Dictionary<string, string> cs = CsvConnSettings.Parse(info.ConnectionString);
                    string folder = cs.ValueOrDefault("Data Source");
                    // A missing folder is reported before any provider is tried, so the message
                    // names the folder instead of a driver error.
                    if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder))
                        return "文件夹不存在：" + folder;
                    Exception last = null;
                    // Tries each registered provider in priority order and returns on the first
                    // that opens. The candidate list always has at least one entry, so reaching
                    // the message below means every attempt threw and last is set.
                    foreach (string provider in BuildOleDbProviderCandidates())
                    {
                        try
                        {
                            // Inside the loop, only the first call can write the file. Later calls
                            // find schema.ini already present and return early.
                            CsvConnSettings.EnsureSchemaIni(info.ConnectionString);
                            using (System.Data.OleDb.OleDbConnection c =
                                new System.Data.OleDb.OleDbConnection(
                                    CsvConnSettings.BuildOleDbConnectionString(info.ConnectionString, provider)))
                            {
                                c.Open();
                            }
                            return null;
                        }
                        catch (Exception ex)
                        {
                            last = ex;
                        }
                    }
                    // The detail comes from the last provider tried, which is the lowest-priority
                    // registered one.
                    return "CSV|TXT 连接失败（ACE 16.0 / 12.0 / Jet 4.0 文本驱动均尝试过）。" +
                        "若提示\u201c未在本地计算机上注册 Microsoft.ACE.OLEDB.x.0 提供程序\u201d，" +
                        "请安装与 Excel/WPS 位数一致的 Microsoft Access Database Engine。" +
                        "详细错误：" + ExceptionHelper.Unwrap(last).Message;
                }
                string acsCs = SqlConnStore.BuildConnectionString(info);
                // This branch runs only for Access strings without a Provider key. With an
                // explicit provider, Access falls through to Create and the string is used
                // unchanged.
                if (info.DbType == SqlDbType.Access && acsCs.IndexOf("Provider=", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // 连接字符串里没指定 Provider 时，我们拼在前面一个，再用候选列表尝试
                    Exception last = null;
                    foreach (string provider in BuildOleDbProviderCandidates())
                    {
                        try
                        {
                            using (System.Data.OleDb.OleDbConnection c =
                                new System.Data.OleDb.OleDbConnection("Provider=" + provider + ";" + acsCs))
                            {
                                c.Open();
                            }
                            return null;
                        }
                        catch (Exception ex)
                        {
                            last = ex;
                        }
                    }
                    return "Access 连接失败（ACE 16.0 / 12.0 / Jet 4.0 均尝试过）。" +
                        "若提示\u201c未在本地计算机上注册 Microsoft.ACE.OLEDB.x.0 提供程序\u201d，" +
                        "请安装与 Excel/WPS 位数一致的 Microsoft Access Database Engine。" +
                        "详细错误：" + ExceptionHelper.Unwrap(last).Message;
                }
                // Covers SQLite, MySQL, SQL Server, Oracle, and Access with an explicit provider.
                using (IDbConnection c = Create(info)) { c.Open(); }
                return null;
            }
            catch (Exception ex)
            {
                return ExceptionHelper.Unwrap(ex).Message;
            }
        }

        /// <summary>
        /// Builds its own connection string from raw dialog fields instead of a SqlConnInfo.
        /// Returns null for types other than SQL Server and MySQL, and an empty list when the
        /// server lists nothing. Connection and query exceptions are not caught here, so they reach
        /// the caller. For SQL Server, port and charset are ignored.
        /// </summary>
        public static List<string> GetDatabases(
            SqlDbType type, string server, string port, string user, string pwd, bool windowsAuth, string charset)
        {
            var list = new List<string>();
            if (type == SqlDbType.SQLServer)
            {
                // Connects to master with an 8-second timeout, encryption off and the server
                // certificate trusted. This lets the list load before a target database is chosen.
                string cs = windowsAuth
                    ? "Data Source=" + server + ";Initial Catalog=master;Integrated Security=True;Encrypt=False;TrustServerCertificate=True;Connect Timeout=8;"
                    : "Data Source=" + server + ";Initial Catalog=master;User ID=" + user + ";Password=" + pwd + ";Encrypt=False;TrustServerCertificate=True;Connect Timeout=8;";
                using (var c = new System.Data.SqlClient.SqlConnection(cs))
                {
                    c.Open();
                    using (var cmd = c.CreateCommand())
                    {
                        // state=0 keeps only databases that are online, sorted by name.
                        cmd.CommandText = "SELECT name FROM sys.databases WHERE state=0 ORDER BY name";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) list.Add(r.GetString(0));
                    }
                }
                return list;
            }
            else if (type == SqlDbType.MySQL)
            {
                // A blank port falls back to 3306. For example, server "db", port "" and user "u"
                // give "Server=db;Port=3306;Uid=u;Pwd=...;SslMode=None;Connect Timeout=8;".
                string cs = "Server=" + server + ";Port=" + (string.IsNullOrWhiteSpace(port) ? "3306" : port) + ";Uid=" + user + ";Pwd=" + pwd + ";SslMode=None;Connect Timeout=8;";
                // The charset key is appended only when one is given, so the driver default
                // applies otherwise.
                if (!string.IsNullOrWhiteSpace(charset)) cs += "Character Set=" + charset + ";";
                using (var c = new MySqlConnector.MySqlConnection(cs))
                {
                    c.Open();
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SHOW DATABASES";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) list.Add(r.GetString(0));
                    }
                }
                return list;
            }
            // Null marks an unsupported type, which differs from an empty list.
            return null;
        }

        /// <summary>文本/OleDb 的 Provider 候选清单，按优先级保留已安装的</summary>
        private static string[] BuildOleDbProviderCandidates()
        {
            string[] all = { Ace16, Ace12, Jet4 };
            string[] installed = System.Array.FindAll(all, IsOleDbProviderInstalled);
            // When nothing is registered, ACE 16.0 is still returned alone, so the caller's loop
            // runs once and reports that provider's error.
            return installed.Length > 0 ? installed : new[] { Ace16 };
        }

        /// <summary>创建连接前确定实际使用的 Provider</summary>
        private static string ResolveTextProvider()
        {
            // Create uses only this first registered provider, while Test tries every registered
            // one.
            if (IsOleDbProviderInstalled(Ace16)) return Ace16;
            if (IsOleDbProviderInstalled(Ace12)) return Ace12;
            if (IsOleDbProviderInstalled(Jet4)) return Jet4;
            return Ace16; // 都没装时还是给 ACE 16.0（会抛出清晰的错误）
        }

        private static string EnsureAccessProvider(string cs)
        {
            if (cs.IndexOf("Provider=", StringComparison.OrdinalIgnoreCase) >= 0)
                return cs;
            // For example, "Data Source=C:\a.accdb" becomes
            // "Provider=Microsoft.ACE.OLEDB.16.0;Data Source=C:\a.accdb" when ACE 16.0 is
            // registered.
            return "Provider=" + ResolveTextProvider() + ";" + cs;
        }

        private static bool IsOleDbProviderInstalled(string progId)
        {
            try
            {
                // A provider counts as installed when a key with its ProgID exists under
                // HKEY_CLASSES_ROOT as this process sees it.
                using (var rk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId))
                    return rk != null;
            }
            catch
            {
                // Any registry error counts as not installed, so the check never throws.
                return false;
            }
        }
    }

    /// <summary>
    /// Handles the stored CSV/TXT form, a "Key=Value;" string using Data Source, HDR, CharacterSet
    /// and Delimiter.
    /// </summary>
    internal static class CsvConnSettings
    {
        /// <summary>
        /// Display names. EncodingToCodePage and CodePageToEncodingName map between these and the
        /// code page strings stored under CharacterSet.
        /// </summary>
        public static readonly string[] EncodingNames =
            { "UTF-8", "GBK", "GB2312", "Unicode(UTF-16)", "Big5", "ANSI(系统默认)" };

        /// <summary>
        /// Each pair holds a display label and the actual delimiter text.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] Delimiters =
        {
            new KeyValuePair<string, string>("逗号 ( , )", ","),
            new KeyValuePair<string, string>("制表符 ( Tab )", "\t"),
            new KeyValuePair<string, string>("分号 ( ; )", ";"),
            new KeyValuePair<string, string>("竖线 ( | )", "|"),
            new KeyValuePair<string, string>("空格", " "),
        };

        /// <summary>
        /// The ANSI entry and unknown names give an empty string, so no CharacterSet is written and
        /// the system default applies. GBK and GB2312 both map to 936, so a stored GB2312 reads
        /// back as GBK.
        /// </summary>
        public static string EncodingToCodePage(string name)
        {
            switch (name)
            {
                case "UTF-8": return "65001";
                case "GBK": case "GB2312": return "936";
                case "Unicode(UTF-16)": return "1200";
                case "Big5": return "950";
                default: return "";
            }
        }

        /// <summary>
        /// Any code page not listed, including empty or null, shows as the ANSI entry.
        /// </summary>
        public static string CodePageToEncodingName(string cp)
        {
            switch (cp)
            {
                case "65001": return "UTF-8";
                case "936": return "GBK";
                case "1200": return "Unicode(UTF-16)";
                case "950": return "Big5";
                default: return "ANSI(系统默认)";
            }
        }

        /// <summary>
        /// Splits at every ';' and each part at its first '=' only, so a value may contain '='.
        /// Parts without '=' are dropped, keys are trimmed and case-insensitive, and a repeated key
        /// keeps its last value. For example, " HDR = No;Data Source=C:\d" gives HDR=No and Data
        /// Source=C:\d.
        /// </summary>
        public static Dictionary<string, string> Parse(string cs)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(cs)) return d;
            foreach (string part in cs.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                var kv = part.Split(new[] { '=' }, 2);
                if (kv.Length == 2) d[kv[0].Trim()] = kv[1].Trim();
            }
            return d;
        }

        /// <summary>
        /// The stored delimiter is URI-unescaped, so "%3B" becomes ";" and "%09" becomes a tab. A
        /// missing or empty value gives ",", and text that cannot be unescaped is returned as
        /// stored.
        /// </summary>
        public static string GetDelimiter(string storedCs)
        {
            var d = Parse(storedCs);
            var raw = d.ValueOrDefault("Delimiter");
            if (string.IsNullOrEmpty(raw)) return ",";
            try { return Uri.UnescapeDataString(raw); }
            catch { return raw; }
        }

        /// <summary>
        /// For example, Data Source=C:\d with CharacterSet=65001 gives "Provider=P;Data
        /// Source=C:\d;Extended Properties="text;HDR=Yes;FMT=Delimited;CharacterSet=65001";". HDR
        /// defaults to Yes. The delimiter is not part of this string and reaches the driver only
        /// through schema.ini.
        /// </summary>
        public static string BuildOleDbConnectionString(string storedCs, string provider)
        {
            Dictionary<string, string> d = Parse(storedCs);
            string folder = d.ValueOrDefault("Data Source");
            string hdr = d.ValueOrDefault("HDR");
            if (string.IsNullOrEmpty(hdr)) hdr = "Yes";
            var props = new System.Text.StringBuilder("text;HDR=" + hdr + ";FMT=Delimited");
            string cp = d.ValueOrDefault("CharacterSet");
            if (!string.IsNullOrEmpty(cp)) props.Append(";CharacterSet=" + cp);
            return string.Format(
                "Provider={0};Data Source={1};Extended Properties=\"{2}\";",
                provider, folder, props);
        }

        /// <summary>
        /// Writes one section per .csv or .txt file directly in the folder, not in subfolders,
        /// ordered by name without regard to case. Each section carries the same header, format and
        /// code page settings.
        /// </summary>
        public static void EnsureSchemaIni(string storedCs)
        {
            var d = Parse(storedCs);
            string folder = d.ValueOrDefault("Data Source");
            if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder))
                return;
            string iniPath = System.IO.Path.Combine(folder, "schema.ini");
            if (System.IO.File.Exists(iniPath)) return;  // 尊重用户已有的 schema.ini

            string hdr = d.ValueOrDefault("HDR");
            if (string.IsNullOrEmpty(hdr)) hdr = "Yes";
            string cp = d.ValueOrDefault("CharacterSet");
            string delim = GetDelimiter(storedCs);
            // A tab maps to TabDelimited and a comma to Delimited(","). Any other text is quoted
            // as is, so "|" gives Format=Delimited("|").
            string fmt = delim == "\t" ? "Format=TabDelimited"
                       : (string.IsNullOrEmpty(delim) || delim == ",")
                         ? "Format=Delimited(\",\")"
                         : "Format=Delimited(\"" + delim + "\")";

            var sb = new System.Text.StringBuilder();
            foreach (string f in System.IO.Directory.GetFiles(folder)
                .Where(f => f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                sb.AppendLine("[" + System.IO.Path.GetFileName(f) + "]");
                sb.AppendLine("ColNameHeader=" + hdr);
                sb.AppendLine(fmt);
                if (!string.IsNullOrEmpty(cp)) sb.AppendLine("CharacterSet=" + cp);
                sb.AppendLine();
            }
            // With no matching files nothing is written, so a later call can still create the file
            // once data files exist.
            if (sb.Length > 0)
                System.IO.File.WriteAllText(iniPath, sb.ToString(),
                    new System.Text.UTF8Encoding(false));
        }
    }

    internal static class SqlConnDictExt
    {
        /// <summary>
        /// Returns null for a missing key, which callers treat the same as an empty value.
        /// </summary>
        public static string ValueOrDefault(this Dictionary<string, string> d, string key)
        {
            string v;
            return d.TryGetValue(key, out v) ? v : null;
        }
    }

    /// <summary>
    /// 通过 AppDomain.AssemblyResolve 钩子，按需从探测目录加载
    /// MySqlConnector / Oracle.ManagedDataAccess 及其依赖的 dll。
    /// </summary>
    internal static class SqlDriverAssemblyResolver
    {
        /// <summary>
        /// Only requests whose simple name is in this set are handled. Matching is by simple name,
        /// so any requested version gets whatever copy is found.
        /// </summary>
        private static readonly HashSet<string> Managed =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "MySqlConnector",
                "Oracle.ManagedDataAccess",
                "Microsoft.Bcl.AsyncInterfaces",
                "Microsoft.Extensions.Logging.Abstractions",
                "System.Buffers",
                "System.Diagnostics.DiagnosticSource",
                "System.Formats.Asn1",
                "System.Memory",
                "System.Numerics.Vectors",
                "System.Runtime.CompilerServices.Unsafe",
                "System.Text.Encodings.Web",
                "System.Text.Json",
                "System.Threading.Tasks.Extensions",
                "System.ValueTuple",
            };

        /// <summary>
        /// Guards _cache and _loading. File reads happen outside it.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, System.Reflection.Assembly> _cache =
            new Dictionary<string, System.Reflection.Assembly>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _loading =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set before subscribing, so a subscription that throws is not retried and the handler is
        /// never added twice by sequential calls.
        /// </summary>
        private static bool _registered;

        /// <summary>只注册一次解析钩子</summary>
        public static void EnsureRegistered()
        {
            if (_registered) return;
            _registered = true;
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null for anything it cannot supply, which leaves resolution to other handlers or
        /// a load failure. Lookup order is the cache, then assemblies already in the domain, then
        /// dll files in the probe folders.
        /// </summary>
        private static System.Reflection.Assembly OnResolve(object sender, ResolveEventArgs e)
        {
            string simpleName;
            try { simpleName = new System.Reflection.AssemblyName(e.Name).Name; }
            catch { return null; }
            if (!Managed.Contains(simpleName)) return null;

            lock (_lock)
            {
                System.Reflection.Assembly hit;
                if (_cache.TryGetValue(simpleName, out hit)) return hit;

                // 扫描已加载的所有程序集，避免同一程序集被重复加载
                System.Reflection.Assembly[] loaded;
                try { loaded = AppDomain.CurrentDomain.GetAssemblies(); }
                catch { loaded = new System.Reflection.Assembly[0]; }
                foreach (System.Reflection.Assembly a in loaded)
                {
                    try
                    {
                        if (a != null &&
                            string.Equals(a.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase))
                        {
                            _cache[simpleName] = a;
                            return a;
                        }
                    }
                    catch
                    {
                    }
                }

                // 防止加载过程中再次触发解析导致的递归
                if (_loading.Contains(simpleName)) return null;
                // Marks this name as in flight before the lock is released. A nested resolve for
                // the same name during the load below then returns null instead of recursing.
                _loading.Add(simpleName);
            }

            try
            {
                foreach (string dir in GetProbeDirs())
                {
                    string d;
                    try { d = System.IO.Path.Combine(dir, simpleName + ".dll"); }
                    catch { continue; }
                    if (!System.IO.File.Exists(d)) continue;
                    try
                    {
                        // Loaded from bytes, so the dll file is not kept open. If a folder's copy
                        // fails to load, the next folder is tried.
                        var asm = System.Reflection.Assembly.Load(System.IO.File.ReadAllBytes(d));
                        lock (_lock) { _cache[simpleName] = asm; }
                        return asm;
                    }
                    catch
                    {
                        // 这一个目录/文件载不动就跳过、继续找下一个
                    }
                }
            }
            finally
            {
                // Clears the in-flight mark whether or not a dll loaded, so a later request can
                // try again.
                lock (_lock) { _loading.Remove(simpleName); }
            }
            return null;
        }

        /// <summary>
        /// Collects existing folders once each, compared without regard to case, in this order:
        /// domain base, relative search path, AppContext base, and main-module folder. A failure to
        /// read any of these is skipped.
        /// </summary>
        private static IEnumerable<string> GetProbeDirs()
        {
            var dirs = new List<string>();
            Action<string> add = (d) =>
            {
                if (string.IsNullOrEmpty(d)) return;
                try
                {
                    if (System.IO.Directory.Exists(d) && !dirs.Contains(d, StringComparer.OrdinalIgnoreCase))
                        dirs.Add(d);
                }
                catch
                {
                }
            };
            try { add(AppDomain.CurrentDomain.BaseDirectory); } catch { }
            try { add(AppDomain.CurrentDomain.RelativeSearchPath); } catch { }
            try { add(System.AppContext.BaseDirectory); } catch { }
            try
            {
                add(System.IO.Path.GetDirectoryName(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName));
            }
            catch { }
            return dirs;
        }
    }
}
