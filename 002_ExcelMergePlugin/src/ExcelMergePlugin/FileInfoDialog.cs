/*
 * Lets the user pick a folder, scans it recursively on a background thread, shows the result as a
 * tree with a property list, and can write every scanned entry to a new Excel worksheet. StartScan
 * resets the shared state and starts _scanWorker. That worker first counts files, then builds a
 * FileSystemItemInfo hierarchy into _allItems and _itemInfoDict. When it finishes, _loadWorker
 * turns the hierarchy into a detached TreeNode tree, which is attached to the TreeView on the UI
 * thread. Each node's Tag holds the full path string, which links the tree to dictionary lookups,
 * opening, copying and display. A thread-pool timer estimates the remaining time from the counters
 * the scan worker updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using System.IO;
using System.ComponentModel;
using System.Timers;

namespace ExcelMergePlugin
{
    public class FileInfoDialog : Form
    {
        /// <summary>
        /// Excel host used only by SaveToSheet, which checks it for null before use.
        /// </summary>
        private readonly Excel.Application _excelApp;
        private TextBox _txtFolderPath;
        private Button _btnBrowse;
        private Button _btnScan;
        private Button _btnSaveToSheet;
        private TreeView _treeView;
        private ListView _listViewDetails;
        private SplitContainer _splitContainer;
        private ProgressBar _progressBar;
        private Label _lblStatus;
        private Label _lblEstimatedTime;
        private Button _btnClose;
        private ImageList _imageList;
        private BackgroundWorker _scanWorker;
        private BackgroundWorker _loadWorker;
        /// <summary>
        /// Read by the ETA timer thread so estimates stop once the scan ends; both flags are
        /// checked in OnFormClosing to decide which worker to cancel.
        /// </summary>
        private bool _isScanning = false;
        private bool _isLoading = false;
        
        /// <summary>
        /// Set by CountFiles before the main scan and used as the denominator for percent and ETA;
        /// -1 means counting threw.
        /// </summary>
        private int _totalFiles = 0;
        /// <summary>
        /// Incremented only for files added successfully; ScanWorker_DoWork never resets it, so
        /// StartScan must.
        /// </summary>
        private int _scannedFiles = 0;
        /// <summary>
        /// Start of the whole scan, including the counting pass, so the ETA rate covers time spent
        /// counting too.
        /// </summary>
        private DateTime _scanStartTime;
        
        // ETA更新定时器（每500ms更新一次）
        private System.Timers.Timer _etaTimer;

        // 大文件夹阈值
        private const int LARGE_FILE_THRESHOLD = 2000;
        // ETA更新间隔（毫秒）
        private const int ETA_UPDATE_INTERVAL = 500;

        /// <summary>
        /// Keyed by lower-cased full path, so a node Tag looked up through ToLower matches
        /// regardless of case; a second path with the same lower-cased form overwrites the first
        /// entry.
        /// </summary>
        private Dictionary<string, FileSystemItemInfo> _itemInfoDict;
        /// <summary>
        /// Flat list in discovery order: the root first, then depth-first, with each subdirectory's
        /// whole subtree before the current directory's files; it drives the counts and the sheet
        /// rows.
        /// </summary>
        private List<FileSystemItemInfo> _allItems;

        /// <summary>
        /// Collections are created before InitializeComponent so nothing that follows sees them
        /// null.
        /// </summary>
        public FileInfoDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            _itemInfoDict = new Dictionary<string, FileSystemItemInfo>();
            _allItems = new List<FileSystemItemInfo>();
            InitializeComponent();
        }

        /// <summary>
        /// Builds all controls in code with absolute coordinates, advancing a running y offset. The
        /// SizeChanged lambda captures gx, splitY and y, so the splitter, progress bar and bottom
        /// buttons are re-laid out from those values on every resize. Both workers and the ETA
        /// timer are wired here but not started. The tree's context menu and the hint panel both
        /// act on the tree's selected node. ScreenHelper.Adapt runs last, after every control
        /// exists.
        /// </summary>
        private void InitializeComponent()
        {
            // 窗体设置
            Text = "文件信息管理";
            ClientSize = new Size(1100, 740);
            TopMost = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Microsoft YaHei UI", 9F);
            MinimumSize = new Size(900, 550);
            BackColor = Color.White;

            // === 第一行：文件夹选择 ===
            int y = 12;
            int gx = 15;

            Label lblFolder = new Label { Text = "目标文件夹：", Location = new Point(gx, y + 6), AutoSize = true };
            Controls.Add(lblFolder);

            _txtFolderPath = new TextBox { Location = new Point(gx + 85, y), Size = new Size(700, 26) };
            Controls.Add(_txtFolderPath);

            _btnBrowse = new Button { Text = "浏览...", Location = new Point(gx + 795, y - 1), Size = new Size(80, 30) };
            _btnBrowse.Click += (s, e) =>
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "选择目标文件夹";
                    if (dlg.ShowDialog() == DialogResult.OK)
                        _txtFolderPath.Text = dlg.SelectedPath;
                }
            };
            Controls.Add(_btnBrowse);

            _btnScan = new Button { Text = "扫描", Location = new Point(gx + 883, y - 1), Size = new Size(80, 30),
                BackColor = Color.FromArgb(0, 122, 204), ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold) };
            _btnScan.Click += (s, e) => StartScan();
            Controls.Add(_btnScan);

            y += 40;

            // 进度条
            _progressBar = new ProgressBar 
            { 
                Location = new Point(gx, y), 
                Size = new Size(750, 18), 
                Minimum = 0, 
                Maximum = 100,
                Visible = false
            };
            Controls.Add(_progressBar);

            // 预计剩余时间标签
            _lblEstimatedTime = new Label
            {
                Location = new Point(gx + 770, y - 2),
                Size = new Size(280, 22),
                Text = "",
                ForeColor = Color.FromArgb(255, 140, 0),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Visible = false
            };
            Controls.Add(_lblEstimatedTime);

            y += 22;

            // 状态标签
            _lblStatus = new Label { Text = "请选择文件夹后点击「扫描」", Location = new Point(gx, y), AutoSize = true, ForeColor = Color.Gray };
            Controls.Add(_lblStatus);

            y += 26;

            // 初始化图标
            _imageList = new ImageList 
            { 
                ImageSize = new Size(16, 16),
                ColorDepth = ColorDepth.Depth32Bit
            };
            _imageList.Images.Add("folder", GetFolderIcon());
            _imageList.Images.Add("folder_open", GetFolderOpenIcon());
            _imageList.Images.Add("file", GetFileIcon());

            // === 分割容器 ===
            int splitY = y;
            int availableHeight = ClientSize.Height - y - 50;
            int availableWidth = ClientSize.Width - gx * 2;

            _splitContainer = new SplitContainer
            {
                Location = new Point(gx, splitY),
                Size = new Size(availableWidth, availableHeight),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                SplitterDistance = 320,
                SplitterWidth = 4,
                BackColor = Color.FromArgb(245, 245, 245)
            };

            // 左侧TreeView
            _splitContainer.Panel1.BackColor = Color.White;
            _treeView = new TreeView
            {
                Dock = DockStyle.Fill,
                ImageList = _imageList,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 10F),
                ShowLines = false,
                ShowPlusMinus = true,
                ItemHeight = 28,
                Indent = 20,
                HotTracking = false,
                HideSelection = false,
                DrawMode = TreeViewDrawMode.Normal
            };
            _treeView.NodeMouseClick += TreeView_NodeMouseClick;
            _treeView.NodeMouseDoubleClick += TreeView_NodeMouseDoubleClick;
            _treeView.BeforeExpand += TreeView_BeforeExpand;
            _treeView.AfterCollapse += TreeView_AfterCollapse;
            _treeView.AfterSelect += TreeView_AfterSelect;
            EnableDoubleBuffering(_treeView);
            _splitContainer.Panel1.Controls.Add(_treeView);

            // 右侧详情
            _splitContainer.Panel2.BackColor = Color.White;

            _listViewDetails = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                BackColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F),
                BorderStyle = BorderStyle.FixedSingle
            };
            _listViewDetails.Columns.Add("属性", 120);
            _listViewDetails.Columns.Add("值", 400);
            _listViewDetails.DoubleClick += ListViewDetails_DoubleClick;

            // 底部操作提示
            Panel hintPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                BackColor = Color.FromArgb(248, 248, 250)
            };
            Label lblHint = new Label
            {
                Text = "    提示：单击节点查看详情 | 双击文件节点打开文件 | 右键查看完整路径",
                Location = new Point(10, 12),
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            hintPanel.Controls.Add(lblHint);

            _splitContainer.Panel2.Controls.Add(hintPanel);
            _splitContainer.Panel2.Controls.Add(_listViewDetails);

            Controls.Add(_splitContainer);

            // === 底部按钮 ===
            _btnSaveToSheet = new Button { Text = "保存到工作表", Location = new Point(ClientSize.Width - 320, ClientSize.Height - 40), Size = new Size(110, 32), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, BackColor = Color.FromArgb(0, 122, 204), ForeColor = Color.White };
            _btnSaveToSheet.Click += (s, e) => SaveToSheet();
            Controls.Add(_btnSaveToSheet);

            _btnClose = new Button { Text = "退出", Location = new Point(ClientSize.Width - 110, ClientSize.Height - 40), Size = new Size(95, 32), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            _btnClose.Click += (s, e) => Close();
            Controls.Add(_btnClose);

            // === 初始化后台工作器 ===
            _scanWorker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            _scanWorker.DoWork += ScanWorker_DoWork;
            _scanWorker.ProgressChanged += ScanWorker_ProgressChanged;
            _scanWorker.RunWorkerCompleted += ScanWorker_Completed;

            _loadWorker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            _loadWorker.DoWork += LoadWorker_DoWork;
            _loadWorker.ProgressChanged += LoadWorker_ProgressChanged;
            _loadWorker.RunWorkerCompleted += LoadWorker_Completed;

            // === 初始化ETA定时器 ===
            _etaTimer = new System.Timers.Timer(ETA_UPDATE_INTERVAL);
            _etaTimer.Elapsed += EtaTimer_Elapsed;

            // 窗口大小变化时调整控件
            SizeChanged += (s, e) =>
            {
                if (_splitContainer != null)
                {
                    _splitContainer.Width = ClientSize.Width - gx * 2;
                    _splitContainer.Height = ClientSize.Height - splitY - 50;
                }
                if (_btnClose != null)
                {
                    _btnClose.Location = new Point(ClientSize.Width - 110, ClientSize.Height - 40);
                    if (_btnSaveToSheet != null)
                        _btnSaveToSheet.Location = new Point(ClientSize.Width - 320, ClientSize.Height - 40);
                }
                if (_progressBar != null)
                    _progressBar.Width = Math.Min(750, ClientSize.Width - 380);
                if (_lblEstimatedTime != null)
                    _lblEstimatedTime.Location = new Point(gx + _progressBar.Width + 20, y - 24);
            };

            // 右键菜单
            var contextMenu = new ContextMenuStrip();
            var menuOpen = new ToolStripMenuItem("打开文件/文件夹");
            menuOpen.Click += (s, e) => OpenSelectedItem();
            contextMenu.Items.Add(menuOpen);
            
            var menuCopyPath = new ToolStripMenuItem("复制完整路径");
            menuCopyPath.Click += (s, e) => CopySelectedPath();
            contextMenu.Items.Add(menuCopyPath);

            var menuShowInfo = new ToolStripMenuItem("显示完整路径");
            menuShowInfo.Click += (s, e) => ShowSelectedPath();
            contextMenu.Items.Add(menuShowInfo);

            _treeView.ContextMenuStrip = contextMenu;

            // ✨✨✨ 视频演示入口 ✨✨✨
            LinkLabel videoLink = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 705),
                Font = new Font("微软雅黑", 9f, FontStyle.Regular),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            videoLink.LinkClicked += (s, e) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo 
                    { 
                        FileName = "https://videos.example/demo", 
                        UseShellExecute = true 
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/demo", 
                                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            Controls.Add(videoLink);
            // ✨✨✨ 视频演示入口结束 ✨✨✨

            // 适配DPI
            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Draws a 16x16 closed-folder bitmap; the caller keeps the bitmap, which is registered in
        /// the ImageList under "folder".
        /// </summary>
        private Image GetFolderIcon()
        {
            var bmp = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillRectangle(new SolidBrush(Color.FromArgb(255, 210, 80)), 1, 4, 14, 10);
                g.FillRectangle(new SolidBrush(Color.FromArgb(255, 200, 60)), 1, 2, 8, 4);
                g.DrawRectangle(new Pen(Color.FromArgb(200, 150, 30)), 1, 3, 13, 10);
            }
            return bmp;
        }

        /// <summary>
        /// Open-folder variant, swapped in by TreeView_BeforeExpand under the "folder_open" key.
        /// </summary>
        private Image GetFolderOpenIcon()
        {
            var bmp = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillRectangle(new SolidBrush(Color.FromArgb(255, 220, 100)), 1, 5, 14, 9);
                g.FillRectangle(new SolidBrush(Color.FromArgb(255, 210, 80)), 1, 3, 6, 4);
                g.DrawRectangle(new Pen(Color.FromArgb(200, 150, 30)), 1, 4, 13, 9);
            }
            return bmp;
        }

        /// <summary>
        /// Plain page with a folded top-right corner, drawn as a filled triangle plus two edge
        /// lines.
        /// </summary>
        private Image GetFileIcon()
        {
            var bmp = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillRectangle(Brushes.White, 2, 1, 12, 14);
                g.DrawRectangle(new Pen(Color.FromArgb(150, 150, 150)), 2, 1, 12, 14);
                g.FillPolygon(new SolidBrush(Color.FromArgb(200, 200, 200)), new[] { new Point(10, 1), new Point(14, 5), new Point(10, 5) });
                g.DrawLine(new Pen(Color.FromArgb(150, 150, 150)), 10, 1, 10, 5);
                g.DrawLine(new Pen(Color.FromArgb(150, 150, 150)), 10, 5, 14, 5);
            }
            return bmp;
        }

        /// <summary>
        /// Only nodes still showing "folder" are switched, so file nodes never change;
        /// SelectedImageKey is kept equal so a selected node shows the same icon.
        /// </summary>
        private void TreeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            if (e.Node.ImageKey == "folder")
            {
                e.Node.ImageKey = "folder_open";
                e.Node.SelectedImageKey = "folder_open";
            }
        }

        /// <summary>
        /// Reverses BeforeExpand's swap when the node collapses.
        /// </summary>
        private void TreeView_AfterCollapse(object sender, TreeViewEventArgs e)
        {
            if (e.Node.ImageKey == "folder_open")
            {
                e.Node.ImageKey = "folder";
                e.Node.SelectedImageKey = "folder";
            }
        }

        /// <summary>
        /// Any selection change refreshes the detail list, including the programmatic selection in
        /// LoadWorker_Completed.
        /// </summary>
        private void TreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            ShowItemDetails(e.Node);
        }

        /// <summary>
        /// Selects the node for every mouse button so the context menu's actions target the node
        /// that was right-clicked; the menu is then shown at the click point.
        /// </summary>
        private void TreeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            _treeView.SelectedNode = e.Node;
            if (e.Button == MouseButtons.Right)
            {
                _treeView.ContextMenuStrip.Show(_treeView, e.Location);
            }
        }

        /// <summary>
        /// Double-clicking a folder node opens it in the shell as well as toggling it in the tree.
        /// </summary>
        private void TreeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Node == null) return;
            OpenNodeItem(e.Node);
        }

        /// <summary>
        /// Acts on the tree's selected node, not on the clicked detail row.
        /// </summary>
        private void ListViewDetails_DoubleClick(object sender, EventArgs e)
        {
            OpenSelectedItem();
        }

        /// <summary>
        /// Tag is the full path string; a path that no longer exists as a folder or a file is
        /// ignored without a message, and shell launch errors are reported.
        /// </summary>
        private void OpenNodeItem(TreeNode node)
        {
            if (node == null || node.Tag == null) return;
            string path = node.Tag.ToString();

            try
            {
                if (Directory.Exists(path))
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                else if (File.Exists(path))
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Used by the context menu and the detail list double-click.
        /// </summary>
        private void OpenSelectedItem()
        {
            if (_treeView.SelectedNode != null)
                OpenNodeItem(_treeView.SelectedNode);
        }

        /// <summary>
        /// Clipboard exceptions are swallowed, so no confirmation appears when copying fails.
        /// </summary>
        private void CopySelectedPath()
        {
            if (_treeView.SelectedNode != null && _treeView.SelectedNode.Tag != null)
            {
                try
                {
                    Clipboard.SetText(_treeView.SelectedNode.Tag.ToString());
                    MessageBox.Show("路径已复制到剪贴板。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch { }
            }
        }

        /// <summary>
        /// Shows the Tag path as-is, which helps when the tree text shows only the name.
        /// </summary>
        private void ShowSelectedPath()
        {
            if (_treeView.SelectedNode != null && _treeView.SelectedNode.Tag != null)
            {
                MessageBox.Show(_treeView.SelectedNode.Tag.ToString(), "完整路径", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Clears the list first, so a node without a Tag leaves it empty. Example: Tag
        /// "C:\Data\A.txt" is looked up as "c:\data\a.txt". A path missing from the dictionary
        /// falls back to name and path only.
        /// </summary>
        private void ShowItemDetails(TreeNode node)
        {
            _listViewDetails.Items.Clear();
            if (node == null || node.Tag == null) return;

            string path = node.Tag.ToString();
            string pathKey = path.ToLower();

            if (_itemInfoDict.TryGetValue(pathKey, out var info))
            {
                AddDetailItem("名称", info.Name);
                AddDetailItem("类型", info.IsDirectory ? "文件夹" : info.Type);
                AddDetailItem("完整路径", info.FullPath);
                AddDetailItem("创建日期", info.Created.ToString("yyyy-MM-dd HH:mm:ss"));
                AddDetailItem("修改日期", info.Modified.ToString("yyyy-MM-dd HH:mm:ss"));
                if (!info.IsDirectory)
                    AddDetailItem("文件大小", FormatFileSize(info.Size));
            }
            else
            {
                AddDetailItem("名称", Path.GetFileName(path));
                AddDetailItem("完整路径", path);
            }
        }

        /// <summary>
        /// One two-column row: the key goes in the first column, the value in a subitem.
        /// </summary>
        private void AddDetailItem(string key, string value)
        {
            var item = new ListViewItem(key);
            item.SubItems.Add(value);
            _listViewDetails.Items.Add(item);
        }

        /// <summary>
        /// Validates the path, then resets counters, collections, tree and details before
        /// RunWorkerAsync, because the worker appends to _allItems and _itemInfoDict. The timer
        /// starts before the worker so estimates can begin once files are counted.
        /// </summary>
        private void StartScan()
        {
            string folderPath = _txtFolderPath.Text.Trim();
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                MessageBox.Show("请先选择目标文件夹。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!Directory.Exists(folderPath))
            {
                MessageBox.Show("文件夹路径不存在。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            _isScanning = true;
            _totalFiles = 0;
            _scannedFiles = 0;
            _allItems.Clear();
            _itemInfoDict.Clear();
            _treeView.Nodes.Clear();
            _listViewDetails.Items.Clear();

            SetUIEnabled(false);
            _progressBar.Visible = true;
            _progressBar.Value = 0;
            _lblStatus.Text = "正在扫描...";
            _lblEstimatedTime.Visible = false;
            _scanStartTime = DateTime.Now;
            _etaTimer.Start();

            _scanWorker.RunWorkerAsync(folderPath);
        }

        /// <summary>
        /// Runs on a thread-pool thread and reads the counters the worker writes. Example: 1000 of
        /// 5000 files after 10 s gives 100 files/s and (5000-1000)/100 = 40 s, shown as "40 秒".
        /// Under 2000 files, or 3 s or less remaining, the label is not updated. BeginInvoke moves
        /// the update onto the UI thread.
        /// </summary>
        private void EtaTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!_isScanning || _totalFiles <= 0 || _scannedFiles <= 0) return;
            
            // 只有文件数大于阈值时才显示预计剩余时间
            if (_totalFiles < LARGE_FILE_THRESHOLD) return;
            
            try
            {
                var elapsed = DateTime.Now - _scanStartTime;
                var filesPerSecond = _scannedFiles / elapsed.TotalSeconds;
                if (filesPerSecond <= 0) return;

                var remainingSeconds = (_totalFiles - _scannedFiles) / filesPerSecond;
                
                if (remainingSeconds > 3)
                {
                    string eta = FormatEta(remainingSeconds);
                    
                    if (this.IsHandleCreated)
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            _lblEstimatedTime.Text = $"预计还需: {eta}";
                            _lblEstimatedTime.Visible = true;
                        }));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Truncates rather than rounds. Example: 3725 s is 1 hour and 125 s, shown as "1 小时 2 分";
        /// 125 s is "2 分 5 秒".
        /// </summary>
        private string FormatEta(double seconds)
        {
            if (seconds < 60)
                return $"{(int)seconds} 秒";
            else if (seconds < 3600)
            {
                int mins = (int)(seconds / 60);
                int secs = (int)(seconds % 60);
                return $"{mins} 分 {secs} 秒";
            }
            else
            {
                int hours = (int)(seconds / 3600);
                int mins = (int)((seconds % 3600) / 60);
                return $"{hours} 小时 {mins} 分";
            }
        }

        /// <summary>
        /// DoubleBuffered is protected on Control, so it is set through reflection; if the property
        /// is not found, the control is left unchanged.
        /// </summary>
        private static void EnableDoubleBuffering(Control control)
        {
            var doubleBufferPropertyInfo = typeof(Control).GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            doubleBufferPropertyInfo?.SetValue(control, true, null);
        }

        // ========== 扫描后台线程 ==========
        private void ScanWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread; the argument is the validated folder path from StartScan.
            string rootPath = (string)e.Argument;

            try
            {
                // Reset here as well, because CountFiles only increments.
                _totalFiles = 0;
                CountFiles(rootPath);
            }
            catch
            {
                // The -1 sentinel turns percent into 0 and suppresses the ETA.
                _totalFiles = -1;
            }

            // Cancellation is checked once after counting, then per entry inside ScanDirectory.
            if (_scanWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            // The message is passed as UserState, which ScanWorker_ProgressChanged shows instead
            // of the default status text.
            if (_totalFiles > 0 && _totalFiles >= LARGE_FILE_THRESHOLD)
            {
                _scanWorker.ReportProgress(0, $"检测到约 {_totalFiles} 个文件，扫描可能需要一些时间...");
            }

            // Only name, path and type are set on the root; it gets no dates, size or parent.
            var rootItem = new FileSystemItemInfo
            {
                Name = Path.GetFileName(rootPath),
                FullPath = rootPath,
                IsDirectory = true,
                Type = "文件夹"
            };

            _allItems.Add(rootItem);
            // The root is registered under the path as typed, lower-cased, not a normalized full
            // name.
            _itemInfoDict[rootPath.ToLower()] = rootItem;

            // Fills rootItem.Children recursively and appends every entry to _allItems.
            ScanDirectory(rootPath, rootPath, rootItem);

            // Becomes e.Result in ScanWorker_Completed; the cancelled return above leaves no
            // result.
            e.Result = rootItem;
        }

        /// <summary>
        /// Recursive file count; an exception in a directory stops counting the rest of that
        /// directory without a message. Sleep(1) every 2000 files briefly yields the thread.
        /// </summary>
        private void CountFiles(string path)
        {
            try
            {
                foreach (string file in Directory.EnumerateFiles(path))
                {
                    _totalFiles++;
                    if (_totalFiles % LARGE_FILE_THRESHOLD == 0)
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                }
                foreach (string dir in Directory.EnumerateDirectories(path))
                {
                    CountFiles(dir);
                }
            }
            catch { }
        }

        /// <summary>
        /// Depth-first walk that lists subdirectories before files. Each entry has its own try, so
        /// one unreadable item is skipped without aborting its siblings.
        /// </summary>
        private void ScanDirectory(string rootPath, string currentPath, FileSystemItemInfo parentItem)
        {
            try
            {
                foreach (string dir in Directory.EnumerateDirectories(currentPath))
                {
                    // Returning ends this level's loop; each caller's loop checks the same flag,
                    // so the recursion unwinds.
                    if (_scanWorker.CancellationPending) return;

                    try
                    {
                        var dirInfo = new DirectoryInfo(dir);
                        var childItem = new FileSystemItemInfo
                        {
                            Name = dirInfo.Name,
                            FullPath = dirInfo.FullName,
                            IsDirectory = true,
                            Type = "文件夹",
                            Created = dirInfo.CreationTime,
                            Modified = dirInfo.LastWriteTime,
                            Parent = parentItem
                        };

                        _allItems.Add(childItem);
                        _itemInfoDict[dirInfo.FullName.ToLower()] = childItem;
                        // Parent and child links are set in both directions, and LoadChildren
                        // relies on Children.
                        parentItem.Children.Add(childItem);

                        ScanDirectory(rootPath, dir, childItem);
                    }
                    catch { }
                }

                foreach (string file in Directory.EnumerateFiles(currentPath))
                {
                    if (_scanWorker.CancellationPending) return;

                    try
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        var childItem = new FileSystemItemInfo
                        {
                            Name = fileInfo.Name,
                            FullPath = fileInfo.FullName,
                            IsDirectory = false,
                            Type = string.IsNullOrEmpty(fileInfo.Extension) ? "文件" : fileInfo.Extension.TrimStart('.').ToUpper(),
                            Created = fileInfo.CreationTime,
                            Modified = fileInfo.LastWriteTime,
                            Size = fileInfo.Length,
                            Parent = parentItem
                        };

                        _allItems.Add(childItem);
                        _itemInfoDict[fileInfo.FullName.ToLower()] = childItem;
                        parentItem.Children.Add(childItem);
                        // Counted only after success, so skipped files never reach 100%.
                        _scannedFiles++;
                    }
                    catch { }

                    // Reports every 50 files. Example: 1250 of 5000 gives 25. The clamp covers
                    // scans that find more files than the earlier count.
                    if (_scannedFiles % 50 == 0)
                    {
                        int pct = _totalFiles > 0
                            ? (int)((float)_scannedFiles / _totalFiles * 100)
                            : 0;
                        if (pct > 100) pct = 100;
                        _scanWorker.ReportProgress(pct);
                    }
                }
            }
            catch { }
        }

        // ========== 扫描进度更新 ==========
        private void ScanWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Guards against out-of-range values, which ProgressBar.Value would reject with an
            // exception.
            if (e.ProgressPercentage >= _progressBar.Minimum && e.ProgressPercentage <= _progressBar.Maximum)
            {
                _progressBar.Value = e.ProgressPercentage;
            }
            
            // A posted message wins; otherwise the live file count and percent are shown.
            _lblStatus.Text = e.UserState != null
                ? e.UserState.ToString()
                : $"正在扫描... {_scannedFiles} 个文件 ({e.ProgressPercentage}%)";
        }

        // ========== 扫描完成 ==========
        private void ScanWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // The timer stops and progress UI hides before the outcome is checked, so every path
            // leaves them off.
            _isScanning = false;
            _etaTimer.Stop();
            SetUIEnabled(true);
            _progressBar.Visible = false;
            _lblEstimatedTime.Visible = false;

            if (e.Error != null)
            {
                MessageBox.Show("扫描出错: " + e.Error.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _lblStatus.Text = "扫描失败";
                return;
            }

            if (e.Cancelled)
            {
                _lblStatus.Text = "扫描已取消";
                return;
            }

            // A null result means no root item reached this point, including a DoWork that
            // returned early.
            FileSystemItemInfo result = e.Result as FileSystemItemInfo;
            if (result == null)
            {
                _lblStatus.Text = "未找到任何文件";
                return;
            }

            // Starts the second stage; the UI is disabled again until LoadWorker_Completed.
            _lblStatus.Text = "正在构建树形结构...";
            _isLoading = true;
            SetUIEnabled(false);
            _loadWorker.RunWorkerAsync(result);
        }

        /// <summary>
        /// Builds the whole TreeNode tree off the UI thread; the nodes join no control until
        /// LoadWorker_Completed. totalItems counts directories and the root as well as files.
        /// </summary>
        private void LoadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var rootItem = e.Argument as FileSystemItemInfo;
            if (rootItem == null) return;

            int totalItems = _allItems.Count;
            int loadedItems = 0;
            bool isLargeFolder = totalItems >= LARGE_FILE_THRESHOLD;

            if (isLargeFolder)
            {
                _loadWorker.ReportProgress(0, $"检测到 {totalItems} 个项目，正在加载树形结构...");
                // Pauses 200 ms after posting the message, before the build starts.
                System.Threading.Thread.Sleep(200);
            }

            var rootNode = new TreeNode(rootItem.Name)
            {
                Tag = rootItem.FullPath,
                ImageKey = "folder",
                SelectedImageKey = "folder"
            };

            LoadChildren(rootNode, rootItem, ref loadedItems, totalItems);
            e.Result = rootNode;
        }

        /// <summary>
        /// Recursive; each child's subtree is built before the child is added to its parent. loaded
        /// counts every node except the root.
        /// </summary>
        private void LoadChildren(TreeNode parentNode, FileSystemItemInfo parentItem, ref int loaded, int total)
        {
            foreach (var child in parentItem.Children)
            {
                if (_loadWorker.CancellationPending) return;

                var childNode = new TreeNode(child.Name)
                {
                    Tag = child.FullPath,
                    ImageKey = child.IsDirectory ? "folder" : "file",
                    SelectedImageKey = child.IsDirectory ? "folder" : "file"
                };

                if (child.IsDirectory && child.Children.Count > 0)
                    LoadChildren(childNode, child, ref loaded, total);

                parentNode.Nodes.Add(childNode);
                loaded++;

                // ETA_UPDATE_INTERVAL (500) serves here as a node-count step. Example: 1500 of
                // 6000 nodes reports 25 with "1500/6000"; under 2000 items nothing is reported.
                if (loaded % ETA_UPDATE_INTERVAL == 0 && total >= LARGE_FILE_THRESHOLD)
                {
                    int pct = (int)((float)loaded / total * 100);
                    if (pct > 100) pct = 100;
                    _loadWorker.ReportProgress(pct, $"正在加载树形结构... {loaded}/{total}");
                }
            }
        }

        /// <summary>
        /// Makes the bar visible again, because ScanWorker_Completed hid it.
        /// </summary>
        private void LoadWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            _progressBar.Visible = true;
            if (e.ProgressPercentage >= _progressBar.Minimum && e.ProgressPercentage <= _progressBar.Maximum)
            {
                _progressBar.Value = e.ProgressPercentage;
            }
            if (e.UserState != null)
                _lblStatus.Text = e.UserState.ToString();
        }

        /// <summary>
        /// Attaches the tree inside BeginUpdate/EndUpdate so it repaints once; selecting the root
        /// fires AfterSelect and fills the details. The folder count includes the root.
        /// </summary>
        private void LoadWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            _isLoading = false;
            SetUIEnabled(true);
            _progressBar.Visible = false;

            var rootNode = e.Result as TreeNode;
            if (rootNode != null)
            {
                _treeView.BeginUpdate();
                _treeView.Nodes.Clear();
                _treeView.Nodes.Add(rootNode);
                rootNode.Expand();
                _treeView.EndUpdate();
                _treeView.SelectedNode = rootNode;

                int fileCount = 0;
                int folderCount = 0;
                foreach (var item in _allItems)
                {
                    if (item.IsDirectory) folderCount++;
                    else fileCount++;
                }

                _lblStatus.Text = $"扫描完成，共 {folderCount} 个文件夹，{fileCount} 个文件";
            }
            else
            {
                _lblStatus.Text = "加载失败";
            }
        }

        /// <summary>
        /// Writes one row per _allItems entry from row 2, using nine columns. Screen updating is
        /// switched off during the loop and restored in the finally block, even when a step throws.
        /// </summary>
        private void SaveToSheet()
        {
            if (_allItems == null || _allItems.Count == 0)
            {
                MessageBox.Show("没有可保存的数据，请先扫描文件夹。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_excelApp == null)
            {
                MessageBox.Show("无法获取 Excel 应用程序。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Called outside the try, so its exceptions are not caught by the failure message
            // below.
            FileInfoSheetHelper.EnsureEventRegistered(_excelApp);

            try
            {
                bool originalScreenUpdating = _excelApp.ScreenUpdating;
                _excelApp.ScreenUpdating = false;

                try
                {
                    // Passing the active sheet as After puts the new sheet right after it.
                    var excelWorksheet = _excelApp.Worksheets.Add(Type.Missing, _excelApp.ActiveSheet, Type.Missing, Type.Missing) as Excel.Worksheet;

                    if (excelWorksheet == null)
                        throw new Exception("无法创建新工作表。");

                    // Column 6 holds the folder, column 7 holds a hyperlink, column 8 is styled as
                    // a link, and column 9 holds the raw full path.
                    string[] headers = { "名称", "类型", "创建日期", "修改日期", "文件大小", "文件位置", "打开", "显示文件位置", "完整路径" };
                    for (int i = 0; i < headers.Length; i++)
                        excelWorksheet.Cells[1, i + 1].Value2 = headers[i];

                    var headerRange = excelWorksheet.get_Range(excelWorksheet.Cells[1, 1], excelWorksheet.Cells[1, headers.Length]);
                    headerRange.Font.Bold = true;
                    headerRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;

                    int row = 2;
                    foreach (var item in _allItems)
                    {
                        // For a directory, the location is the directory's own path; for a file,
                        // it is the containing folder.
                        string itemFolderPath = item.IsDirectory ? item.FullPath : Path.GetDirectoryName(item.FullPath);
                        excelWorksheet.Cells[row, 1].Value2 = item.Name;
                        excelWorksheet.Cells[row, 2].Value2 = item.IsDirectory ? "文件夹" : item.Type;
                        excelWorksheet.Cells[row, 3].Value2 = item.Created.ToString("yyyy-MM-dd HH:mm:ss");
                        excelWorksheet.Cells[row, 4].Value2 = item.Modified.ToString("yyyy-MM-dd HH:mm:ss");
                        excelWorksheet.Cells[row, 5].Value2 = item.IsDirectory ? "" : FormatFileSize(item.Size);
                        excelWorksheet.Cells[row, 6].Value2 = itemFolderPath;

                        var openCell = (Excel.Range)excelWorksheet.Cells[row, 7];
                        openCell.Value2 = "打开";
                        openCell.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                        openCell.Font.Color = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(0, 102, 204));
                        openCell.Font.Underline = true;
                        // The hyperlink address is the item's full path, with a screen tip and
                        // display text "打开".
                        excelWorksheet.Hyperlinks.Add(openCell, item.FullPath, Type.Missing, "点击打开文件或文件夹", "打开");

                        // Styled like a link, but no hyperlink is added to this cell here.
                        var locateCell = (Excel.Range)excelWorksheet.Cells[row, 8];
                        locateCell.Value2 = "显示位置";
                        locateCell.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                        locateCell.Font.Color = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(0, 150, 100));
                        locateCell.Font.Underline = true;

                        excelWorksheet.Cells[row, 9].Value2 = item.FullPath;
                        row++;
                    }

                    // AutoFit runs first, then fixed widths override the two link columns.
                    excelWorksheet.Columns.AutoFit();
                    ((Excel.Range)excelWorksheet.Columns[7, Type.Missing]).ColumnWidth = 10;
                    ((Excel.Range)excelWorksheet.Columns[8, Type.Missing]).ColumnWidth = 14;

                    excelWorksheet.Activate();
                    // Setting SplitRow to 1 before FreezePanes keeps the header row visible while
                    // scrolling.
                    _excelApp.ActiveWindow.SplitRow = 1;
                    _excelApp.ActiveWindow.FreezePanes = true;

                    MessageBox.Show($"已保存 {_allItems.Count} 条记录到新工作表。\n\n提示：\n- 点击「打开」可直接打开文件或文件夹\n- 点击「显示位置」可打开文件夹并自动选中该文件",
                        "保存完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                finally
                {
                    _excelApp.ScreenUpdating = originalScreenUpdating;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Also disables the Exit button; the window's own close box stays available and is handled
        /// by OnFormClosing.
        /// </summary>
        private void SetUIEnabled(bool enabled)
        {
            _btnBrowse.Enabled = enabled;
            _btnScan.Enabled = enabled;
            _txtFolderPath.Enabled = enabled;
            _btnClose.Enabled = enabled;
            _btnSaveToSheet.Enabled = enabled;
        }

        /// <summary>
        /// Uses 1024-based steps with two decimals. Example: 1536 bytes gives "1.50 KB". The long
        /// literal 1024L keeps the GB threshold from overflowing int.
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes < 1024) return bytes.ToString() + " B";
            if (bytes < 1024 * 1024) return ((double)bytes / 1024).ToString("F2") + " KB";
            if (bytes < 1024L * 1024 * 1024) return ((double)bytes / (1024 * 1024)).ToString("F2") + " MB";
            return ((double)bytes / (1024L * 1024 * 1024)).ToString("F2") + " GB";
        }

        /// <summary>
        /// Only requests cancellation; the workers stop when they next check CancellationPending.
        /// The timer is stopped and disposed so it raises no further Elapsed events.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_isScanning && _scanWorker.IsBusy)
                _scanWorker.CancelAsync();
            if (_isLoading && _loadWorker.IsBusy)
                _loadWorker.CancelAsync();
            _etaTimer.Stop();
            _etaTimer.Dispose();
            base.OnFormClosing(e);
        }
    }
}
