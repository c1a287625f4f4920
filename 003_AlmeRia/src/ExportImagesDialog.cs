/*
 * Collects the settings for exporting images from Word documents: a source (active document,
 * top-level .doc/.docx files of a folder, or picked files) and an existing output directory. Radio
 * buttons drive UpdateControlState, which sets Mode and enables only the matching browse controls;
 * the browse handlers fill _selectedFiles and the list view through PopulateFileList. The OK
 * button has no preset DialogResult, so BtnOK_Click can validate and keep the dialog open, setting
 * OK and closing only when the source and ExportFolder are usable.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AlmeRia
{
    internal class ExportImagesDialog : Form
    {
        private RadioButton _rbCurrent;
        private RadioButton _rbFolder;
        private RadioButton _rbFiles;
        private TextBox _txtFolder;
        private TextBox _txtFiles;
        private TextBox _txtExportDir;
        private Button _btnBrowseFolder;
        private Button _btnBrowseFiles;
        private Button _btnBrowseExport;
        private Button _btnOK;
        private Button _btnCancel;
        private System.Windows.Forms.ListView _lvFiles;
        private string[] _selectedFiles;

        public enum ExportMode { CurrentDoc, Folder, SpecifiedFiles }
        public ExportMode Mode { get; private set; }
        public string[] SelectedFiles { get { return _selectedFiles; } }
        /// <summary>
        /// Trimmed on every read; empty until a directory is picked, since the box is read-only.
        /// </summary>
        public string ExportFolder { get { return _txtExportDir.Text.Trim(); } }

        public ExportImagesDialog()
        {
            InitializeComponent();
            // 预填充当前文档到文件列表
            var doc = WordHelper.ActiveDoc;
            // The list is only pre-filled for display; _selectedFiles stays null, and
            // current-document mode does not read it.
            if (doc != null)
            {
                try
                {
                    // An unsaved document has an empty FullName, so its Name is shown instead; any
                    // exception while reading these properties leaves the list empty.
                    string name = doc.Name;
                    string full = doc.FullName;
                    PopulateFileList(new string[] { string.IsNullOrEmpty(full) ? name : full });
                }
                catch { }
            }
        }

        private void InitializeComponent()
        {
            Text = "批量导出图片 - DZY办公方舟";
            ClientSize = new Size(640, 600);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9F);
            BackColor = Color.FromArgb(0xF5, 0xF7, 0xFA);

            Label lblDesc = new Label()
            {
                Text = "请选择要导出图片的Word文档来源：",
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
                Text = "导出当前打开的Word文档中的图片",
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
                BackColor = Color.FromArgb(0xF8, 0xF8, 0xF8),
                Enabled = false
            };
            Controls.Add(_txtFolder);

            _btnBrowseFolder = new Button()
            {
                Text = "选择文件夹",
                Location = new Point(515, 131),
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Enabled = false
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
                BackColor = Color.FromArgb(0xF8, 0xF8, 0xF8),
                Enabled = false
            };
            Controls.Add(_txtFiles);

            _btnBrowseFiles = new Button()
            {
                Text = "选择文件",
                Location = new Point(515, 201),
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Enabled = false
            };
            _btnBrowseFiles.FlatAppearance.BorderColor = Color.FromArgb(0x00, 0x78, 0xD7);
            _btnBrowseFiles.Click += new EventHandler(BtnBrowseFiles_Click);
            Controls.Add(_btnBrowseFiles);

            Label lblListTip = new Label()
            {
                Text = "已选文件列表：",
                Location = new Point(30, 245),
                Size = new Size(200, 18),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5F)
            };
            Controls.Add(lblListTip);

            _lvFiles = new System.Windows.Forms.ListView()
            {
                Location = new Point(30, 268),
                Size = new Size(575, 180),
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

            Label lblExportDir = new Label()
            {
                Text = "图片导出到：",
                Location = new Point(30, 458),
                Size = new Size(200, 20),
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0x00, 0x78, 0xD7)
            };
            Controls.Add(lblExportDir);

            _txtExportDir = new TextBox()
            {
                Location = new Point(55, 482),
                Size = new Size(450, 28),
                ReadOnly = true,
                BackColor = Color.FromArgb(0xF8, 0xF8, 0xF8)
            };
            Controls.Add(_txtExportDir);

            _btnBrowseExport = new Button()
            {
                Text = "选择目录",
                Location = new Point(515, 481),
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            _btnBrowseExport.FlatAppearance.BorderColor = Color.FromArgb(0x00, 0x78, 0xD7);
            _btnBrowseExport.Click += (s, e) =>
            {
                string folder = WordHelper.SelectFolder("选择图片导出目录");
                if (!string.IsNullOrEmpty(folder)) _txtExportDir.Text = folder;
            };
            Controls.Add(_btnBrowseExport);

            Label lblTip = new Label()
            {
                Text = "高清无损提取文档内嵌的原始图片；有名称的图片自动以名称命名；多个文档时自动按文档名分子文件夹。",
                Location = new Point(30, 518),
                Size = new Size(590, 18),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5F)
            };
            Controls.Add(lblTip);

            _btnOK = new Button()
            {
                Text = "确定",
                Location = new Point(215, 550),
                Size = new Size(90, 34),
                BackColor = Color.FromArgb(0x00, 0x78, 0xD7),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnOK.FlatAppearance.BorderSize = 0;
            _btnOK.Click += new EventHandler(BtnOK_Click);
            Controls.Add(_btnOK);

            _btnCancel = new Button()
            {
                Text = "取消",
                Location = new Point(335, 550),
                Size = new Size(90, 34),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 10F),
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel
            };
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(0xC8, 0xC8, 0xC8);
            Controls.Add(_btnCancel);

            CancelButton = _btnCancel;
            AcceptButton = _btnOK;
        }

        /// <summary>
        /// InitializeComponent never calls this, so the browse controls start disabled through
        /// their initializers and Mode starts at its default CurrentDoc, matching the current radio
        /// whose Checked was set before its handler was attached.
        /// </summary>
        private void UpdateControlState()
        {
            _txtFolder.Enabled = _rbFolder.Checked;
            _btnBrowseFolder.Enabled = _rbFolder.Checked;
            _txtFiles.Enabled = _rbFiles.Checked;
            _btnBrowseFiles.Enabled = _rbFiles.Checked;

            if (_rbCurrent.Checked) Mode = ExportMode.CurrentDoc;
            else if (_rbFolder.Checked) Mode = ExportMode.Folder;
            else Mode = ExportMode.SpecifiedFiles;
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
                "选择Word文件（可多选）");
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
            if (string.IsNullOrEmpty(folder)) return;

            var files = new List<string>();
            files.AddRange(Directory.GetFiles(folder, "*.docx", SearchOption.TopDirectoryOnly));
            // The *.doc pattern also matches .docx, so only exact .doc extensions are added,
            // keeping each .docx from appearing twice.
            files.AddRange(Directory.GetFiles(folder, "*.doc", SearchOption.TopDirectoryOnly)
                .Where(f => string.Equals(Path.GetExtension(f), ".doc", StringComparison.OrdinalIgnoreCase)));
            // Drops names starting with ~$, the owner files Word creates beside open documents.
            files.RemoveAll(f => Path.GetFileName(f).StartsWith("~$", StringComparison.OrdinalIgnoreCase));

            _selectedFiles = files.ToArray();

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

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // The active document is checked at click time, not taken from the pre-filled list.
            if (Mode == ExportMode.CurrentDoc)
            {
                var doc = WordHelper.ActiveDoc;
                if (doc == null)
                {
                    MessageBox.Show("当前没有打开的Word文档。", "提示",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            else
            {
                // Folder mode lands here with an empty array when the folder had no Word files, so
                // the message depends on the mode.
                if (_selectedFiles == null || _selectedFiles.Length == 0)
                {
                    MessageBox.Show(
                        Mode == ExportMode.Folder ? "所选文件夹中没有Word文件。" : "请先选择Word文件。",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Both a blank path and a directory removed after it was picked keep the dialog open.
            if (string.IsNullOrWhiteSpace(ExportFolder) || !Directory.Exists(ExportFolder))
            {
                MessageBox.Show("请先选择图片导出目录。", "提示",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only reached after every check passes, so a caller seeing OK gets a usable source
            // and an existing ExportFolder.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
