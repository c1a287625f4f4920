/*
 * Keeps named database connection entries in a per-user file under the application data folder and
 * caches them in memory. Load reads the file once into a static list and returns that same list on
 * every later call. AddOrUpdate and Remove therefore edit the list in place and then rewrite the
 * whole file through Save. Each entry is one pipe-separated line: id, name, numeric database type,
 * URI-escaped connection string and a 1 or 0 default flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExcelMergePlugin
{
    public class SqlConnInfo
    {
        /// <summary>
        /// A new entry's Id is the first 8 hex digits of a fresh GUID.
        /// </summary>
        public string   Id              { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
        public string   Name            { get; set; }
        public SqlDbType DbType         { get; set; }
        public string  ConnectionString { get; set; }
        public bool    IsDefault        { get; set; }
    }

    internal static class SqlConnStore
    {
        private static readonly string StoreDir   = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RENRIFENTools", "SqlTools");
        private static readonly string StorePath  = Path.Combine(StoreDir, "connections.renrifen");

        private static List<SqlConnInfo> _cache;

        public static List<SqlConnInfo> Load()
        {
            // After the first call, the cached list is returned and the file is not read again.
            if (_cache != null) return _cache;
            try
            {
                // A missing file is created empty on first load.
                if (!File.Exists(StorePath))
                {
                    _cache = new List<SqlConnInfo>();
                    Save();
                    return _cache;
                }

                var lines = File.ReadAllLines(StorePath, Encoding.UTF8);
                _cache = new List<SqlConnInfo>();
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var parts = line.Split('|');
                    // Lines with fewer than five fields are skipped.
                    if (parts.Length < 5) continue;
                    _cache.Add(new SqlConnInfo
                    {
                        Id               = parts[0],
                        Name             = parts[1],
                        DbType           = (SqlDbType)int.Parse(parts[2]),
                        ConnectionString = Uri.UnescapeDataString(parts[3]),
                        IsDefault        = parts[4] == "1"
                    });
                }
            }
            catch
            {
                // Any exception, such as a non-numeric type field, discards everything read so far
                // and leaves an empty cache.
                _cache = new List<SqlConnInfo>();
            }
            return _cache;
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(StoreDir);
                var sb = new StringBuilder();
                // Escaping the connection string keeps a | inside it from splitting the line on
                // reload; write errors are swallowed.
                foreach (var c in _cache ?? new List<SqlConnInfo>())
                    sb.AppendLine($"{c.Id}|{c.Name}|{(int)c.DbType}|{Uri.EscapeDataString(c.ConnectionString)}|{(c.IsDefault ? 1 : 0)}");
                File.WriteAllText(StorePath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        public static void AddOrUpdate(SqlConnInfo info)
        {
            var list = Load();
            // Entries match by Id: an existing entry takes the new values but remains the same
            // object, while an unknown Id adds the passed object itself.
            var existing = list.FirstOrDefault(x => x.Id == info.Id);
            if (existing != null)
            {
                existing.Name             = info.Name;
                existing.ConnectionString = info.ConnectionString;
                existing.DbType           = info.DbType;
                existing.IsDefault        = info.IsDefault;
            }
            else
            {
                list.Add(info);
            }
            // 保证只有一个默认连接
            if (info.IsDefault)
                list.ForEach(x => { x.IsDefault = x.Id == info.Id; });
            Save();
        }

        public static void Remove(string id)
        {
            var list = Load();
            var item = list.FirstOrDefault(x => x.Id == id);
            if (item != null) list.Remove(item);
            // The file is rewritten even when no entry had that id.
            Save();
        }

        public static string BuildConnectionString(SqlConnInfo info)
        {
            // A non-blank stored string is returned as it is; only a blank one reaches the switch,
            // where SQLite gets a Data Source and Version=3 form and every other type returns the
            // stored value.
            if (!string.IsNullOrWhiteSpace(info.ConnectionString))
                return info.ConnectionString;

            // 兜底:路径型 DbType 但 ConnectionString 为空时才拼
            switch (info.DbType)
            {
                case SqlDbType.SQLite:     return "Data Source=" + info.ConnectionString + ";Version=3;";
                case SqlDbType.MySQL:      return info.ConnectionString;
                case SqlDbType.SQLServer:  return info.ConnectionString;
                case SqlDbType.Oracle:     return info.ConnectionString;
                case SqlDbType.Access:     return info.ConnectionString;
                default:                   return info.ConnectionString;
            }
        }
    }
}
