/*
 * Keeps a list of memos in a JSON file under the user's roaming application data, and pops up
 * reminders for them while the host application runs. MemoManager's static constructor runs on
 * first use of any of its members: it loads the settings, then the memos, then starts a 30-second
 * UI timer that shows a MemoReminderForm for each memo that is due. Every change to the list goes
 * through MemoManager and ends in SaveMemos, which writes the whole file and then raises
 * MemosChanged. MemoFeatures opens a single MemoMainForm and registers it as the owner of the
 * popups. The form lists, filters, edits, imports and exports memos, and saves the two
 * notification flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AlmeRia
{
    /// <summary>
    /// One memo record. ReminderTriggered is saved with it, so a reminder that has been shown is
    /// not shown again after a restart.
    /// </summary>
    public class MemoItem
    {
        /// <summary>
        /// Set by AddMemo and ImportMemos to a new GUID in "N" format: 32 hex digits without
        /// hyphens.
        /// </summary>
        public string Id { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public DateTime MemoDate { get; set; }
        /// <summary>
        /// Null means no reminder time. It is written as an empty string, and the parser reads an
        /// empty string back as null.
        /// </summary>
        public DateTime? ReminderTime { get; set; }
        public bool ReminderEnabled { get; set; }
        /// <summary>
        /// Set by the reminder tick once its popup has been shown. AddMemo, UpdateMemo, ImportMemos
        /// and ResetReminder clear it.
        /// </summary>
        public bool ReminderTriggered { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime UpdateTime { get; set; }
    }

    /// <summary>
    /// Only a literal false in the settings file turns a flag off. Both flags default to true.
    /// </summary>
    public class MemoSettings
    {
        /// <summary>
        /// Checked by OnReminderTick before it shows any popup in this process.
        /// </summary>
        public bool EnableWhenWordOpen { get; set; } = true;
        /// <summary>
        /// Checked by TryStartReminderService before it launches the separate reminder program.
        /// </summary>
        public bool EnableWhenWordClosed { get; set; } = true;
    }



    public static class MemoManager
    {
        /// <summary>
        /// One folder holds both the memo file and the settings file. Each save creates it if it is
        /// missing.
        /// </summary>
        private static readonly string ConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RENRIFENTools");
        private static readonly string MemoFilePath = Path.Combine(ConfigDir, "Memos.json");
        private static readonly string SettingsFilePath = Path.Combine(ConfigDir, "WordMemoSettings.json");

        /// <summary>
        /// The in-memory list that all queries read. LoadMemos replaces it as a whole, and every
        /// change to it is followed by SaveMemos.
        /// </summary>
        private static List<MemoItem> _memos;
        private static System.Windows.Forms.Timer _reminderTimer;
        /// <summary>
        /// Ids already popped in this session. It guards the tick together with ReminderTriggered
        /// and is never saved, so it starts empty on each run.
        /// </summary>
        private static readonly HashSet<string> _triggeredIds = new HashSet<string>();
        /// <summary>
        /// Owner for reminder popups. Init sets it, and it is only used while it is not disposed.
        /// </summary>
        private static Form _ownerForm;

        /// <summary>
        /// Raised only after the memo file has been written, so a failed save does not notify
        /// subscribers.
        /// </summary>
        public static event Action MemosChanged;
        public static MemoSettings Settings { get; private set; } = new MemoSettings();

        /// <summary>
        /// The order matters: the tick reads Settings and _memos, so both are loaded before the
        /// timer starts. The WinForms timer belongs to whichever thread first touches MemoManager.
        /// </summary>
        static MemoManager()
        {
            _memos = new List<MemoItem>();
            LoadSettings();
            LoadMemos();
            StartReminderTimer();
        }

        public static void Init(Form owner)
        {
            _ownerForm = owner;
        }

        /// <summary>
        /// If the file is missing, the current Settings stay as they are. Any read or parse error
        /// resets them to the defaults, with both flags true.
        /// </summary>
        public static void LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    var json = File.ReadAllText(SettingsFilePath);
                    Settings = ParseSettingsJson(json) ?? new MemoSettings();
                }
            }
            catch
            {
                Settings = new MemoSettings();
            }
        }

        /// <summary>
        /// Writes a fixed two-key object by hand. Errors are swallowed, so after a failed write the
        /// change exists in memory only.
        /// </summary>
        public static void SaveSettings()
        {
            try
            {
                if (!Directory.Exists(ConfigDir)) Directory.CreateDirectory(ConfigDir);
                // Example: both flags true produce
                // {"EnableWhenWordOpen":true,"EnableWhenWordClosed":true}, the exact form that
                // ParseSettingsJson looks for.
                var json = "{" +
                    "\"EnableWhenWordOpen\":" + (Settings.EnableWhenWordOpen ? "true" : "false") + "," +
                    "\"EnableWhenWordClosed\":" + (Settings.EnableWhenWordClosed ? "true" : "false") +
                    "}";
                File.WriteAllText(SettingsFilePath, json);
            }
            catch { }
        }

        /// <summary>
        /// A substring test, not a JSON parser. A flag turns off only when the text holds the key,
        /// the colon and false with nothing between them. For example, "EnableWhenWordOpen": false
        /// with a space leaves the flag true.
        /// </summary>
        private static MemoSettings ParseSettingsJson(string json)
        {
            var s = new MemoSettings();
            if (json.Contains("\"EnableWhenWordOpen\":false")) s.EnableWhenWordOpen = false;
            if (json.Contains("\"EnableWhenWordClosed\":false")) s.EnableWhenWordClosed = false;
            return s;
        }

        /// <summary>
        /// A missing file leaves the empty list from the constructor. Any exception also leaves an
        /// empty list, so an unreadable file loads as no memos.
        /// </summary>
        private static void LoadMemos()
        {
            try
            {
                if (!Directory.Exists(ConfigDir)) Directory.CreateDirectory(ConfigDir);
                if (File.Exists(MemoFilePath))
                {
                    var json = File.ReadAllText(MemoFilePath);
                    _memos = ParseMemosJson(json) ?? new List<MemoItem>();
                }
            }
            catch { _memos = new List<MemoItem>(); }
        }

        /// <summary>
        /// Rewrites the whole file from _memos and then notifies subscribers. If it fails, it shows
        /// an error box and does not raise the event.
        /// </summary>
        public static void SaveMemos()
        {
            try
            {
                if (!Directory.Exists(ConfigDir)) Directory.CreateDirectory(ConfigDir);
                File.WriteAllText(MemoFilePath, SerializeMemosJson(_memos));
                MemosChanged?.Invoke();
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存备忘录失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Produces one object per line inside brackets, with CRLF separators. All dates use the
        /// fixed pattern yyyy-MM-dd HH:mm:ss, which DateTime.TryParse reads back.
        /// </summary>
        private static string SerializeMemosJson(List<MemoItem> list)
        {
            var items = new List<string>();
            foreach (var m in list)
            {
                // Backslashes must be replaced first. Otherwise the backslash added before a quote
                // would be doubled again. Example: a content of a"b followed by a line break
                // becomes a\"b\n.
                string esc(string s) => s?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") ?? "";
                // The title goes through this helper, which escapes backslashes and quotes only.
                string key(string s) => s?.Replace("\\", "\\\\").Replace("\"", "\\\"") ?? "";
                // An empty string stands for no reminder. The parser turns an empty value back
                // into null.
                var reminderStr = m.ReminderTime.HasValue ? m.ReminderTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : "";
                items.Add("  {" +
                    "\"Id\":\"" + m.Id + "\"," +
                    "\"Title\":\"" + key(m.Title) + "\"," +
                    "\"Content\":\"" + esc(m.Content) + "\"," +
                    $"\"MemoDate\":\"{m.MemoDate:yyyy-MM-dd HH:mm:ss}\"," +
                    "\"ReminderTime\":\"" + reminderStr + "\"," +
                    "\"ReminderEnabled\":" + (m.ReminderEnabled ? "true" : "false") + "," +
                    "\"ReminderTriggered\":" + (m.ReminderTriggered ? "true" : "false") + "," +
                    $"\"CreateTime\":\"{m.CreateTime:yyyy-MM-dd HH:mm:ss}\"," +
                    $"\"UpdateTime\":\"{m.UpdateTime:yyyy-MM-dd HH:mm:ss}\"" +
                    "}");
            }
            // For an empty list the result is the two brackets with only line breaks between them.
            // ParseMemosJson finds no '{' in that and returns an empty list.
            return "[\r\n" + string.Join(",\r\n", items) + "\r\n]";
        }

        /// <summary>
        /// Scans the flat layout that SerializeMemosJson writes. Each '{' starts a memo. Key/value
        /// pairs are read until '}', and the collected pairs are then mapped onto a new MemoItem.
        /// It never returns null; blank input gives an empty list.
        /// </summary>
        private static List<MemoItem> ParseMemosJson(string json)
        {
            var list = new List<MemoItem>();
            if (string.IsNullOrWhiteSpace(json)) return list;

            // Reused for each object and cleared at every '{'. If a key repeats inside one object,
            // the last value wins.
            var kv = new Dictionary<string, string>();
            int pos = 0;
            while (pos < json.Length)
            {
                // Characters outside objects, such as '[', commas and whitespace, are skipped one
                // at a time.
                if (json[pos] == '{')
                {
                    kv.Clear();
                    pos++;
                    // After each value, pos sits on the comma or closing brace that follows it.
                    // The next IndexOf for '"' therefore skips the comma, and a '}' ends the
                    // object.
                    while (pos < json.Length && json[pos] != '}')
                    {
                        int keyStart = json.IndexOf('"', pos);
                        if (keyStart < 0) break;
                        // Key text is read up to the first quote that is not escaped, so escaped
                        // quotes inside a key do not end it.
                        int keyEnd = FindMatchingQuote(json, keyStart + 1);
                        if (keyEnd < 0) break;
                        var key = UnescapeJsonString(json.Substring(keyStart + 1, keyEnd - keyStart - 1));

                        int colon = json.IndexOf(':', keyEnd);
                        if (colon < 0) break;
                        int vp = colon + 1;
                        while (vp < json.Length && char.IsWhiteSpace(json[vp])) vp++;

                        string value;
                        // Quoted values are unescaped. Bare values such as true or false are taken
                        // as raw trimmed text up to the next comma or brace.
                        if (vp < json.Length && json[vp] == '"')
                        {
                            int ve = FindMatchingQuote(json, vp + 1);
                            if (ve < 0) break;
                            value = UnescapeJsonString(json.Substring(vp + 1, ve - vp - 1));
                            pos = ve + 1;
                        }
                        else
                        {
                            int ve = vp;
                            while (ve < json.Length && json[ve] != ',' && json[ve] != '}') ve++;
                            // Example: "ReminderEnabled":true, gives the value "true", and pos
                            // stops on the comma.
                            value = json.Substring(vp, ve - vp).Trim();
                            pos = ve;
                        }
                        kv[key] = value;
                    }

                    // Missing keys keep the defaults: null strings, DateTime.MinValue dates and
                    // false flags. A date that TryParse rejects also keeps its default.
                    var m = new MemoItem();
                    if (kv.ContainsKey("Id")) m.Id = kv["Id"];
                    if (kv.ContainsKey("Title")) m.Title = kv["Title"];
                    if (kv.ContainsKey("Content")) m.Content = kv["Content"];
                    if (kv.ContainsKey("MemoDate") && DateTime.TryParse(kv["MemoDate"], out var d)) m.MemoDate = d;
                    if (kv.ContainsKey("ReminderTime"))
                    {
                        // Both an empty value and an unparseable one become null, which means no
                        // reminder time.
                        if (!string.IsNullOrWhiteSpace(kv["ReminderTime"]) && DateTime.TryParse(kv["ReminderTime"], out var rt))
                            m.ReminderTime = rt;
                        else
                            m.ReminderTime = null;
                    }
                    // Only the exact lowercase text true sets the flag. Any other value gives
                    // false.
                    if (kv.ContainsKey("ReminderEnabled")) m.ReminderEnabled = kv["ReminderEnabled"] == "true";
                    if (kv.ContainsKey("ReminderTriggered")) m.ReminderTriggered = kv["ReminderTriggered"] == "true";
                    if (kv.ContainsKey("CreateTime") && DateTime.TryParse(kv["CreateTime"], out var ct)) m.CreateTime = ct;
                    if (kv.ContainsKey("UpdateTime") && DateTime.TryParse(kv["UpdateTime"], out var ut)) m.UpdateTime = ut;

                    list.Add(m);
                    // Steps past the closing brace so the outer loop continues after this object.
                    pos++;
                }
                else pos++;
            }
            return list;
        }

        /// <summary>
        /// Returns the index of the first quote at or after start that is not escaped, or -1 if
        /// there is none. Each backslash skips the character after it. Example: for the text a\"b"
        /// the result is the final quote.
        /// </summary>
        private static int FindMatchingQuote(string s, int start)
        {
            int end = start;
            while (end < s.Length)
            {
                if (s[end] == '\\') { end += 2; continue; }
                if (s[end] == '"') return end;
                end++;
            }
            return -1;
        }

        /// <summary>
        /// Turns \n, \r and \t into control characters. Any other escaped character is kept as it
        /// is, so \\ becomes a backslash and \" becomes a quote. A backslash at the very end is
        /// kept.
        /// </summary>
        private static string UnescapeJsonString(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns a new list sorted with the latest MemoDate first. Its items are the stored
        /// MemoItem objects themselves, not copies.
        /// </summary>
        public static List<MemoItem> GetAllMemos()
        {
            return _memos.OrderByDescending(m => m.MemoDate).ToList();
        }

        /// <summary>
        /// Returns null when no memo has that id.
        /// </summary>
        public static MemoItem GetMemo(string id)
        {
            return _memos.FirstOrDefault(m => m.Id == id);
        }

        /// <summary>
        /// Overwrites any Id and timestamps the caller set, so a new memo always gets a fresh
        /// identity before it is saved.
        /// </summary>
        public static void AddMemo(MemoItem memo)
        {
            memo.Id = Guid.NewGuid().ToString("N");
            memo.CreateTime = DateTime.Now;
            memo.UpdateTime = DateTime.Now;
            memo.ReminderTriggered = false;
            _memos.Add(memo);
            SaveMemos();
        }

        /// <summary>
        /// Matches by Id and copies the editable fields onto the stored memo. If no memo has that
        /// Id, nothing changes and nothing is saved. Clearing ReminderTriggered lets an edited
        /// reminder count as pending again.
        /// </summary>
        public static void UpdateMemo(MemoItem memo)
        {
            var existing = _memos.FirstOrDefault(m => m.Id == memo.Id);
            if (existing != null)
            {
                existing.Title = memo.Title;
                existing.Content = memo.Content;
                existing.MemoDate = memo.MemoDate;
                existing.ReminderTime = memo.ReminderTime;
                existing.ReminderEnabled = memo.ReminderEnabled;
                existing.ReminderTriggered = false;
                existing.UpdateTime = DateTime.Now;
                SaveMemos();
            }
        }

        /// <summary>
        /// Also drops the id from the session guard set, so that set does not keep ids of deleted
        /// memos.
        /// </summary>
        public static void DeleteMemo(string id)
        {
            var memo = _memos.FirstOrDefault(m => m.Id == id);
            if (memo != null)
            {
                _memos.Remove(memo);
                _triggeredIds.Remove(id);
                SaveMemos();
            }
        }

        /// <summary>
        /// Writes the sorted list to any path. Exceptions reach the caller, and MemosChanged is not
        /// raised.
        /// </summary>
        public static void ExportMemos(string filePath)
        {
            File.WriteAllText(filePath, SerializeMemosJson(GetAllMemos()));
        }

        /// <summary>
        /// Always appends and never merges: each imported memo gets a new Id, so importing the same
        /// file twice adds the memos twice. Read errors reach the caller. A file without any
        /// objects returns 0 without saving.
        /// </summary>
        public static int ImportMemos(string filePath)
        {
            var json = File.ReadAllText(filePath);
            var imported = ParseMemosJson(json);
            if (imported == null || imported.Count == 0) return 0;

            foreach (var m in imported)
            {
                m.Id = Guid.NewGuid().ToString("N");
                m.ReminderTriggered = false;
                // default is DateTime.MinValue, which is what a missing or unparseable CreateTime
                // leaves.
                if (m.CreateTime == default) m.CreateTime = DateTime.Now;
                m.UpdateTime = DateTime.Now;
                _memos.Add(m);
            }
            SaveMemos();
            return imported.Count;
        }

        private static void StartReminderTimer()
        {
            // 30000 ms is 30 seconds, so a popup can come up to about 30 seconds after its
            // ReminderTime. The WinForms timer ticks on the thread's message loop.
            _reminderTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            _reminderTimer.Tick += OnReminderTick;
            _reminderTimer.Start();
        }

        /// <summary>
        /// Finds memos that are due, marks them before showing them, and saves once if any fired.
        /// Example: with ReminderTime 9:00:00 and ticks at 8:59:50 and 9:00:20, the popup appears
        /// on the second tick.
        /// </summary>
        private static void OnReminderTick(object sender, EventArgs e)
        {
            try
            {
                // While this flag is off, due memos stay untriggered, so they pop up on the first
                // tick after it is turned back on.
                if (!Settings.EnableWhenWordOpen) return;
                var now = DateTime.Now;
                // The filter is copied into a list before the loop changes ReminderTriggered on
                // those same items. The list also supplies the count used to decide whether to
                // save.
                var toTrigger = _memos.Where(m =>
                    m.ReminderEnabled && m.ReminderTime.HasValue &&
                    m.ReminderTime.Value <= now && !m.ReminderTriggered &&
                    !_triggeredIds.Contains(m.Id)).ToList();

                foreach (var m in toTrigger)
                {
                    m.ReminderTriggered = true;
                    _triggeredIds.Add(m.Id);
                    ShowReminderPopup(m);
                }

                if (toTrigger.Count > 0) SaveMemos();
            }
            catch { }
        }

        /// <summary>
        /// Shows the popup without blocking, owned by the main form when that form is alive. Each
        /// call has its own try, so one popup that fails does not stop the rest.
        /// </summary>
        private static void ShowReminderPopup(MemoItem memo)
        {
            try
            {
                var popup = new MemoReminderForm(memo);
                if (_ownerForm != null && !_ownerForm.IsDisposed)
                    popup.Show(_ownerForm);
                else
                    popup.Show();
            }
            catch { }
        }

        /// <summary>
        /// Clears both the saved flag and the session guard, so the memo fires again on the next
        /// tick if its time has already passed.
        /// </summary>
        public static void ResetReminder(string id)
        {
            var memo = _memos.FirstOrDefault(m => m.Id == id);
            if (memo != null)
            {
                memo.ReminderTriggered = false;
                _triggeredIds.Remove(id);
                SaveMemos();
            }
        }


        /// <summary>
        /// Launches the reminder program found in the application base directory. It returns
        /// without action if the flag is off, the file is missing, or a process with that name is
        /// already running. All errors are swallowed.
        /// </summary>
        public static void TryStartReminderService()
        {
            try
            {
                if (!Settings.EnableWhenWordClosed) return;

                // 在加载项目录查找独立提醒程序
                var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MemoReminder.exe");
                if (!File.Exists(exePath)) return;

                // 检查是否已在运行，避免多开
                if (System.Diagnostics.Process.GetProcessesByName("MemoReminder").Length > 0)
                    return;

                System.Diagnostics.Process.Start(exePath);
            }
            catch { }
        }
    }

    /// <summary>Ribbon 入口</summary>
    internal static class MemoFeatures
    {
        /// <summary>
        /// The single main form. A new one is created once the previous one has been closed and
        /// disposed.
        /// </summary>
        private static MemoMainForm _form;

        /// <summary>
        /// Calling TryStartReminderService first also runs MemoManager's static constructor, which
        /// loads the data and starts the timer before the form reads them.
        /// </summary>
        public static void ShowMemo()
        {
            // 打开备忘录时尝试启动独立提醒服务
            MemoManager.TryStartReminderService();

            if (_form == null || _form.IsDisposed)
            {
                _form = new MemoMainForm();
                // Done for each new form, so popups attach to the form that currently exists.
                MemoManager.Init(_form);
            }
            _form.Show();
            _form.Activate();
        }
    }

    // ==================================================================
    //  主窗体：列表 + 设置 + 操作
    // ==================================================================
    internal class MemoMainForm : Form
    {
        private DateTimePicker _dpkFilter;
        private CheckBox _chkFilter;
        private Label _lblCount;
        private CheckBox _chkOpenNotify;
        private CheckBox _chkClosedNotify;
        /// <summary>
        /// Each row's Tag holds its MemoItem, which Selected reads back.
        /// </summary>
        private ListView _list;

        /// <summary>
        /// Builds a fixed-size layout from top to bottom, with y as the running vertical position.
        /// </summary>
        public MemoMainForm()
        {
            Text = "备忘录";
            ClientSize = new Size(704, 585);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("微软雅黑", 9F);
            ShowInTaskbar = false;
            TopMost = true;

            int y = 15;
            Controls.Add(new Label { Text = "按日期筛选：", Left = 15, Top = y + 4, Width = 80 });
            _chkFilter = new CheckBox { Left = 180, Top = y + 4, Text = "启用", Width = 60 };
            // Turning the filter on or off always refreshes. A date change refreshes only while
            // the filter is on.
            _chkFilter.CheckedChanged += (s, e) => RefreshList();
            Controls.Add(_chkFilter);
            _dpkFilter = new DateTimePicker { Left = 315, Top = y, Width = 140, Format = DateTimePickerFormat.Short };
            _dpkFilter.ValueChanged += (s, e) => { if (_chkFilter.Checked) RefreshList(); };
            Controls.Add(_dpkFilter);
            _lblCount = new Label { Left = 540, Top = y + 4, Width = 160, ForeColor = Color.Gray, Text = "" };
            Controls.Add(_lblCount);
            y += 35;

            _list = new ListView
            {
                Left = 15, Top = y, Width = 670, Height = 360,
                View = View.Details, FullRowSelect = true, GridLines = true,
                MultiSelect = false, HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BackColor = Color.White
            };
            _list.Columns.Add("标题", 180);
            _list.Columns.Add("日期", 90);
            _list.Columns.Add("提醒时间", 120);
            _list.Columns.Add("内容", 250);
            _list.DoubleClick += (s, e) => EditSelected();
            Controls.Add(_list);
            y += 370;

            // Checked is set in the initializer, before the handler is attached, so building the
            // form does not write the settings file.
            _chkOpenNotify = new CheckBox
            {
                Left = 15, Top = y, Width = 180, Text = "Word打开时弹窗提醒",
                Checked = MemoManager.Settings.EnableWhenWordOpen
            };
            // Each toggle writes the settings file at once.
            _chkOpenNotify.CheckedChanged += (s, e) =>
            {
                MemoManager.Settings.EnableWhenWordOpen = _chkOpenNotify.Checked;
                MemoManager.SaveSettings();
            };
            Controls.Add(_chkOpenNotify);

            _chkClosedNotify = new CheckBox
            {
                Left = 215, Top = y, Width = 180, Text = "Word关闭时弹窗提醒",
                Checked = MemoManager.Settings.EnableWhenWordClosed
            };
            _chkClosedNotify.CheckedChanged += (s, e) =>
            {
                MemoManager.Settings.EnableWhenWordClosed = _chkClosedNotify.Checked;
                MemoManager.SaveSettings();
            };
            Controls.Add(_chkClosedNotify);
            y += 30;

            var btnAdd = new Button { Left = 15, Top = y, Width = 90, Height = 32, Text = "新增", FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(0, 120, 215) };
            btnAdd.FlatAppearance.BorderColor = Color.FromArgb(0, 120, 215);
            btnAdd.Click += (s, e) => AddMemo();
            Controls.Add(btnAdd);

            var btnEdit = new Button { Left = 115, Top = y, Width = 90, Height = 32, Text = "编辑" };
            btnEdit.Click += (s, e) => EditSelected();
            Controls.Add(btnEdit);

            var btnDel = new Button { Left = 215, Top = y, Width = 90, Height = 32, Text = "删除" };
            btnDel.Click += (s, e) => DeleteSelected();
            Controls.Add(btnDel);

            var btnImport = new Button { Left = 325, Top = y, Width = 90, Height = 32, Text = "导入" };
            btnImport.Click += (s, e) => Import();
            Controls.Add(btnImport);

            var btnExport = new Button { Left = 425, Top = y, Width = 90, Height = 32, Text = "导出备份" };
            btnExport.Click += (s, e) => Export();
            Controls.Add(btnExport);

            var btnClose = new Button { Left = 595, Top = y, Width = 90, Height = 32, Text = "关闭" };
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);

            y += 45;


            // -----------------------------------------------------------
            //  底部 视频链接
            // -----------------------------------------------------------
            var lblVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Left = 15,
                Top = y,
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            // Opens the demo address through the shell so the default browser handles it. If that
            // fails, the address is shown for the user to enter by hand.
            lblVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://video.example/memo-demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/memo-demo",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            Controls.Add(lblVideo);

            // Enter triggers Add and Esc closes the form.
            AcceptButton = btnAdd;
            CancelButton = btnClose;

            // MemosChanged is a static event. Unsubscribing when the form closes stops it from
            // keeping the closed form alive and calling RefreshList on it.
            MemoManager.MemosChanged += RefreshList;
            FormClosed += (s, e) => MemoManager.MemosChanged -= RefreshList;

            RefreshList();
        }





        /// <summary>
        /// Rebuilds all rows from the sorted list. The filter compares only the date part of
        /// MemoDate with the picker. Rows with a reminder whose time has passed are gray, rows with
        /// a future reminder are orange, and the rest keep the default color.
        /// </summary>
        private void RefreshList()
        {
            var memos = MemoManager.GetAllMemos();
            if (_chkFilter.Checked)
                memos = memos.Where(m => m.MemoDate.Date == _dpkFilter.Value.Date).ToList();

            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var m in memos)
            {
                var item = new ListViewItem(m.Title ?? "");
                item.SubItems.Add(m.MemoDate.ToString("yyyy-MM-dd"));
                item.SubItems.Add(m.ReminderEnabled && m.ReminderTime.HasValue ? m.ReminderTime.Value.ToString("yyyy-MM-dd HH:mm") : "无提醒");
                var content = m.Content ?? "";
                // Example: a 45-character content shows its first 30 characters followed by "...".
                item.SubItems.Add(content.Length > 30 ? content.Substring(0, 30) + "..." : content);
                if (m.ReminderEnabled && m.ReminderTime.HasValue && m.ReminderTime.Value < DateTime.Now)
                    item.ForeColor = Color.Gray;
                else if (m.ReminderEnabled && m.ReminderTime.HasValue)
                    item.ForeColor = Color.FromArgb(237, 170, 90);
                item.Tag = m;
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            _lblCount.Text = $"共 {memos.Count} 条记录";
        }

        /// <summary>
        /// The memo of the first selected row, or null when nothing is selected.
        /// </summary>
        private MemoItem Selected => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as MemoItem : null;

        /// <summary>
        /// Passing null opens the editor for a new memo. On OK, MemoManager assigns its Id and
        /// timestamps.
        /// </summary>
        private void AddMemo()
        {
            using (var dlg = new MemoEditForm(null))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    MemoManager.AddMemo(dlg.Memo);
                    RefreshList();
                }
            }
        }

        /// <summary>
        /// On OK, UpdateMemo copies the edited fields onto the stored memo with the same Id.
        /// </summary>
        private void EditSelected()
        {
            var memo = Selected;
            if (memo == null) { MessageBox.Show("请先选择一条备忘录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (var dlg = new MemoEditForm(memo))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    MemoManager.UpdateMemo(dlg.Memo);
                    RefreshList();
                }
            }
        }

        /// <summary>
        /// Deletes only after the user answers Yes.
        /// </summary>
        private void DeleteSelected()
        {
            var memo = Selected;
            if (memo == null) { MessageBox.Show("请先选择一条备忘录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (MessageBox.Show("确定删除这条备忘录吗？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                MemoManager.DeleteMemo(memo.Id);
                RefreshList();
            }
        }

        private void Export()
        {
            using (var dlg = new SaveFileDialog())
            {
                dlg.Filter = "备忘录备份|*.json";
                // The suggested file name carries the current date and time, so repeated exports
                // do not collide by default.
                dlg.FileName = $"备忘录备份_{DateTime.Now:yyyyMMdd_HHmmss}.json";
                dlg.Title = "导出备忘录备份";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        MemoManager.ExportMemos(dlg.FileName);
                        // The count comes from the list in memory, which ExportMemos has just
                        // written in full.
                        MessageBox.Show($"已导出 {MemoManager.GetAllMemos().Count} 条备忘录。", "导出成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void Import()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "备忘录备份|*.json";
                dlg.Title = "导入备忘录";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // Shows 0 when the file held no memo objects. Read errors fall through to
                        // the error box.
                        var count = MemoManager.ImportMemos(dlg.FileName);
                        MessageBox.Show($"成功导入 {count} 条备忘录。", "导入完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        RefreshList();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("导入失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
    }


}
