/*
 * Three WinForms windows make up the memo feature, and all memo data passes through MemoManager.
 * MemoMainForm lists the stored memos. It re-renders only when MemoManager.MemosChanged fires, so
 * after add, edit or delete it never refreshes itself. Add and edit open a modal MemoEditForm, and
 * its ResultMemo goes to MemoManager only when the dialog returns OK. The two notification
 * checkboxes write straight into MemoManager.Settings and save at once. MemoReminderForm shows one
 * memo read-only.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using MemoItem = AlmeRia.MemoItem;

namespace ExcelMergePlugin
{
    // ---------- 独立备忘录主窗口 ----------
    public class MemoMainForm : Form
    {
        private readonly Excel.Application _excelApp;
        private ListView _listView;
        private Button _btnAdd, _btnEdit, _btnDelete, _btnExport, _btnImport, _btnClose;
        private DateTimePicker _dpkFilter;
        private CheckBox _chkFilter;
        private Label _lblCount;
        private CheckBox _chkExcelOpenNotify;
        private CheckBox _chkExcelClosedNotify;
        private LinkLabel _lnkVideo;

        public MemoMainForm(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            // The subscription is dropped on FormClosing so the static event stops calling
            // RefreshList on a closed form.
            MemoManager.MemosChanged += RefreshList;
            FormClosing += (s, e) => MemoManager.MemosChanged -= RefreshList;
            InitializeComponent();
            // This must follow InitializeComponent, because RefreshList reads _listView,
            // _chkFilter and _dpkFilter.
            RefreshList();
        }

        /// <summary>
        /// Controls are stacked by advancing topY. The notification checkboxes take their starting
        /// state from MemoManager.Settings here, so Settings must be loaded before the form is
        /// built.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "备忘录";
            Width = 720;
            Height = 620;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("微软雅黑", 9F);
            ShowInTaskbar = false;
            TopMost = true;

            // ---------- 顶部筛选栏 ----------
            int topY = 15;
            Label lblFilter = new Label
            {
                Text = "按日期筛选：",
                Left = 15, Top = topY + 4, Width = 80
            };
            Controls.Add(lblFilter);

            _chkFilter = new CheckBox
            {
                Left = 180, Top = topY + 4, Text = "启用"
            };
            _chkFilter.CheckedChanged += (s, e) => RefreshList();
            Controls.Add(_chkFilter);

            _dpkFilter = new DateTimePicker
            {
                Left = 315, Top = topY, Width = 140,
                Format = DateTimePickerFormat.Short
            };
            _dpkFilter.ValueChanged += (s, e) => { if (_chkFilter.Checked) RefreshList(); };
            Controls.Add(_dpkFilter);

            _lblCount = new Label
            {
                Left = 540, Top = topY + 4, Width = 160,
                ForeColor = Color.Gray, Text = ""
            };
            Controls.Add(_lblCount);

            // ---------- 列表 ----------
            topY += 35;
            _listView = new ListView
            {
                Left = 15, Top = topY, Width = 670, Height = 360,
                View = View.Details, FullRowSelect = true, GridLines = true,
                MultiSelect = false, Sorting = SortOrder.Descending
            };
            _listView.Columns.Add("标题", 180);
            _listView.Columns.Add("日期", 90);
            _listView.Columns.Add("提醒时间", 120);
            _listView.Columns.Add("内容", 250);
            _listView.DoubleClick += (s, e) => EditMemo();
            Controls.Add(_listView);

            // ---------- 弹窗选项 ----------
            topY += 370;
            _chkExcelOpenNotify = new CheckBox
            {
                Left = 15, Top = topY, Text = "Excel打开时弹窗提醒", Width = 180,
                Checked = MemoManager.Settings.EnableWhenExcelOpen
            };
            _chkExcelOpenNotify.CheckedChanged += (s, e) =>
            {
                MemoManager.Settings.EnableWhenExcelOpen = _chkExcelOpenNotify.Checked;
                MemoManager.SaveSettings();
            };
            Controls.Add(_chkExcelOpenNotify);

            _chkExcelClosedNotify = new CheckBox
            {
                Left = 215, Top = topY, Text = "Excel关闭时弹窗提醒", Width = 180,
                Checked = MemoManager.Settings.EnableWhenExcelClosed
            };
            _chkExcelClosedNotify.CheckedChanged += (s, e) =>
            {
                MemoManager.Settings.EnableWhenExcelClosed = _chkExcelClosedNotify.Checked;
                MemoManager.SaveSettings();
            };
            Controls.Add(_chkExcelClosedNotify);

            // ---------- 底部按钮 ----------
            topY += 30;
            _btnAdd = new Button { Left = 15, Top = topY, Width = 90, Height = 32, Text = "新增" };
            _btnAdd.Click += (s, e) => AddMemo();
            Controls.Add(_btnAdd);

            _btnEdit = new Button { Left = 115, Top = topY, Width = 90, Height = 32, Text = "编辑" };
            _btnEdit.Click += (s, e) => EditMemo();
            Controls.Add(_btnEdit);

            _btnDelete = new Button { Left = 215, Top = topY, Width = 90, Height = 32, Text = "删除" };
            _btnDelete.Click += (s, e) => DeleteMemo();
            Controls.Add(_btnDelete);

            _btnImport = new Button { Left = 325, Top = topY, Width = 90, Height = 32, Text = "导入" };
            _btnImport.Click += (s, e) => ImportMemos();
            Controls.Add(_btnImport);

            _btnExport = new Button { Left = 425, Top = topY, Width = 90, Height = 32, Text = "导出备份" };
            _btnExport.Click += (s, e) => ExportMemos();
            Controls.Add(_btnExport);

            _btnClose = new Button { Left = 595, Top = topY, Width = 90, Height = 32, Text = "关闭" };
            _btnClose.Click += (s, e) => Close();
            Controls.Add(_btnClose);

            // ---------- 视频链接 ----------
            topY += 45;
            _lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Left = 15, Top = topY,
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            _lnkVideo.LinkClicked += (s, e) =>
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
            Controls.Add(_lnkVideo);

            AcceptButton = _btnAdd;
            CancelButton = _btnClose;
            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Rebuilds every row from MemoManager, so any change that raises MemosChanged is shown in
        /// full. When the filter is on, only the calendar date is compared, so a memo at 23:59
        /// still matches its day.
        /// </summary>
        private void RefreshList()
        {
            _listView.Items.Clear();
            var all = MemoManager.GetAllMemos();

            // 应用筛选
            if (_chkFilter.Checked)
            {
                var filterDate = _dpkFilter.Value.Date;
                // The filter works on the list that is displayed and leaves the stored memos
                // unchanged.
                all = all.Where(m => m.MemoDate.Date == filterDate).ToList();
            }

            foreach (var m in all)
            {
                var lvi = new ListViewItem(m.Title);
                // The Id kept in Tag is how edit and delete find the memo again.
                lvi.Tag = m.Id;
                lvi.SubItems.Add(m.MemoDate.ToString("yyyy-MM-dd"));
                lvi.SubItems.Add(m.ReminderEnabled && m.ReminderTime.HasValue
                    ? m.ReminderTime.Value.ToString("yyyy-MM-dd HH:mm") : "无提醒");
                // Content of, say, 45 characters is shown as its first 30 followed by "...".
                lvi.SubItems.Add(m.Content.Length > 30 ? m.Content.Substring(0, 30) + "..." : m.Content);

                // 状态标记
                if (m.ReminderEnabled && m.ReminderTime.HasValue)
                {
                    if (m.ReminderTime.Value < DateTime.Now)
                        lvi.ForeColor = Color.Gray; // 已过期
                    else
                        lvi.ForeColor = Color.FromArgb(237, 170, 90); // 即将提醒
                }

                // With Sorting set to Descending, the ListView orders rows by item text, which is
                // the title, not the date.
                _listView.Items.Add(lvi);
            }

            // The count is the filtered count when the filter is on.
            _lblCount.Text = $"共 {all.Count} 条记录";
        }

        /// <summary>
        /// Returns null when nothing is selected. Callers treat null and an empty string alike.
        /// </summary>
        private string GetSelectedMemoId()
        {
            if (_listView.SelectedItems.Count == 0) return null;
            return _listView.SelectedItems[0].Tag as string;
        }

        private void AddMemo()
        {
            // A null argument puts the edit form in add mode.
            var dlg = new MemoEditForm(null);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                MemoManager.AddMemo(dlg.ResultMemo);
                MessageBox.Show("备忘录已添加。", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void EditMemo()
        {
            var id = GetSelectedMemoId();
            if (string.IsNullOrEmpty(id))
            {
                MessageBox.Show("请先选择一条备忘录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var memo = MemoManager.GetMemo(id);
            // The memo may no longer exist after the list was built. That case returns without a
            // message.
            if (memo == null) return;

            // The dialog never changes this object. OnOK builds a new MemoItem that reuses its Id.
            var dlg = new MemoEditForm(memo);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                MemoManager.UpdateMemo(dlg.ResultMemo);
                MessageBox.Show("备忘录已更新。", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void DeleteMemo()
        {
            var id = GetSelectedMemoId();
            if (string.IsNullOrEmpty(id))
            {
                MessageBox.Show("请先选择一条备忘录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show("确定删除这条备忘录吗？", "确认删除",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                MemoManager.DeleteMemo(id);
                MessageBox.Show("已删除。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ExportMemos()
        {
            var saveFile = new SaveFileDialog
            {
                Filter = "Excel 文件 (*.xlsx)|*.xlsx",
                FileName = $"备忘录备份_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                Title = "导出备忘录备份"
            };
            if (saveFile.ShowDialog(this) == DialogResult.OK)
            {
                try
                {
                    MemoManager.ExportToExcel(saveFile.FileName);
                    // The count comes from all stored memos, not from the filtered view.
                    MessageBox.Show($"已导出 {MemoManager.GetAllMemos().Count} 条备忘录。",
                        "导出成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void ImportMemos()
        {
            var openFile = new OpenFileDialog
            {
                Filter = "Excel 文件 (*.xlsx;*.xls)|*.xlsx;*.xls",
                Title = "导入备忘录"
            };
            if (openFile.ShowDialog(this) == DialogResult.OK)
            {
                try
                {
                    // The number shown is whatever ImportFromExcel returns.
                    int count = MemoManager.ImportFromExcel(openFile.FileName);
                    MessageBox.Show($"成功导入 {count} 条备忘录。", "导入完成",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("导入失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }

    // ---------- 备忘录编辑对话框 ----------
    public class MemoEditForm : Form
    {
        private TextBox _txtTitle, _txtContent;
        private DateTimePicker _dpkDate, _dpkReminderDate, _dpkReminderTime;
        private CheckBox _chkReminder;
        private Button _btnOK, _btnCancel;
        /// <summary>
        /// Null means add mode. It decides the window title and whether OnOK keeps an existing Id.
        /// </summary>
        private readonly MemoItem _original;

        /// <summary>
        /// Set only when OnOK accepts the input, so it stays null after Cancel.
        /// </summary>
        public MemoItem ResultMemo { get; private set; }

        public MemoEditForm(MemoItem memo)
        {
            _original = memo;
            // _original has to be assigned before this call, because InitializeComponent picks the
            // title from it.
            InitializeComponent();
            if (memo != null)
                LoadData(memo);
        }

        /// <summary>
        /// The buttons are centred with (ClientSize.Width - 195) / 2. Here 195 is two 90-pixel
        /// buttons plus the 15-pixel gap between them, which is why Cancel sits at btnX + 105.
        /// </summary>
        private void InitializeComponent()
        {
            Text = _original == null ? "新增备忘录" : "编辑备忘录";
            Width = 480;
            Height = 420;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("微软雅黑", 9F);
            ShowInTaskbar = false;

            int yPos = 20;

            // 标题
            Controls.Add(new Label { Text = "标题：", Left = 20, Top = yPos + 3, Width = 60, TextAlign = ContentAlignment.MiddleRight });
            _txtTitle = new TextBox { Left = 85, Top = yPos, Width = 355 };
            Controls.Add(_txtTitle);

            // 日期
            yPos += 40;
            Controls.Add(new Label { Text = "日期：", Left = 20, Top = yPos + 3, Width = 60, TextAlign = ContentAlignment.MiddleRight });
            _dpkDate = new DateTimePicker { Left = 85, Top = yPos, Width = 150, Format = DateTimePickerFormat.Short };
            Controls.Add(_dpkDate);

            // 提醒区域
            yPos += 40;
            _chkReminder = new CheckBox { Left = 20, Top = yPos + 3, Text = "启用提醒" };
            _chkReminder.CheckedChanged += (s, e) => UpdateReminderControls();
            Controls.Add(_chkReminder);

            _dpkReminderDate = new DateTimePicker
            {
                Left = 160, Top = yPos, Width = 140,
                Format = DateTimePickerFormat.Short,
                Enabled = false
            };
            Controls.Add(_dpkReminderDate);

            _dpkReminderTime = new DateTimePicker
            {
                Left = 310, Top = yPos, Width = 90,
                Format = DateTimePickerFormat.Time,
                ShowUpDown = true,
                Enabled = false
            };
            Controls.Add(_dpkReminderTime);

            // 内容
            yPos += 40;
            Controls.Add(new Label { Text = "内容：", Left = 20, Top = yPos + 3, Width = 60, TextAlign = ContentAlignment.MiddleRight });
            _txtContent = new TextBox
            {
                Left = 85, Top = yPos, Width = 355, Height = 150,
                Multiline = true, ScrollBars = ScrollBars.Vertical
            };
            Controls.Add(_txtContent);

            // 按钮
            yPos += 180;
            int btnX = (ClientSize.Width - 195) / 2;  // 两个按钮居中
            _btnOK = new Button { Left = btnX, Top = yPos, Width = 90, Height = 32, Text = "确定" };
            _btnOK.Click += OnOK;
            Controls.Add(_btnOK);

            _btnCancel = new Button { Left = btnX + 105, Top = yPos, Width = 90, Height = 32, Text = "取消" };
            _btnCancel.Click += (s, e) => DialogResult = DialogResult.Cancel;
            Controls.Add(_btnCancel);

            AcceptButton = _btnOK;
            CancelButton = _btnCancel;
            ScreenHelper.Adapt(this);
        }

        private void UpdateReminderControls()
        {
            _dpkReminderDate.Enabled = _chkReminder.Checked;
            _dpkReminderTime.Enabled = _chkReminder.Checked;
        }

        /// <summary>
        /// With no stored reminder time, the pickers default to today at 09:00.
        /// </summary>
        private void LoadData(MemoItem memo)
        {
            _txtTitle.Text = memo.Title;
            _txtContent.Text = memo.Content;
            _dpkDate.Value = memo.MemoDate.Date;
            _chkReminder.Checked = memo.ReminderEnabled;
            if (memo.ReminderTime.HasValue)
            {
                _dpkReminderDate.Value = memo.ReminderTime.Value.Date;
                _dpkReminderTime.Value = memo.ReminderTime.Value;
            }
            else
            {
                _dpkReminderDate.Value = DateTime.Today;
                _dpkReminderTime.Value = DateTime.Today.AddHours(9);
            }
            // Called directly because setting Checked to false when it is already false raises no
            // CheckedChanged, so the pickers would not otherwise be updated.
            UpdateReminderControls();
        }

        /// <summary>
        /// DialogResult is set only at the end. Each early return leaves the dialog open for
        /// correction.
        /// </summary>
        private void OnOK(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_txtTitle.Text))
            {
                MessageBox.Show("请填写标题。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtTitle.Focus();
                return;
            }

            DateTime reminderDate = _dpkReminderDate.Value.Date;
            DateTime reminderTime = _dpkReminderTime.Value;
            // Takes the date from one picker and the time of day from the other: a date D and a
            // time of 14:30 give D at 14:30.
            DateTime fullReminder = reminderDate.Add(reminderTime.TimeOfDay);

            if (_chkReminder.Checked)
            {
                // The one-minute margin means a reminder set for the current minute is not
                // reported as past.
                if (fullReminder < DateTime.Now.AddMinutes(-1))
                {
                    if (MessageBox.Show("提醒时间已过，仍然保存吗？", "提示",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                }
            }

            var memo = _original == null ? new MemoItem() : new MemoItem { Id = _original.Id };
            memo.Title = _txtTitle.Text.Trim();
            memo.Content = _txtContent.Text.Trim();
            memo.MemoDate = _dpkDate.Value.Date;
            memo.ReminderEnabled = _chkReminder.Checked;
            // When the reminder is off, the picker values are discarded and ReminderTime is stored
            // as null.
            memo.ReminderTime = _chkReminder.Checked ? (DateTime?)fullReminder : null;
            memo.ReminderTriggered = false;  // 修改后重置提醒状态
            ResultMemo = memo;
            DialogResult = DialogResult.OK;
        }
    }

    // ---------- 备忘提醒弹窗（独立窗口） ----------
    public class MemoReminderForm : Form
    {
        private readonly MemoItem _memo;

        public MemoReminderForm(MemoItem memo)
        {
            // _memo must be set before InitializeComponent, which reads its title, content and
            // reminder time.
            _memo = memo;

            this.DoubleBuffered = true;
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

            InitializeComponent();
        }

        /// <summary>
        /// ReminderTime.Value is read unconditionally, so the memo passed in must have a reminder
        /// time or construction throws.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "备忘提醒";
            Width = 500;
            Height = 360;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("微软雅黑", 10F);
            TopMost = true;
            ShowInTaskbar = true;
            BringToFront();

            int y = 20;

            // 警告图标
            var pbIcon = new PictureBox
            {
                Left = 20, Top = y, Width = 48, Height = 48,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = System.Drawing.SystemIcons.Warning.ToBitmap()
            };
            Controls.Add(pbIcon);

            // 标题
            var lblTitle = new Label
            {
                Left = 78, Top = y + 8, Width = 390, Height = 36,
                Text = _memo.Title, Font = new Font("微软雅黑", 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(192, 0, 0)
            };
            Controls.Add(lblTitle);

            // 提醒时间
            y += 65;
            var lblTime = new Label
            {
                Left = 20, Top = y, Width = 450,
                Text = $"提醒时间：{_memo.ReminderTime.Value:yyyy-MM-dd HH:mm}",
                ForeColor = Color.FromArgb(91, 155, 213),
                Font = new Font("微软雅黑", 9F)
            };
            Controls.Add(lblTime);

            // 分割线
            y += 30;
            var panel = new Panel { Left = 20, Top = y, Width = 450, Height = 2, BackColor = Color.FromArgb(200, 200, 200) };
            Controls.Add(panel);

            // 内容
            y += 15;
            var txtContent = new TextBox
            {
                Left = 20, Top = y, Width = 450, Height = 100,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Text = _memo.Content,
                BackColor = Color.White,
                BorderStyle = BorderStyle.None,
                Font = new Font("微软雅黑", 10F)
            };
            Controls.Add(txtContent);

            // 关闭按钮
            y += 110;
            var btnClose = new Button
            {
                Left = 195, Top = y, Width = 110, Height = 36,
                Text = "我知道了", Font = new Font("微软雅黑", 10F)
            };
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);

            AcceptButton = btnClose;
            CancelButton = btnClose;
            ScreenHelper.Adapt(this);
        }
    }
}
