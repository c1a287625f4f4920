/*
 * Shows a fixed-size dialog where the user picks where Word comments are exported from: the active
 * document, every .doc/.docx file at the top level of a chosen folder, or a multi-selection of
 * files. Each radio button's CheckedChanged calls UpdateControlState, which enables only the
 * chosen source's text box and browse button and records the choice in Mode. The browse handlers
 * store their result in _selectedFiles and list it through PopulateFileList. Callers read Mode and
 * SelectedFiles after the dialog closes.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace AlmeRia
{
    internal class ExportCommentsDialog : Form
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Win32 edit-control message that sets the grey cue banner (placeholder) text of a
        /// TextBox.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        private void SetPlaceholder(TextBox txt, string placeholder)
        {
            // The message needs a native handle, which does not exist yet while
            // InitializeComponent runs, so it is sent when HandleCreated fires, and sent again if
            // the handle is ever recreated.
            txt.HandleCreated += (s, e) =>
                SendMessage(txt.Handle, EM_SETCUEBANNER, IntPtr.Zero, placeholder);
        }

        private RadioButton _rbCurrent;
        private RadioButton _rbFolder;
        private RadioButton _rbFiles;
        private TextBox _txtFolder;
        private TextBox _txtFiles;
        private Button _btnBrowseFolder;
        private Button _btnBrowseFiles;
        private Button _btnOK;
        private Button _btnCancel;
        private ListView _lvFiles;
        private Label _lblListTip;
        /// <summary>
        /// Holds the result of whichever browse ran last, folder or files; null until a browse
        /// returns something.
        /// </summary>
        private string[] _selectedFiles;

        public enum ExportMode { CurrentDoc, SpecifiedFiles, Folder }
        public ExportMode Mode { get; private set; }
        public string[] SelectedFiles { get { return _selectedFiles; } }

        public ExportCommentsDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "导出所有批注 - DZY办公方舟";
            ClientSize = new Size(640, 580);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9F);
            BackColor = Color.FromArgb(0xF5, 0xF7, 0xFA);

            Label lblDesc = new Label()
            {
                Text = "请选择要导出批注的Word文档来源：",
                Location = new Point(20, 15),
                Size = new Size(600, 24),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0x00, 0x78, 0xD7)
            };
            Controls.Add(lblDesc);

            _rbCurrent = new RadioButton()
            {
                Text = "当前Word文档",
                Location = new Point(30, 50),
                Size = new Size(300, 24),
                Checked = true,
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            _rbCurrent.CheckedChanged += (s, e) => UpdateControlState();
            Controls.Add(_rbCurrent);

            Label lblCurrent = new Label()
            {
                Text = "导出当前打开的Word文档中的批注",
                Location = new Point(55, 74),
                Size = new Size(400, 18),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5F)
            };
            Controls.Add(lblCurrent);

            _rbFolder = new RadioButton()
            {
                Text = "指定文件夹下的所有Word文件",
                Location = new Point(30, 105),
                Size = new Size(300, 24),
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            _rbFolder.CheckedChanged += (s, e) => UpdateControlState();
            Controls.Add(_rbFolder);

            _txtFolder = new TextBox()
            {
                Location = new Point(55, 132),
                Size = new Size(450, 28),
                ReadOnly = true,
                BackColor = Color.FromArgb(0xF8, 0xF8, 0xF8)
            };
            SetPlaceholder(_txtFolder, "点击右侧按钮选择文件夹...");
            Controls.Add(_txtFolder);

            _btnBrowseFolder = new Button()
            {
                Text = "选择文件夹",
                Location = new Point(515, 131),
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            _btnBrowseFolder.FlatAppearance.BorderColor = Color.FromArgb(0x00, 0x78, 0xD7);
            _btnBrowseFolder.Click += new EventHandler(BtnBrowseFolder_Click);
            Controls.Add(_btnBrowseFolder);

            _rbFiles = new RadioButton()
            {
                Text = "指定的Word文件（可多选）",
                Location = new Point(30, 175),
                Size = new Size(300, 24),
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            _rbFiles.CheckedChanged += (s, e) => UpdateControlState();
            Controls.Add(_rbFiles);

            _txtFiles = new TextBox()
            {
                Location = new Point(55, 202),
                Size = new Size(450, 28),
                ReadOnly = true,
                BackColor = Color.FromArgb(0xF8, 0xF8, 0xF8)
            };
            SetPlaceholder(_txtFiles, "点击右侧按钮选择文件...");
            Controls.Add(_txtFiles);

            _btnBrowseFiles = new Button()
            {
                Text = "选择文件",
                Location = new Point(515, 201),
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            _btnBrowseFiles.FlatAppearance.BorderColor = Color.FromArgb(0x00, 0x78, 0xD7);
            _btnBrowseFiles.Click += new EventHandler(BtnBrowseFiles_Click);
            Controls.Add(_btnBrowseFiles);

            _lblListTip = new Label()
            {
                Text = "已选文件列表：",
                Location = new Point(30, 245),
                Size = new Size(200, 18),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5F)
            };
            Controls.Add(_lblListTip);

            _lvFiles = new System.Windows.Forms.ListView()
            {
                Location = new Point(30, 268),
                Size = new Size(575, 200),
                View = System.Windows.Forms.View.Details,
                FullRowSelect = true,
                GridLines = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            _lvFiles.Columns.Add("序号", 50);
            _lvFiles.Columns.Add("文件名", 200);
            _lvFiles.Columns.Add("路径", 300);
            Controls.Add(_lvFiles);

            _btnOK = new Button()
            {
                Text = "确定",
                Location = new Point(215, 485),
                Size = new Size(90, 32),
                BackColor = Color.FromArgb(0x00, 0x78, 0xD7),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.OK
            };
            _btnOK.FlatAppearance.BorderSize = 0;
            Controls.Add(_btnOK);

            _btnCancel = new Button()
            {
                Text = "取消",
                Location = new Point(335, 485),
                Size = new Size(90, 32),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 10F),
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel
            };
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(0xC8, 0xC8, 0xC8);
            Controls.Add(_btnCancel);

            Label lblTip = new Label()
            {
                Text = "支持 .doc 和 .docx 文件格式",
                Location = new Point(30, 530),
                Size = new Size(300, 20),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5F)
            };
            Controls.Add(lblTip);

            UpdateControlState();
        }

        private void UpdateControlState()
        {
            _txtFolder.Enabled = _rbFolder.Checked;
            _btnBrowseFolder.Enabled = _rbFolder.Checked;
            _txtFiles.Enabled = _rbFiles.Checked;
            _btnBrowseFiles.Enabled = _rbFiles.Checked;

            // Folder is the fallback branch, so Mode is Folder whenever neither of the other two
            // radios is checked.
            if (_rbCurrent.Checked)
                Mode = ExportMode.CurrentDoc;
            else if (_rbFiles.Checked)
                Mode = ExportMode.SpecifiedFiles;
            else
                Mode = ExportMode.Folder;
        }

        private void PopulateFileList(string[] files)
        {
            _lvFiles.BeginUpdate();
            _lvFiles.Items.Clear();
            if (files != null)
            {
                for (int i = 0; i < files.Length; i++)
                {
                    var item = new System.Windows.Forms.ListViewItem((i + 1).ToString());
                    item.SubItems.Add(System.IO.Path.GetFileName(files[i]));
                    item.SubItems.Add(files[i]);
                    _lvFiles.Items.Add(item);
                }
            }
            _lvFiles.EndUpdate();
        }

        private void BtnBrowseFiles_Click(object sender, EventArgs e)
        {
            string[] files = WordHelper.SelectFiles(
                "Word文件|*.doc;*.docx|所有文件|*.*",
                "选择Word文件");
            // Cancelling the picker or choosing nothing leaves the previous selection and list
            // untouched.
            if (files != null && files.Length > 0)
            {
                _selectedFiles = files;
                _txtFiles.Text = string.Format("已选择 {0} 个文件", files.Length);
                PopulateFileList(files);
            }
        }

        private void BtnBrowseFolder_Click(object sender, EventArgs e)
        {
            string folder = WordHelper.SelectFolder("选择包含Word文件的文件夹");
            if (!string.IsNullOrEmpty(folder))
            {
                var files = new System.Collections.Generic.List<string>();
                files.AddRange(Directory.GetFiles(folder, "*.docx", SearchOption.TopDirectoryOnly));
                // The *.doc pattern also returns .docx files, because a three-letter extension
                // pattern matches longer extensions too, so only exact .doc names are kept;
                // report.docx comes back from both calls but is listed once.
                files.AddRange(Directory.GetFiles(folder, "*.doc", SearchOption.TopDirectoryOnly)
                    .Where(f => string.Equals(Path.GetExtension(f), ".doc", StringComparison.OrdinalIgnoreCase)));
                _selectedFiles = files.ToArray();

                // An empty folder still replaces _selectedFiles, with an empty array rather than
                // null.
                if (files.Count == 0)
                {
                    _txtFolder.Text = folder + "（未找到Word文件）";
                    _lvFiles.Items.Clear();
                }
                else
                {
                    _txtFolder.Text = string.Format("{0}（找到 {1} 个Word文件）", folder, files.Count);
                    PopulateFileList(_selectedFiles);
                }
            }
        }
    }
}
