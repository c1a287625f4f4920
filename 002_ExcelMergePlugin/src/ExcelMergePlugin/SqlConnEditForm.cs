/*
 * A modal WinForms dialog that creates or edits one saved database connection, covering SQLite,
 * Access, SQL Server, MySQL, Oracle and a CSV/TXT folder source. Choosing a type in the type list
 * tears down and rebuilds a type-specific parameter panel, then fills it with defaults. When an
 * existing connection is passed in, its connection string is parsed back into those controls. On
 * OK or Test the inputs are validated and turned into a connection string inside a new
 * SqlConnInfo. OK stores that object in Result and closes the dialog, while Test hands it to
 * SqlDbFactory.Test and reports the outcome.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ExcelMergePlugin
{
    internal class SqlConnEditForm : Form
    {
        private TextBox _txtName;
        private ComboBox _cmbType;
        private Panel _pnl;                // 按类型动态构建的参数面板
        private CheckBox _chkDefault;
        private Button _btnTest;
        /// <summary>
        /// Used only to keep the stored Id when an existing connection is edited; it is null for a
        /// new connection.
        /// </summary>
        private readonly SqlConnInfo _existing;
        /// <summary>
        /// True while LoadFrom runs, so that setting the type index does not trigger the
        /// rebuild-and-default handler in the middle of loading.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set only by the OK handler after validation succeeds, so it stays null when the dialog
        /// is cancelled.
        /// </summary>
        public SqlConnInfo Result;

        // 动态控件
        private TextBox _txtFile;
        /// <summary>
        /// These per-type controls exist only while their type's panel is shown. Any field not used
        /// by the current type is null, so code that reads them must match the current type.
        /// </summary>
        private TextBox _txtServer, _txtPort, _txtUser, _txtPwd;
        private ComboBox _cmbDatabase, _cmbCharset;
        private CheckBox _chkRemember, _chkWinAuth;
        private GroupBox _grpOra;
        private TextBox _txtOraHost, _txtOraPort, _txtOraService, _txtOraSid;
        private RadioButton _rbOraService, _rbOraSid;
        private TextBox _txtFolder;
        private ComboBox _cmbEncoding, _cmbDelimiter;
        private NumericUpDown _numBatch;
        private CheckBox _chkQuoted;

        /// <summary>
        /// Layout constants: label column x, control column x, wide and narrow control widths, and
        /// row pitch. Row n places its label at y = n*36+8 and its control at y = n*36+4.
        /// </summary>
        private const int LblX = 20, CtlX = 120, CtlW = 250, CtlW2 = 200, RowH = 36;

        private SqlDbType CurrentType
        {
            // The index is cast straight to the enum. This only works because the items are added
            // in Enum.GetValues order, so the enum values must run 0,1,2… with no gaps.
            get { return (SqlDbType)_cmbType.SelectedIndex; }
        }

        public SqlConnEditForm() : this(null) { }

        public SqlConnEditForm(SqlConnInfo existing)
        {
            _existing = existing;
            Initialize();
            if (existing != null)
            {
                // Initialize has already built the panel for the first type with defaults.
                // LoadFrom rebuilds it for the stored type.
                LoadFrom(existing);
            }
        }

        private void Initialize()
        {
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("微软雅黑", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(500, 446);

            // 连接名 + 类型
            Label lblName = new Label { Text = "连接名:", AutoSize = true, Location = new Point(16, 17) };
            _txtName = new TextBox { Location = new Point(100, 13), Width = 380 };

            Label lblType = new Label { Text = "类型:", AutoSize = true, Location = new Point(16, 51) };
            // DropDownList keeps SelectedIndex always a valid enum position, because free text
            // cannot be typed.
            _cmbType = new ComboBox { Location = new Point(100, 47), Width = CtlW2, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (SqlDbType t in Enum.GetValues(typeof(SqlDbType)))
            {
                _cmbType.Items.Add(SqlDbFactory.DisplayName(t));
            }
            _cmbType.SelectedIndexChanged += delegate
            {
                // When the type changes, the old panel is discarded and the new panel gets fresh
                // defaults. Values typed for the previous type are lost.
                if (_loading) return;
                BuildParamPanel(CurrentType);
                ApplyDefaults(CurrentType);
            };

            // 参数面板
            _pnl = new Panel { Location = new Point(0, 78), Size = new Size(500, 320) };

            _chkDefault = new CheckBox { Text = "设为默认连接", Location = new Point(CtlX, 404), AutoSize = true };
            _btnTest = new Button { Text = "测试连接", Location = new Point(LblX, 400), Width = 90, Height = 30 };
            // Test builds its connection string with forTest true, so the password is included
            // even when "remember" is unchecked.
            _btnTest.Click += delegate { TestConnection(); };

            Button btnOk = new Button { Text = "确定", Location = new Point(310, 400), Width = 80, Height = 30 };
            Button btnCancel = new Button { Text = "退出", Location = new Point(400, 400), Width = 80, Height = 30, DialogResult = DialogResult.Cancel };
            btnOk.Click += delegate
            {
                SqlConnInfo res;
                // When validation fails, TryBuildResult has already shown the message.
                // DialogResult stays unset, so the dialog remains open for correction.
                if (TryBuildResult(false, out res))
                {
                    Result = res;
                    // Setting DialogResult on a modal form closes it, and the caller then reads
                    // Result.
                    DialogResult = DialogResult.OK;
                }
            };

            // The panel and the test button must exist before SelectedIndex is set below, because
            // the change handler writes to both.
            Controls.AddRange(new Control[] {
                lblName, _txtName, lblType, _cmbType, _pnl, _chkDefault, _btnTest, btnOk, btnCancel });
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // Assigning index 0 fires SelectedIndexChanged, because _loading is false here. This
            // builds the first type's panel and applies its defaults and default name.
            _cmbType.SelectedIndex = 0;
            ScreenHelper.Adapt(this);
        }

        // ====== 构建按类型的参数面板 ======
        private void BuildParamPanel(SqlDbType type)
        {
            // 清空控件引用
            _txtFile = null;
            // Every per-type reference is cleared first, so a field from the previous type cannot
            // point at a control that is disposed below.
            _txtServer = _txtPort = _txtUser = _txtPwd = null;
            _cmbDatabase = _cmbCharset = null;
            _chkRemember = _chkWinAuth = null;
            _grpOra = null;
            _txtOraHost = _txtOraPort = _txtOraService = _txtOraSid = null;
            _rbOraService = _rbOraSid = null;
            _txtFolder = null;
            _cmbEncoding = _cmbDelimiter = null;
            _numBatch = null;
            _chkQuoted = null;
            // Controls are removed from index 0 until none remain, because each removal shifts the
            // collection. Each one is disposed so its window handle is released.
            while (_pnl.Controls.Count > 0)
            {
                Control c = _pnl.Controls[0];
                _pnl.Controls.RemoveAt(0);
                c.Dispose();
            }

            // The form caption follows the chosen type, for example the SQLite display name
            // followed by the connection suffix.
            Text = SqlDbFactory.DisplayName(type) + "数据库连接";

            switch (type)
            {
                case SqlDbType.SQLite:
                    BuildFilePanel("数据库文件:", "SQLite数据库|*.db;*.sqlite;*.db3|所有文件|*.*");
                    _btnTest.Visible = true;
                    break;
                case SqlDbType.Access:
                    BuildFilePanel("数据库路径:", "Access数据库|*.accdb;*.mdb|所有文件|*.*");
                    _btnTest.Visible = true;
                    break;
                case SqlDbType.SQLServer:
                    BuildSqlServerPanel();
                    _btnTest.Visible = true;
                    break;
                case SqlDbType.MySQL:
                    BuildMySqlPanel();
                    _btnTest.Visible = true;
                    break;
                case SqlDbType.Oracle:
                    BuildOraclePanel();
                    _btnTest.Visible = true;
                    break;
                case SqlDbType.CsvTxt:
                    BuildCsvPanel();
                    // Every other type shows the test button. Only the CSV/TXT folder source hides
                    // it.
                    _btnTest.Visible = false;   // CSV/TXT 无网络连接测试
                    break;
            }
        }

        private Label RowLabel(string text, int row)
        {
            // Example: row 2 gives a label at y = 2*36+8 = 80 in the label column.
            return new Label { Text = text, AutoSize = true, Location = new Point(LblX, row * RowH + 8) };
        }

        private void BuildFilePanel(string label, string filter)
        {
            _txtFile = new TextBox { Location = new Point(CtlX, 4), Width = 280 };
            Button btnBrowse = new Button { Text = "...", Location = new Point(408, 2), Width = 60, Height = 26 };
            // The filter string passed in decides which file extensions the open dialog offers.
            // Cancelling leaves the path text unchanged.
            btnBrowse.Click += delegate
            {
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Filter = filter;
                    if (dlg.ShowDialog() == DialogResult.OK) _txtFile.Text = dlg.FileName;
                }
            };
            _pnl.Controls.AddRange(new Control[] { RowLabel(label, 0), _txtFile, btnBrowse });
        }

        private void BuildSqlServerPanel()
        {
            int row = 0;
            _txtServer = new TextBox { Location = new Point(CtlX, row * RowH + 4), Width = CtlW };
            row++;
            // DropDown, not DropDownList, so a database name can be typed by hand as well as
            // picked from the fetched list.
            _cmbDatabase = new ComboBox { Location = new Point(CtlX, row * RowH + 4), Width = CtlW2, DropDownStyle = ComboBoxStyle.DropDown };
            Button btnDbGet = new Button { Text = "获取", Location = new Point(328, row * RowH + 2), Width = 46, Height = 26 };
            btnDbGet.Click += delegate { FetchDatabases(); };
            row++;
            _txtUser = new TextBox { Location = new Point(CtlX, row * RowH + 4), Width = CtlW };
            row++;
            _txtPwd = new TextBox { Location = new Point(CtlX, row * RowH + 4), Width = CtlW2, PasswordChar = '●' };
            _chkRemember = new CheckBox { Text = "记住", Location = new Point(328, row * RowH + 7), AutoSize = true, Checked = true };
            row++;
            _chkWinAuth = new CheckBox { Text = "Windows验证登录", Location = new Point(CtlX, row * RowH + 7), AutoSize = true };
            // Windows authentication disables the user name, password and remember controls. It
            // only changes Enabled; their text is kept.
            _chkWinAuth.CheckedChanged += delegate { bool en = !_chkWinAuth.Checked; _txtUser.Enabled = _txtPwd.Enabled = _chkRemember.Enabled = en; };
            _pnl.Controls.AddRange(new Control[] {
                RowLabel("服务器:", 0), _txtServer,
                RowLabel("数据库:", 1), _cmbDatabase, btnDbGet,
                RowLabel("用户名:", 2), _txtUser,
                RowLabel("密  码:", 3), _txtPwd, _chkRemember,
                _chkWinAuth });
        }

        private void BuildMySqlPanel()
        {
            int row = 0;
            _txtServer = new TextBox { Location = new Point(CtlX, row * RowH + 4), Width = CtlW };
            row++;
            _txtPort = new TextBox { Location = new Point(CtlX, row * RowH + 4), Width = CtlW };
            row++;
            _txtUser = new TextBox { Location = new Point(CtlX, row * RowH + 4), Width = CtlW };
            row++;
            _txtPwd = new TextBox { Location = new Point(CtlX, row * RowH + 4), Width = CtlW2, PasswordChar = '●' };
            _chkRemember = new CheckBox { Text = "记住", Location = new Point(328, row * RowH + 7), AutoSize = true, Checked = true };
            row++;
            // MySQL places the database row after the credentials, so that the fetch button uses a
            // server, port, user and password that are already filled in.
            _cmbDatabase = new ComboBox { Location = new Point(CtlX, row * RowH + 4), Width = CtlW2, DropDownStyle = ComboBoxStyle.DropDown };
            Button btnDbGet = new Button { Text = "获取", Location = new Point(328, row * RowH + 2), Width = 46, Height = 26 };
            btnDbGet.Click += delegate { FetchDatabases(); };
            row++;
            // DropDownList limits the charset to these five names. LoadFrom falls back to the
            // first one, utf8mb4, when a stored charset is not in the list.
            _cmbCharset = new ComboBox { Location = new Point(CtlX, row * RowH + 4), Width = CtlW, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbCharset.Items.AddRange(new object[] { "utf8mb4", "utf8", "gbk", "gb2312", "latin1" });
            _pnl.Controls.AddRange(new Control[] {
                RowLabel("服务器:", 0), _txtServer,
                RowLabel("端口号:", 1), _txtPort,
                RowLabel("用户名:", 2), _txtUser,
                RowLabel("密  码:", 3), _txtPwd, _chkRemember,
                RowLabel("数据库:", 4), _cmbDatabase, btnDbGet,
                RowLabel("编  码:", 5), _cmbCharset });
        }

        private void BuildOraclePanel()
        {
            int row = 0;
            _txtUser = new TextBox { Location = new Point(CtlX, row * RowH + 4), Width = CtlW };
            row++;
            _txtPwd = new TextBox { Location = new Point(CtlX, row * RowH + 4), Width = CtlW2, PasswordChar = '●' };
            _chkRemember = new CheckBox { Text = "记住", Location = new Point(328, row * RowH + 7), AutoSize = true, Checked = true };
            row++;
            // Host, port and service/SID sit in a group box below the credential rows. Coordinates
            // of its children are relative to the group box, not the panel.
            _grpOra = new GroupBox { Text = "数据源", Location = new Point(40, row * RowH), Size = new Size(430, 190) };
            _txtOraHost = new TextBox { Location = new Point(90, 22), Width = 240 };
            _txtOraPort = new TextBox { Location = new Point(90, 56), Width = 240 };
            _rbOraService = new RadioButton { Text = "服务名:", Location = new Point(16, 96), AutoSize = true, Checked = true };
            _txtOraService = new TextBox { Location = new Point(90, 92), Width = 240 };
            _rbOraSid = new RadioButton { Text = "SID:", Location = new Point(16, 130), AutoSize = true };
            _txtOraSid = new TextBox { Location = new Point(90, 126), Width = 240, Enabled = false };
            // Both radio buttons share one container, so checking either one changes the service
            // button's Checked state. This single handler therefore keeps exactly one of the two
            // text boxes enabled.
            _rbOraService.CheckedChanged += delegate { _txtOraService.Enabled = _rbOraService.Checked; _txtOraSid.Enabled = _rbOraSid.Checked; };
            _grpOra.Controls.AddRange(new Control[] {
                new Label { Text = "主机名:", AutoSize = true, Location = new Point(LblX, 26) }, _txtOraHost,
                new Label { Text = "端口:", AutoSize = true, Location = new Point(LblX, 60) }, _txtOraPort,
                _rbOraService, _txtOraService,
                _rbOraSid, _txtOraSid });
            _pnl.Controls.AddRange(new Control[] {
                RowLabel("用户名:", 0), _txtUser,
                RowLabel("密  码:", 1), _txtPwd, _chkRemember,
                _grpOra });
        }

        private void BuildCsvPanel()
        {
            int row = 0;
            _txtFolder = new TextBox { Location = new Point(CtlX, row * RowH + 4), Width = 280 };
            Button btnBrowse = new Button { Text = "...", Location = new Point(408, row * RowH + 2), Width = 60, Height = 26 };
            btnBrowse.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "选择存放 CSV/TXT 文件的文件夹";
                    if (dlg.ShowDialog() == DialogResult.OK) _txtFolder.Text = dlg.SelectedPath;
                }
            };
            row++;
            _cmbEncoding = new ComboBox { Location = new Point(CtlX, row * RowH + 4), Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbEncoding.Items.AddRange(CsvConnSettings.EncodingNames);
            Label lblBatch = new Label { Text = "批量系数:", AutoSize = true, Location = new Point(300, row * RowH + 8) };
            // The batch factor runs from 0.1 to 10 in steps of 0.1 and starts at 1.0.
            // BuildConnectionString writes it with one decimal place.
            _numBatch = new NumericUpDown
            {
                Location = new Point(380, row * RowH + 4), Width = 80,
                DecimalPlaces = 1, Minimum = 0.1m, Maximum = 10m, Increment = 0.1m, Value = 1m
            };
            row++;
            _cmbDelimiter = new ComboBox { Location = new Point(CtlX, row * RowH + 4), Width = CtlW, DropDownStyle = ComboBoxStyle.DropDownList };
            // Only the display keys go into the list. Later the selected index is used to look up
            // the matching Value in the same Delimiters array, so list order and array order must
            // stay aligned.
            foreach (System.Collections.Generic.KeyValuePair<string, string> kv in CsvConnSettings.Delimiters)
            {
                _cmbDelimiter.Items.Add(kv.Key);
            }
            row++;
            _chkQuoted = new CheckBox { Text = "记录中可能包含列分隔符（字段用引号包裹）", Location = new Point(CtlX, row * RowH + 7), AutoSize = true, Checked = true };
            _pnl.Controls.AddRange(new Control[] {
                RowLabel("文件夹:", 0), _txtFolder, btnBrowse,
                RowLabel("编  码:", 1), _cmbEncoding, lblBatch, _numBatch,
                RowLabel("列分隔符:", 2), _cmbDelimiter,
                _chkQuoted });
        }

        /// <summary>按数据库类型设置默认值，并按需设置连接名</summary>
        private void ApplyDefaults(SqlDbType type, bool setName = true)
        {
            // SQLite and Access have no defaults here, so their file path stays empty. CSV/TXT
            // selects the first encoding and delimiter, so SelectedItem and SelectedIndex are
            // valid before any connection string is built.
            switch (type)
            {
                case SqlDbType.SQLServer:
                    _txtServer.Text = "127.0.0.1";
                    _txtUser.Text = "sa";
                    _cmbDatabase.Text = "master";
                    _chkRemember.Checked = true;
                    break;
                case SqlDbType.MySQL:
                    _txtServer.Text = "127.0.0.1";
                    _txtPort.Text = "3306";
                    _txtUser.Text = "root";
                    _cmbCharset.SelectedIndex = 0;
                    _chkRemember.Checked = true;
                    break;
                case SqlDbType.Oracle:
                    _txtOraHost.Text = "127.0.0.1";
                    _txtOraPort.Text = "1521";
                    _txtOraService.Text = "orcl";
                    _txtUser.Text = "scott";
                    _chkRemember.Checked = true;
                    break;
                case SqlDbType.CsvTxt:
                    _cmbEncoding.SelectedIndex = 0;
                    _cmbDelimiter.SelectedIndex = 0;
                    break;
            }
            if (setName)
            {
                // 连接名为空或仍是默认形式时，给一个类型相关的默认名
                if (string.IsNullOrWhiteSpace(_txtName.Text) || _txtName.Text.EndsWith("连接") || _txtName.Text.EndsWith("Conn"))
                {
                    // The enum name is inserted, so switching to MySQL gives "FirstMySQLConn". A
                    // name the user typed that does not end in either suffix is left alone.
                    _txtName.Text = "First" + type + "Conn";
                }
            }
        }

        // ====== 获取数据库列表 ======
        private void FetchDatabases()
        {
            // Only the SQL Server and MySQL panels have a fetch button, and both create
            // _txtServer, _txtUser and _txtPwd. The SQL Server panel has no port box, so null is
            // passed for the port in that case.
            SqlDbType type = CurrentType;
            try
            {
                Cursor = Cursors.WaitCursor;
                // The password is passed raw here, whatever the remember box says. Windows
                // authentication applies only to SQL Server and the charset only to MySQL.
                System.Collections.Generic.List<string> dbs = SqlDbFactory.GetDatabases(
                    type,
                    _txtServer.Text.Trim(),
                    _txtPort == null ? null : _txtPort.Text.Trim(),
                    _txtUser.Text.Trim(),
                    _txtPwd.Text,
                    type == SqlDbType.SQLServer && _chkWinAuth.Checked,
                    type == SqlDbType.MySQL ? (string)_cmbCharset.SelectedItem : null);
                // A null list returns quietly. The finally block still restores the cursor.
                if (dbs == null) return;
                // Clearing the items would not keep the typed database name, so it is saved first
                // and put back. With no name, the first fetched database is selected instead.
                string current = _cmbDatabase.Text;
                _cmbDatabase.Items.Clear();
                foreach (string d in dbs) _cmbDatabase.Items.Add(d);
                if (!string.IsNullOrEmpty(current)) _cmbDatabase.Text = current;
                else if (_cmbDatabase.Items.Count > 0) _cmbDatabase.SelectedIndex = 0;
                if (dbs.Count == 0) MessageBox.Show("未获取到数据库列表", "提示");
            }
            catch (Exception ex)
            {
                // The outermost exception is unwrapped first, so the message shows the inner error
                // text rather than a wrapper's.
                MessageBox.Show("获取数据库列表失败：" + ExceptionHelper.Unwrap(ex).Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        // ====== 加载已有连接 ======
        private void LoadFrom(SqlConnInfo info)
        {
            // The guard is raised before the type index is set, so the handler does not rebuild
            // the panel or overwrite the name. The rebuild is then done explicitly below.
            _loading = true;
            _txtName.Text = info.Name;
            _cmbType.SelectedIndex = (int)info.DbType;
            BuildParamPanel(info.DbType);
            // Defaults are applied first with setName false. Keys missing from the stored string
            // therefore keep the type defaults, and the stored name is not replaced.
            ApplyDefaults(info.DbType, setName: false);
            _chkDefault.Checked = info.IsDefault;

            // The same key=value parser is used for every type, including the CSV/TXT source.
            System.Collections.Generic.Dictionary<string, string> d = CsvConnSettings.Parse(info.ConnectionString);
            switch (info.DbType)
            {
                case SqlDbType.SQLite:
                case SqlDbType.Access:
                    _txtFile.Text = d.ValueOrDefault("Data Source");
                    break;
                case SqlDbType.SQLServer:
                    _txtServer.Text = d.ValueOrDefault("Data Source") ?? "127.0.0.1";
                    _cmbDatabase.Text = d.ValueOrDefault("Initial Catalog");
                    _txtUser.Text = d.ValueOrDefault("User ID") ?? "sa";
                    _txtPwd.Text = d.ValueOrDefault("Password") ?? "";
                    // Windows authentication is detected when Integrated Security is "true" or
                    // "sspi", ignoring case. Any other value or a missing key leaves it unchecked.
                    bool win = string.Equals(d.ValueOrDefault("Integrated Security"), "true", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(d.ValueOrDefault("Integrated Security"), "sspi", StringComparison.OrdinalIgnoreCase);
                    _chkWinAuth.Checked = win;
                    // "Remember" is restored as checked only when a password was actually saved,
                    // because BuildConnectionString writes an empty password when it is unchecked.
                    _chkRemember.Checked = !string.IsNullOrEmpty(_txtPwd.Text);
                    break;
                case SqlDbType.MySQL:
                    _txtServer.Text = d.ValueOrDefault("Server") ?? "127.0.0.1";
                    _txtPort.Text = d.ValueOrDefault("Port") ?? "3306";
                    // Both the MySQL short keys (Uid, Pwd) and the long ones (User ID, Password)
                    // are accepted. The short form is tried first.
                    _txtUser.Text = d.ValueOrDefault("Uid") ?? d.ValueOrDefault("User ID") ?? "root";
                    _txtPwd.Text = d.ValueOrDefault("Pwd") ?? d.ValueOrDefault("Password") ?? "";
                    _cmbDatabase.Text = d.ValueOrDefault("Database");
                    string cs = d.ValueOrDefault("Character Set") ?? "utf8mb4";
                    int ci = _cmbCharset.Items.IndexOf(cs);
                    _cmbCharset.SelectedIndex = ci >= 0 ? ci : 0;
                    _chkRemember.Checked = !string.IsNullOrEmpty(_txtPwd.Text);
                    break;
                case SqlDbType.Oracle:
                    _txtUser.Text = d.ValueOrDefault("User Id") ?? "scott";
                    _txtPwd.Text = d.ValueOrDefault("Password") ?? "";
                    _chkRemember.Checked = !string.IsNullOrEmpty(_txtPwd.Text);
                    ParseOracleDataSource(d.ValueOrDefault("Data Source"));
                    break;
                case SqlDbType.CsvTxt:
                    _txtFolder.Text = d.ValueOrDefault("Data Source");
                    // The stored code page is mapped back to an encoding name. If that name is not
                    // in the list, the first encoding is used.
                    string enc = CsvConnSettings.CodePageToEncodingName(d.ValueOrDefault("CharacterSet"));
                    int ei = _cmbEncoding.Items.IndexOf(enc);
                    _cmbEncoding.SelectedIndex = ei >= 0 ? ei : 0;
                    // The delimiter is read from the raw connection string, not the parsed
                    // dictionary, and matched against the Value of each Delimiters entry. If none
                    // matches, index 0 is used.
                    string delim = CsvConnSettings.GetDelimiter(info.ConnectionString);
                    int di = -1;
                    for (int i = 0; i < CsvConnSettings.Delimiters.Length; i++)
                    {
                        if (CsvConnSettings.Delimiters[i].Value == delim) { di = i; break; }
                    }
                    _cmbDelimiter.SelectedIndex = di >= 0 ? di : 0;
                    decimal bat;
                    // A missing, unparsable or non-positive BatchFactor falls back to 1.0.
                    _numBatch.Value = decimal.TryParse(d.ValueOrDefault("BatchFactor"), out bat) && bat > 0 ? bat : 1m;
                    // Only an explicit "0" turns quoting off, so a missing Quoted key leaves it
                    // checked.
                    _chkQuoted.Checked = d.ValueOrDefault("Quoted") != "0";
                    break;
            }
            _loading = false;
        }

        /// <summary>解析 Oracle Data Source（HOST/PORT/SERVICE_NAME/SID 描述符或 host:port/service 简易格式）</summary>
        private void ParseOracleDataSource(string ds)
        {
            if (string.IsNullOrWhiteSpace(ds)) return;
            string host = "127.0.0.1", port = "1521", svc = "orcl", sid = "";
            bool isSid = false;
            // A HOST key means the descriptor form, for example
            // "(ADDRESS=(HOST=db1)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=orcl))", which yields
            // db1, 1521 and orcl.
            int hostKey = ds.IndexOf("HOST", StringComparison.OrdinalIgnoreCase);
            if (hostKey >= 0)
            {
                host = ExtractParenthesizedValue(ds, hostKey);
                int portKey = ds.IndexOf("PORT", StringComparison.OrdinalIgnoreCase);
                if (portKey >= 0) port = ExtractParenthesizedValue(ds, portKey);
                int serviceKey = ds.IndexOf("SERVICE_NAME", StringComparison.OrdinalIgnoreCase);
                // SERVICE_NAME wins when both are present. SID is searched with its opening
                // parenthesis, so it only matches a group that starts with SID.
                int sidKey = ds.IndexOf("(SID", StringComparison.OrdinalIgnoreCase);
                if (serviceKey >= 0) svc = ExtractParenthesizedValue(ds, serviceKey);
                else if (sidKey >= 0) { sid = ExtractParenthesizedValue(ds, sidKey); isSid = true; }
            }
            else
            {
                // host:port/service 简易格式
                string p = ds;
                // Example: "db1:1521/orcl" splits at the slash into service "orcl", then at the
                // colon into host "db1" and port "1521". Plain "db1" sets only the host.
                int slash = p.IndexOf('/');
                if (slash >= 0) { svc = p.Substring(slash + 1); p = p.Substring(0, slash); }
                int colon = p.IndexOf(':');
                if (colon >= 0) { host = p.Substring(0, colon); port = p.Substring(colon + 1); }
                else host = p;
            }
            _txtOraHost.Text = host;
            _txtOraPort.Text = port;
            // Exactly one radio button is checked, which also switches which text box is enabled
            // through the radio handler.
            if (isSid) { _rbOraSid.Checked = true; _txtOraSid.Text = sid; }
            else { _rbOraService.Checked = true; _txtOraService.Text = svc; }
        }

        private static string ExtractParenthesizedValue(string s, int keyIdx)
        {
            // The search starts at the key's position, so the first '=' after the key begins the
            // value. The value runs to the next ')' or to the end of the string, and is trimmed.
            // Example: "HOST = db1)" gives "db1". With no '=' the result is an empty string.
            int eq = s.IndexOf('=', keyIdx);
            if (eq < 0) return "";
            int end = s.IndexOf(')', eq);
            if (end < 0) end = s.Length;
            return s.Substring(eq + 1, end - eq - 1).Trim();
        }

        // ====== 组装连接串 ======
        private string BuildConnectionString(bool forTest)
        {
            // The string is built from the current type's panel controls, so it must be called
            // only after that panel is built. An unmatched type yields an empty string.
            switch (CurrentType)
            {
                case SqlDbType.SQLite:
                    // SQLite and Access use only the trimmed file path, each with its own fixed
                    // options. Access validation also checks that the file exists.
                    return "Data Source=" + _txtFile.Text.Trim() + ";Version=3;";
                case SqlDbType.Access:
                    return "Data Source=" + _txtFile.Text.Trim() + ";Persist Security Info=False;";
                case SqlDbType.SQLServer:
                    // Windows authentication leaves out User ID and Password entirely, so the
                    // remember setting has no effect on this branch.
                    if (_chkWinAuth.Checked)
                    {
                        return "Data Source=" + _txtServer.Text.Trim()
                            + ";Initial Catalog=" + _cmbDatabase.Text.Trim()
                            + ";Integrated Security=True;Encrypt=False;TrustServerCertificate=True;";
                    }
                    return "Data Source=" + _txtServer.Text.Trim()
                        + ";Initial Catalog=" + _cmbDatabase.Text.Trim()
                        + ";User ID=" + _txtUser.Text.Trim()
                        + ";Password=" + PwdForCs(_txtPwd.Text, forTest)
                        + ";Encrypt=False;TrustServerCertificate=True;";
                case SqlDbType.MySQL:
                    // An empty port becomes 3306. The charset is whatever list item is selected,
                    // which ApplyDefaults ensures is set.
                    return string.Format("Server={0};Port={1};Database={2};Uid={3};Pwd={4};Character Set={5};SslMode=None;",
                        _txtServer.Text.Trim(), _txtPort.Text.Trim() == "" ? "3306" : _txtPort.Text.Trim(),
                        _cmbDatabase.Text.Trim(), _txtUser.Text.Trim(),
                        PwdForCs(_txtPwd.Text, forTest), _cmbCharset.SelectedItem);
                case SqlDbType.Oracle:
                    string ds;
                    // The same TCP descriptor is built either way. Only the CONNECT_DATA key
                    // changes, to SID or SERVICE_NAME, following the checked radio button.
                    if (_rbOraSid.Checked)
                    {
                        ds = "(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=" + _txtOraHost.Text.Trim()
                            + ")(PORT=" + _txtOraPort.Text.Trim() + "))(CONNECT_DATA=(SID="
                            + _txtOraSid.Text.Trim() + ")))";
                    }
                    else
                    {
                        ds = "(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=" + _txtOraHost.Text.Trim()
                            + ")(PORT=" + _txtOraPort.Text.Trim() + "))(CONNECT_DATA=(SERVICE_NAME="
                            + _txtOraService.Text.Trim() + ")))";
                    }
                    return "User Id=" + _txtUser.Text.Trim() + ";Password=" + PwdForCs(_txtPwd.Text, forTest)
                        + ";Data Source=" + ds + ";";
                case SqlDbType.CsvTxt:
                    // The delimiter is URI-escaped because characters such as ';' would otherwise
                    // break the key=value list. HDR=Yes is always written.
                    string cp = CsvConnSettings.EncodingToCodePage((string)_cmbEncoding.SelectedItem);
                    string delim = CsvConnSettings.Delimiters[_cmbDelimiter.SelectedIndex].Value;
                    return "Data Source=" + _txtFolder.Text.Trim()
                        + ";HDR=Yes;CharacterSet=" + cp
                        + ";Delimiter=" + Uri.EscapeDataString(delim)
                        + ";Quoted=" + (_chkQuoted.Checked ? "1" : "0")
                        + ";BatchFactor=" + _numBatch.Value.ToString("0.0") + ";";
            }
            return "";
        }

        /// <summary>源连接串中的密码：测试或记住时写入，否则置空</summary>
        private string PwdForCs(string pwd, bool forTest)
        {
            // A test always gets the real password. A saved connection keeps it only when
            // "remember" is checked, otherwise Password= is written with an empty value.
            if (forTest || _chkRemember.Checked) return pwd;
            return "";
        }

        private bool TryBuildResult(bool forTest, out SqlConnInfo result)
        {
            result = null;
            SqlDbType type = CurrentType;

            // 输入验证
            string err = null;
            // Only the first failing check for the current type is reported. Access and CSV/TXT
            // also check that the path exists on disk, while SQLite only checks for non-empty
            // text. SQL Server requires a user name only without Windows authentication.
            switch (type)
            {
                case SqlDbType.SQLite:
                    if (string.IsNullOrWhiteSpace(_txtFile.Text)) err = "请选择数据库文件";
                    break;
                case SqlDbType.Access:
                    if (string.IsNullOrWhiteSpace(_txtFile.Text)) err = "请选择数据库路径";
                    else if (!File.Exists(_txtFile.Text.Trim())) err = "Access 数据库文件不存在";
                    break;
                case SqlDbType.SQLServer:
                    if (string.IsNullOrWhiteSpace(_txtServer.Text)) err = "请填写服务器";
                    else if (string.IsNullOrWhiteSpace(_cmbDatabase.Text)) err = "请填写或获取数据库";
                    else if (!_chkWinAuth.Checked && string.IsNullOrWhiteSpace(_txtUser.Text)) err = "请填写用户名";
                    break;
                case SqlDbType.MySQL:
                    if (string.IsNullOrWhiteSpace(_txtServer.Text)) err = "请填写服务器";
                    else if (string.IsNullOrWhiteSpace(_txtUser.Text)) err = "请填写用户名";
                    break;
                case SqlDbType.Oracle:
                    if (string.IsNullOrWhiteSpace(_txtUser.Text)) err = "请填写用户名";
                    else if (string.IsNullOrWhiteSpace(_txtOraHost.Text)) err = "请填写主机名";
                    else if (_rbOraService.Checked && string.IsNullOrWhiteSpace(_txtOraService.Text)) err = "请填写服务名";
                    else if (_rbOraSid.Checked && string.IsNullOrWhiteSpace(_txtOraSid.Text)) err = "请填写 SID";
                    break;
                case SqlDbType.CsvTxt:
                    if (string.IsNullOrWhiteSpace(_txtFolder.Text) || !Directory.Exists(_txtFolder.Text.Trim()))
                        err = "请选择有效的文件夹";
                    break;
            }
            if (err != null)
            {
                MessageBox.Show(err, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            string name = _txtName.Text.Trim();
            // A blank name becomes "First" plus the enum name plus "Conn", the same pattern
            // ApplyDefaults uses.
            if (string.IsNullOrEmpty(name)) name = "First" + type.ToString() + "Conn";
            // Editing keeps the existing Id. A new connection gets the first 8 hex digits of a new
            // GUID, whose "N" format has 32 hex digits and no hyphens.
            result = new SqlConnInfo
            {
                Id = _existing?.Id ?? Guid.NewGuid().ToString("N").Substring(0, 8),
                Name = name,
                DbType = type,
                ConnectionString = BuildConnectionString(forTest),
                IsDefault = _chkDefault.Checked,
            };
            return true;
        }

        // ====== 测试连接 ======
        private void TestConnection()
        {
            SqlConnInfo info;
            // The same validation as OK runs here. An invalid form shows its warning and stops
            // before any connection attempt.
            if (!TryBuildResult(forTest: true, out info)) return;
            string err;
            Cursor = Cursors.WaitCursor;
            // Test returns null on success or an error message on failure. The finally block
            // restores the cursor even if Test throws, and the exception still propagates.
            try { err = SqlDbFactory.Test(info); }
            finally { Cursor = Cursors.Default; }
            if (err == null)
            {
                MessageBox.Show("连接成功！", "测试连接", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("连接失败：" + err, "测试连接", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
