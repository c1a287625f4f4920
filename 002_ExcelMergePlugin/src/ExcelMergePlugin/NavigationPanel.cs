/*
 * Shows a borderless side panel that lists Excel's open workbooks and the visible worksheets of
 * the selected one, and places it as a child window along the left edge of Excel's main window.
 * OnShown waits 50 ms, then embeds the form with SetParent, starts a 100 ms position poll,
 * subscribes to Excel events and fills the lists. Excel events go either to ScheduleReload, which
 * debounces and rebuilds both lists, or to ScheduleReembed, which re-parents and repositions the
 * panel. While embedded, the panel takes its width from the left side of the XLDESK window, and
 * closing the form gives that space back and un-parents the panel. The two loading flags keep the
 * selection handlers from activating workbooks or sheets in Excel while the lists are being
 * rebuilt by code.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 导航面板
    /// </summary>
    public partial class NavigationPanel : Form
    {
        /// <summary>
        /// Hwnd is read from this object on every positioning call instead of being cached, so a
        /// changed main-window handle is picked up on the next call.
        /// </summary>
        private readonly Excel.Application _excelApp;
        private Panel _pnlHeader;
        private Label _lblTitle;
        private Button _btnClose;
        private Button _btnRefresh;
        private Panel _pnlContent;
        private ListBox _lstWorkbooks;
        private Label _lblWorksheets;
        private ListBox _lstWorksheets;
        /// <summary>
        /// Polls Excel's window geometry every 100 ms. It is created only in StartPositionTimer, so
        /// it stays null if the form closes before the embed tick runs.
        /// </summary>
        private System.Windows.Forms.Timer _positionTimer;
        /// <summary>
        /// One-shot timer that delays embedding and list loading until after the form's first
        /// display.
        /// </summary>
        private System.Windows.Forms.Timer _embedTimer;
        /// <summary>
        /// True once SetParent has run without an exception. The position poll uses it to choose
        /// embedded or floating placement, and the scheduled reembed only runs when it is set.
        /// </summary>
        private bool _isEmbedded;
        // XLDESK 是否已被调整（调整后需恢复以免撑开 Excel 界面）
        private bool _xldeskAdjusted;
        // 加载列表时暂停事件处理，防止删除时触发刷新导致反复重载
        private bool _isLoadingWorksheets;
        /// <summary>
        /// While true, LstWorkbooks_SelectedIndexChanged returns at once, so selections made by
        /// LoadWorkbooks do not activate a workbook in Excel.
        /// </summary>
        private bool _isLoadingWorkbooks;
        // SetWindowPos 标志：不激活窗口 + 显示
        private static readonly IntPtr HWND_TOP = IntPtr.Zero;
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;
        /// <summary>
        /// When SWP_NOZORDER is passed, SetWindowPos ignores its insert-after argument, so the
        /// HWND_TOP passed with it in UpdateEmbeddedPosition has no effect on stacking.
        /// </summary>
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        // 打开/关闭/新建工作簿时延迟刷新的定时器
        private System.Windows.Forms.Timer _reloadTimer;

        /// <summary>
        /// Win32 calls used for placement. GetWindowRect returns screen coordinates, while
        /// SetWindowPos on a child window takes coordinates in its parent's client area, which is
        /// why the positioning code converts between the two.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        // 上次窗口位置缓存：仅在位置变化时才更新定位，消除闪烁
        private Rectangle _lastClientRect = Rectangle.Empty;
        /// <summary>
        /// Both caches start empty, so the first poll tick that finds XLDESK always counts as a
        /// change and positions the panel.
        /// </summary>
        private Rectangle _lastXldeskRect = Rectangle.Empty;

        /// <summary>
        /// Only stores the Excel object and builds the controls. No window handle exists yet, so
        /// embedding waits for OnShown.
        /// </summary>
        public NavigationPanel(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
            StartPosition = FormStartPosition.Manual;
        }

        /// <summary>
        /// The form's handle and size are final only once it has been shown. Embedding is therefore
        /// deferred by one 50 ms tick, and the steps run in order: embed, start polling, subscribe
        /// to events, then load the lists, so the first layout happens in the embedded position.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _embedTimer = new System.Windows.Forms.Timer();
            _embedTimer.Interval = 50;
            _embedTimer.Tick += (s, args) =>
            {
                // Stopping and disposing the timer first makes the tick run only once.
                _embedTimer.Stop();
                _embedTimer.Dispose();
                TryEmbedIntoExcel();
                StartPositionTimer();
                SubscribeExcelEvents();
                // 嵌入完成后再加载 Excel 中打开的工作簿
                LoadWorkbooks();
            };
            _embedTimer.Start();
        }

        /// <summary>
        /// 新建工作簿事件：延迟刷新
        /// </summary>
        private void OnNewWorkbook(Excel.Workbook wb)
        {
            ScheduleReload();
        }

        /// <summary>
        /// 打开工作簿事件：延迟刷新
        /// </summary>
        private void OnWorkbookOpen(Excel.Workbook wb)
        {
            ScheduleReload();
        }

        /// <summary>
        /// 关闭工作簿前事件：延迟刷新
        /// </summary>
        private void OnWorkbookBeforeClose(Excel.Workbook wb, ref bool cancel)
        {
            // The cancel flag is left alone, so the close goes ahead. During this event the
            // closing workbook is still in the collection, so the reload is deferred instead of
            // run here.
            ScheduleReload();
        }

        /// <summary>
        /// 工作簿激活事件：其 XLDESK 子窗口可能被系统重建，重定位面板
        /// </summary>
        private void OnWorkbookActivated(Excel.Workbook wb)
        {
            ScheduleReembed();
        }

        /// <summary>
        /// 工作表激活事件：更新工作表列表选中
        /// </summary>
        private void OnSheetActivated(object sh)
        {
            // BeginInvoke throws when the form has no handle, so this is checked first. Posting
            // the work defers it until Excel's event handler has returned.
            if (this.IsDisposed || !IsHandleCreated)
            {
                return;
            }

            this.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Checked again because the form may have closed between posting and running.
                    if (this.IsDisposed || !IsHandleCreated)
                    {
                        return;
                    }

                    // 更新工作表列表的选中项
                    if (_lstWorkbooks.SelectedItem is WorkbookItem wbItem)
                    {
                        // Rebuilds the sheet list of the workbook selected in the panel, not
                        // necessarily the workbook that owns the activated sheet. This selection
                        // is made outside the loading guard, so if it changes the index,
                        // LstWorksheets_SelectedIndexChanged runs and activates that sheet.
                        LoadWorksheets(wbItem.Workbook);

                        // 选中当前激活的工作表
                        var activeSheet = _excelApp.ActiveSheet as Excel.Worksheet;
                        if (activeSheet != null)
                        {
                            for (int i = 0; i < _lstWorksheets.Items.Count; i++)
                            {
                                if (_lstWorksheets.Items[i] is WorksheetItem wsItem && wsItem.Name == activeSheet.Name)
                                {
                                    _lstWorksheets.SelectedIndex = i;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }
            }));
        }

        /// <summary>
        /// 窗口激活事件：当前工作簿的窗口获得焦点时重定位
        /// </summary>
        private void OnWindowActivated(Excel.Workbook wb, Excel.Window wn)
        {
            ScheduleReembed();
        }

        /// <summary>
        /// 安排延迟刷新（避免高频操作导致的闪烁）
        /// </summary>
        private void ScheduleReload()
        {
            // Debounce: each call disposes any pending timer and starts a new 300 ms one, so a
            // burst of events ends in a single reload 300 ms after the last one. For example, an
            // open at t=0 and a new workbook at t=200 give one reload at t=500.
            try
            {
                if (this.IsDisposed || !IsHandleCreated)
                {
                    return;
                }

                if (_reloadTimer != null)
                {
                    _reloadTimer.Stop();
                    _reloadTimer.Dispose();
                }

                _reloadTimer = new System.Windows.Forms.Timer { Interval = 300 };
                _reloadTimer.Tick += (s, e) =>
                {
                    _reloadTimer.Stop();
                    _reloadTimer.Dispose();
                    // Cleared so that the next call and OnFormClosing do not touch a timer that
                    // has already been disposed.
                    _reloadTimer = null;
                    if (this.IsDisposed || !IsHandleCreated)
                    {
                        return;
                    }
                    this.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            LoadWorkbooks();
                            // Opening or closing workbooks can replace Excel's child windows, so
                            // the panel is re-parented and repositioned after the lists are
                            // rebuilt.
                            if (_isEmbedded)
                            {
                                ReembedPanel();
                            }
                        }
                        catch { }
                    }));
                };
                _reloadTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// 安排延迟重定位（避免高频激活事件导致的抖动）
        /// </summary>
        private void ScheduleReembed()
        {
            // No timer is used here. Each activation event posts its own reembed, which runs after
            // the event returns.
            try
            {
                if (this.IsDisposed || !IsHandleCreated)
                {
                    return;
                }
                this.BeginInvoke(new Action(() =>
                {
                    if (_isEmbedded)
                    {
                        ReembedPanel();
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// 重定位嵌入的面板到当前 Excel 窗口。
        /// 工作簿关闭/打开可能导致 XLDESK 子窗口被重建，此时需重新挂载
        /// </summary>
        private void ReembedPanel()
        {
            try
            {
                // A hidden panel is not re-parented or repositioned.
                if (this.IsDisposed || !Visible)
                {
                    return;
                }
                var hwnd = (IntPtr)_excelApp.Hwnd;
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }
                // 重新设置父窗口（即使之前已经嵌入，系统重建后句柄变了，也要重挂）
                SetParent(this.Handle, hwnd);
                _isEmbedded = true;
                // After SetParent the panel's coordinates are relative to Excel's client area, so
                // its position has to be recalculated.
                UpdateEmbeddedPosition();
                // 确保置顶（HWND_TOP：放在父窗口内子窗口的最前面）
                SetWindowPos(this.Handle, HWND_TOP, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_SHOWWINDOW | SWP_NOMOVE | SWP_NOSIZE);
            }
            catch { }
        }

        /// <summary>
        /// Places the panel in screen coordinates just left of the grid first, then makes it a
        /// child of Excel's main window and recalculates its position in client coordinates. An
        /// exception leaves _isEmbedded false, and the poll then uses floating placement.
        /// </summary>
        private void TryEmbedIntoExcel()
        {
            try
            {
                var hwnd = (IntPtr)_excelApp.Hwnd;
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }
                var workRect = GetWorkAreaScreenRect();
                if (!workRect.IsEmpty)
                {
                    // The panel's right edge meets the grid's left edge. For example, a grid at
                    // screen x=300 with a panel width of 200 gives Left=100.
                    Left = workRect.Left - Width;
                    Top = workRect.Top;
                    Height = workRect.Height;
                }
                // 设置父窗口为 Excel
                SetParent(this.Handle, hwnd);
                _isEmbedded = true;
                UpdateEmbeddedPosition();
            }
            catch
            {
                _isEmbedded = false;
            }
        }

        /// <summary>
        /// Builds a 200×400 form with a 20 px header, a 2 px divider and two list boxes inside the
        /// content panel. The header and divider heights must match headerHeight and borderHeight
        /// in LayoutContent. The refresh button reloads at once, with no debounce, and the close
        /// button goes through OnFormClosing, which gives XLDESK its space back. The list
        /// coordinates set here are replaced by LayoutContent whenever the form resizes.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "工作簿";
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = Color.White;
            this.StartPosition = FormStartPosition.Manual;
            this.ShowInTaskbar = false;
            this.TopMost = false;
            this.Width = 200;
            this.Height = 400;
            this.Font = new Font("Microsoft YaHei UI", 9F);

            _pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 20,
                BackColor = Color.FromArgb(225, 230, 240),
                BorderStyle = BorderStyle.Fixed3D
            };
            this.Controls.Add(_pnlHeader);

            _lblTitle = new Label
            {
                Text = "工作簿",
                Location = new Point(10, 2),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 80, 140),
                BackColor = Color.Transparent
            };
            _pnlHeader.Controls.Add(_lblTitle);

            _btnRefresh = new Button
            {
                Text = "↻",
                Location = new Point(140, 0),
                Size = new Size(20, 20),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(80, 80, 80),
                Font = new Font("Microsoft YaHei UI", 9F),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter
            };
            _btnRefresh.FlatAppearance.BorderSize = 0;
            _btnRefresh.Click += (s, e) => LoadWorkbooks();
            _pnlHeader.Controls.Add(_btnRefresh);

            _btnClose = new Button
            {
                Text = "×",
                Location = new Point(170, 0),
                Size = new Size(20, 20),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(80, 80, 80),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter
            };
            _btnClose.FlatAppearance.BorderSize = 0;
            _btnClose.Click += (s, e) => Close();
            _pnlHeader.Controls.Add(_btnClose);

            var divider = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 2,
                BackColor = Color.FromArgb(200, 210, 220)
            };
            this.Controls.Add(divider);

            _pnlContent = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };
            this.Controls.Add(_pnlContent);

            _lstWorkbooks = new ListBox
            {
                Location = new Point(6, 28),
                Width = 188,
                Height = 45,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(40, 40, 40),
                Font = new Font("Microsoft YaHei UI", 9F),
                HorizontalScrollbar = true,
                DrawMode = DrawMode.Normal,
                ItemHeight = 16
            };
            _lstWorkbooks.SelectedIndexChanged += LstWorkbooks_SelectedIndexChanged;
            _lstWorkbooks.DoubleClick += LstWorkbooks_DoubleClick;
            _pnlContent.Controls.Add(_lstWorkbooks);

            _lblWorksheets = new Label
            {
                Text = "工作表",
                Location = new Point(6, 96),
                Width = 188,
                Height = 20,
                AutoSize = false,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 100, 160),
                BackColor = Color.FromArgb(225, 230, 240),
                BorderStyle = BorderStyle.Fixed3D,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(4, 0, 0, 0)
            };
            _pnlContent.Controls.Add(_lblWorksheets);

            _lstWorksheets = new ListBox
            {
                Location = new Point(6, 122),
                Width = 188,
                Height = 200,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(40, 40, 40),
                Font = new Font("Microsoft YaHei UI", 9F),
                HorizontalScrollbar = true,
                DrawMode = DrawMode.Normal,
                ItemHeight = 16
            };
            _lstWorksheets.SelectedIndexChanged += LstWorksheets_SelectedIndexChanged;
            _pnlContent.Controls.Add(_lstWorksheets);

            _pnlContent.BringToFront();
            _pnlHeader.BringToFront();
            divider.BringToFront();
        }

        /// <summary>
        /// 加载所有打开的工作簿
        /// </summary>
        private void LoadWorkbooks()
        {
            // The flag is set before Clear because clearing a list that has a selection raises
            // SelectedIndexChanged. Both lists are rebuilt, and each item keeps a reference to its
            // Excel workbook object.
            _isLoadingWorkbooks = true;
            _lstWorkbooks.Items.Clear();
            _lstWorksheets.Items.Clear();

            try
            {
                var workbooks = _excelApp.Workbooks;
                if (workbooks == null || workbooks.Count == 0)
                {
                    _isLoadingWorkbooks = false;
                    return;
                }

                // Stays unmatched when there is no active workbook or reading it throws, and the
                // first workbook is then selected.
                string activeWorkbookName = "";
                try
                {
                    if (_excelApp.ActiveWorkbook != null)
                    {
                        activeWorkbookName = _excelApp.ActiveWorkbook.Name;
                    }
                }
                catch { }

                int selectedIndex = -1;

                // Excel collections are 1-based. Each workbook is wrapped in its own try, so one
                // workbook that fails to read does not stop the rest from being listed.
                for (int i = 1; i <= workbooks.Count; i++)
                {
                    try
                    {
                        var wb = workbooks[i] as Excel.Workbook;
                        if (wb == null) continue;

                        var item = new WorkbookItem { Workbook = wb, Name = wb.Name };
                        _lstWorkbooks.Items.Add(item);

                        if (wb.Name == activeWorkbookName)
                        {
                            selectedIndex = _lstWorkbooks.Items.Count - 1;
                        }
                    }
                    catch { }
                }

                // 选中当前工作簿（优先选中当前激活的）
                // 关键：要立即加载其工作表列表，而不是等到索引真的变化（变成 -1 又变回 N）。
                // 因为重载时第一次的索引就已经指向正确位置，若依赖 SelectedIndexChanged，
                // 索引不会改变，事件不触发，导致工作表列表永远不被加载。
                if (selectedIndex >= 0 && selectedIndex < _lstWorkbooks.Items.Count)
                {
                    // The flag is still true when SelectedIndex is set, so the selection handler
                    // returns early and does not activate the workbook.
                    _lstWorkbooks.SelectedIndex = selectedIndex;
                    var selectedWb = ((WorkbookItem)_lstWorkbooks.Items[selectedIndex]).Workbook;
                    _isLoadingWorkbooks = false;
                    LoadWorksheets(selectedWb);
                }
                else if (_lstWorkbooks.Items.Count > 0)
                {
                    // With no active match, the first listed workbook is selected and its sheets
                    // are loaded.
                    _lstWorkbooks.SelectedIndex = 0;
                    var firstWb = ((WorkbookItem)_lstWorkbooks.Items[0]).Workbook;
                    _isLoadingWorkbooks = false;
                    LoadWorksheets(firstWb);
                }
            }
            catch { }
            finally
            {
                // Clears the flag on every path, including exceptions.
                _isLoadingWorkbooks = false;
            }
        }

        /// <summary>
        /// 加载指定工作簿的所有工作表（带事件挂起保护）
        /// </summary>
        private void LoadWorksheets(Excel.Workbook wb)
        {
            // Set before Clear for the same reason as in LoadWorkbooks. A null workbook leaves the
            // sheet list empty.
            _isLoadingWorksheets = true;
            _lstWorksheets.Items.Clear();

            if (wb == null)
            {
                _isLoadingWorksheets = false;
                return;
            }

            try
            {
                string activeSheetName = "";
                try
                {
                    var activeSheet = _excelApp.ActiveSheet as Excel.Worksheet;
                    // The casts to object force a reference comparison, so the active sheet is
                    // preselected only when its Parent is this same workbook object.
                    if (activeSheet != null && (object)activeSheet.Parent == (object)wb)
                    {
                        activeSheetName = activeSheet.Name;
                    }
                }
                catch { }

                int selectedIndex = -1;

                // Worksheets holds worksheets only. Each entry is still cast and skipped if it is
                // not a Worksheet, and each has its own try so one failing sheet does not stop the
                // loop.
                var sheets = wb.Worksheets;
                if (sheets != null)
                {
                    for (int i = 1; i <= sheets.Count; i++)
                    {
                        try
                        {
                            var ws = sheets[i] as Excel.Worksheet;
                            if (ws == null) continue;

                            // 只显示可见的工作表
                            if (ws.Visible != Excel.XlSheetVisibility.xlSheetVisible)
                                continue;

                            // 过滤掉插件生成的菜单工作表（以 _RENRIFEN_Menu_ 开头）
                            if (ws.Name.StartsWith("_RENRIFEN_Menu_"))
                                continue;

                            var item = new WorksheetItem { Worksheet = ws, Name = ws.Name };
                            _lstWorksheets.Items.Add(item);

                            if (ws.Name == activeSheetName)
                            {
                                selectedIndex = _lstWorksheets.Items.Count - 1;
                            }
                        }
                        catch { }
                    }
                }

                // Falls back to the first visible sheet when the active sheet is not in this
                // workbook or was filtered out.
                if (selectedIndex >= 0 && selectedIndex < _lstWorksheets.Items.Count)
                {
                    _lstWorksheets.SelectedIndex = selectedIndex;
                }
                else if (_lstWorksheets.Items.Count > 0)
                {
                    _lstWorksheets.SelectedIndex = 0;
                }
            }
            catch { }
            finally
            {
                // Clears the flag even when reading the workbook throws.
                _isLoadingWorksheets = false;
            }
        }

        /// <summary>
        /// Runs only for user selections. It shows the workbook's sheets, activates the workbook in
        /// Excel and then re-embeds, because activation can replace Excel's child windows.
        /// LoadWorksheets sets its own flag, so its preselection does not activate a sheet.
        /// </summary>
        private void LstWorkbooks_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_isLoadingWorkbooks)
            {
                return;
            }
            try
            {
                if (_lstWorkbooks.SelectedItem is WorkbookItem item && item.Workbook != null)
                {
                    LoadWorksheets(item.Workbook);
                    try
                    {
                        // If activation fails, the panel is still re-embedded.
                        item.Workbook.Activate();
                    }
                    catch { }
                    ScheduleReembed();
                }
            }
            catch { }
        }

        /// <summary>
        /// Clicking an item that is already selected does not raise SelectedIndexChanged, so a
        /// double-click activates the workbook again without reloading the lists.
        /// </summary>
        private void LstWorkbooks_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                if (_lstWorkbooks.SelectedItem is WorkbookItem item && item.Workbook != null)
                {
                    item.Workbook.Activate();
                    ScheduleReembed();
                }
            }
            catch { }
        }

        /// <summary>
        /// Activates the sheet's own workbook first so that the workbook is in front before the
        /// sheet is activated. Selections made under the loading flag are ignored.
        /// </summary>
        private void LstWorksheets_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_isLoadingWorksheets)
            {
                return;
            }
            try
            {
                if (_lstWorksheets.SelectedItem is WorksheetItem item && item.Worksheet != null)
                {
                    var wb = item.Worksheet.Parent as Excel.Workbook;
                    if (wb != null)
                    {
                        wb.Activate();
                        item.Worksheet.Activate();
                    }
                    ScheduleReembed();
                }
            }
            catch { }
        }

        private void LstWorksheets_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                if (_lstWorksheets.SelectedItem is WorksheetItem item && item.Worksheet != null)
                {
                    var wb = item.Worksheet.Parent as Excel.Workbook;
                    if (wb != null)
                    {
                        wb.Activate();
                        item.Worksheet.Activate();
                    }
                    ScheduleReembed();
                }
            }
            catch { }
        }

        /// <summary>
        /// 获取 XLDESK 工作区（EXCEL7）的屏幕矩形，即侧栏实际应放置的位置。
        /// </summary>
        private Rectangle GetWorkAreaScreenRect()
        {
            // Finds the first XLDESK child of Excel's main window, then the first EXCEL7 child
            // inside it, and returns that window's screen rectangle. It returns Empty if either
            // window is missing or anything throws, and callers treat Empty as "leave the panel
            // where it is".
            try
            {
                var xldesk = FindWindowEx((IntPtr)_excelApp.Hwnd, IntPtr.Zero, "XLDESK", null);
                if (xldesk == IntPtr.Zero)
                {
                    return Rectangle.Empty;
                }
                var grid = FindWindowEx(xldesk, IntPtr.Zero, "EXCEL7", null);
                if (grid == IntPtr.Zero)
                {
                    return Rectangle.Empty;
                }
                RECT workRect;
                if (GetWindowRect(grid, out workRect))
                {
                    // Win32 RECT stores right and bottom edges, so the size is a difference. For
                    // example, Left=300 and Right=1500 give a width of 1200.
                    return new Rectangle(workRect.Left, workRect.Top, workRect.Right - workRect.Left, workRect.Bottom - workRect.Top);
                }
            }
            catch
            {
            }
            return Rectangle.Empty;
        }

        /// <summary>
        /// 获取 Excel 主客户端区在屏幕上的矩形。
        /// </summary>
        private Rectangle GetExcelClientScreenRect()
        {
            // GetClientRect always starts at 0,0, so both corners are converted to screen
            // coordinates. For example, a 1600×900 client area whose origin is at screen (50,80)
            // becomes Rectangle(50,80,1600,900).
            try
            {
                var hwnd = (IntPtr)_excelApp.Hwnd;
                RECT clientRect;
                if (GetClientRect(hwnd, out clientRect))
                {
                    POINT topLeft = new POINT { X = clientRect.Left, Y = clientRect.Top };
                    POINT bottomRight = new POINT { X = clientRect.Right, Y = clientRect.Bottom };
                    ClientToScreen(hwnd, ref topLeft);
                    ClientToScreen(hwnd, ref bottomRight);
                    return new Rectangle(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
                }
            }
            catch
            {
            }
            return Rectangle.Empty;
        }

        /// <summary>
        /// Width and Height are first set inside InitializeComponent, before the list boxes exist.
        /// The try in LayoutContent also covers those calls.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutContent();
        }

        /// <summary>
        /// 根据当前面板高度重新布局列表区，避免窗口拉高后控制区底部失效。
        /// </summary>
        private void LayoutContent()
        {
            try
            {
                // Trace for a height of 400: contentHeight=378,
                // wbHeight=((378/4)-26)*2/3=(94-26)*2/3=45, the label sits at 79, the sheet list
                // at 111, and the sheet list is 378-111=267 high. At the minimum contentHeight of
                // 100, wbHeight works out to 0 through integer division and the sheet list gets 34
                // px.
                int headerHeight = 20;
                int borderHeight = 2;
                int contentHeight = Height - headerHeight - borderHeight;
                if (contentHeight < 100)
                {
                    contentHeight = 100;
                }

                // Leaves a 6 px margin on each side. The initial width of 200 gives the 188 used
                // in InitializeComponent.
                int listWidth = Width - 12;
                int wbTop = 28;
                int wbHeight = ((contentHeight / 4) - 26) * 2 / 3;
                int wsLabelTop = wbTop + wbHeight + 6;
                int wsLabelHeight = 20;
                int wsListTop = wsLabelTop + wsLabelHeight + 12;
                int wsHeight = contentHeight - wsListTop;

                _lstWorkbooks.Location = new Point(6, wbTop);
                _lstWorkbooks.Size = new Size(listWidth, wbHeight);

                _lblWorksheets.Location = new Point(6, wsLabelTop);
                _lblWorksheets.Size = new Size(listWidth, wsLabelHeight);

                _lstWorksheets.Location = new Point(6, wsListTop);
                _lstWorksheets.Size = new Size(listWidth, wsHeight);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 把嵌入的面板定位到 Excel 主客户端区**最左侧**，高度与 XLDESK 对齐，
        /// 并把 XLDESK 右移、缩窄面板宽度，使两者并排贴齐。
        /// </summary>
        private void UpdateEmbeddedPosition()
        {
            // Everything is computed in Excel's client coordinates. The panel takes XLDESK's
            // vertical span at x=0, and XLDESK is moved right by the panel width. For example,
            // with the client area at (50,80) sized 1600×900 and XLDESK at screen top 180 with
            // height 760: y=100 and h=760, the panel goes to (0,100,200,760), and XLDESK goes to
            // (200,100,1400,760). XLDESK keeps its top and height, so running this again gives the
            // same result.
            try
            {
                var hwndExcel = (IntPtr)_excelApp.Hwnd;
                if (hwndExcel == IntPtr.Zero)
                {
                    return;
                }

                var xldesk = FindWindowEx(hwndExcel, IntPtr.Zero, "XLDESK", null);
                if (xldesk == IntPtr.Zero) return;

                var clientRect = GetExcelClientScreenRect();
                if (clientRect.IsEmpty) return;

                RECT rect;
                if (!GetWindowRect(xldesk, out rect)) return;

                int x = 0;
                int y = rect.Top - clientRect.Top;
                int h = rect.Bottom - rect.Top;
                if (y < 0) y = 0;
                if (y + h > clientRect.Height) h = clientRect.Height - y;

                // 嵌入位置（Excel 主窗口客户端坐标系）
                SetWindowPos(Handle, HWND_TOP, x, y, Width, h,
                    SWP_SHOWWINDOW | SWP_NOACTIVATE | SWP_NOZORDER);

                // XLDESK 向右移 Width、缩宽 Width、保持原有垂直位置与高度
                int adjX = Width;
                int adjY = y;
                int adjW = clientRect.Width - Width;
                int adjH = h;
                // A client area narrower than the panel leaves XLDESK with zero width instead of a
                // negative one.
                if (adjW < 0) adjW = 0;
                SetWindowPos(xldesk, IntPtr.Zero, adjX, adjY, adjW, adjH,
                    SWP_NOZORDER | SWP_NOACTIVATE);
                // Records that XLDESK was moved so that RestoreXldeskPosition knows to act.
                _xldeskAdjusted = true;
                LayoutContent();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 恢复 XLDESK 到原位，避免调整后未恢复导致 Excel 界面撑开
        /// </summary>
        private void RestoreXldeskPosition()
        {
            // Runs only after UpdateEmbeddedPosition has moved XLDESK. It puts XLDESK at the
            // client origin with the full client width and height. It does not reuse the vertical
            // offset that UpdateEmbeddedPosition computed.
            try
            {
                if (!_xldeskAdjusted) return;

                var hwndExcel = (IntPtr)_excelApp.Hwnd;
                if (hwndExcel == IntPtr.Zero) return;

                var xldesk = FindWindowEx(hwndExcel, IntPtr.Zero, "XLDESK", null);
                if (xldesk == IntPtr.Zero) return;

                var clientRect = GetExcelClientScreenRect();
                if (clientRect.IsEmpty) return;

                SetWindowPos(xldesk, IntPtr.Zero, 0, 0, clientRect.Width, clientRect.Height,
                    SWP_NOZORDER | SWP_NOACTIVATE);
                _xldeskAdjusted = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 浮动窗口（未嵌入）时，把面板紧邻 Excel 工作区左侧
        /// </summary>
        private void UpdateFloatingPosition()
        {
            // Screen-coordinate placement used when the panel is not a child window. The panel
            // sits left of the grid but not past Excel's left edge, and it does not extend below
            // Excel's bottom edge. For example, a grid at x=120 with width 200 gives x=-80, which
            // is clamped to the window's left edge, so the panel then overlaps the grid.
            try
            {
                var workRect = GetWorkAreaScreenRect();
                if (workRect.IsEmpty)
                {
                    return;
                }

                RECT wndRect;
                bool hasWndRect = GetWindowRect((IntPtr)_excelApp.Hwnd, out wndRect);

                int x = workRect.Left - Width;
                int y = workRect.Top;
                int h = workRect.Height;

                if (hasWndRect)
                {
                    // 限制不超出 Excel 屏幕边界
                    if (x < wndRect.Left)
                    {
                        x = wndRect.Left;
                    }
                    if (y + h > wndRect.Bottom)
                    {
                        h = wndRect.Bottom - y;
                    }
                }

                Left = x;
                Top = y;
                Height = h;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 定时检测 Excel 窗口位置变化，嵌入状态跟随 XLDESK，浮动状态跟随 Excel 工作区。
        /// </summary>
        private void StartPositionTimer()
        {
            // Each tick compares the current client and XLDESK rectangles with the cached ones and
            // repositions only on a change. Moving XLDESK changes its rectangle, so the tick after
            // a reposition usually runs once more; the layout is then unchanged and polling
            // settles. A missing XLDESK does not count as a change.
            _positionTimer = new System.Windows.Forms.Timer();
            _positionTimer.Interval = 100;
            _positionTimer.Tick += (s, e) =>
            {
                try
                {
                    if (!Visible)
                    {
                        return;
                    }
                    var clientRect = GetExcelClientScreenRect();
                    if (clientRect.IsEmpty)
                    {
                        return;
                    }

                    Rectangle xldeskRect = Rectangle.Empty;
                    try
                    {
                        var xldesk = FindWindowEx((IntPtr)_excelApp.Hwnd, IntPtr.Zero, "XLDESK", null);
                        RECT x;
                        if (xldesk != IntPtr.Zero && GetWindowRect(xldesk, out x))
                        {
                            xldeskRect = new Rectangle(x.Left, x.Top, x.Right - x.Left, x.Bottom - x.Top);
                        }
                    }
                    catch
                    {
                    }

                    // 比较缓存：只在位置真正变化时才更新，避免每 100ms 无条件重定位导致闪烁
                    bool clientChanged = clientRect != _lastClientRect;
                    bool xldeskChanged = xldeskRect != _lastXldeskRect && !xldeskRect.IsEmpty;

                    if (clientChanged || xldeskChanged)
                    {
                        _lastClientRect = clientRect;
                        _lastXldeskRect = xldeskRect;

                        if (_isEmbedded)
                        {
                            UpdateEmbeddedPosition();
                            // 确保置顶（HWND_TOP）
                            SetWindowPos(Handle, HWND_TOP, 0, 0, 0, 0,
                                SWP_NOACTIVATE | SWP_SHOWWINDOW | SWP_NOMOVE | SWP_NOSIZE);
                        }
                        else
                        {
                            UpdateFloatingPosition();
                        }
                    }
                }
                catch { }
            };
            _positionTimer.Start();

            // 初始快照
            _lastClientRect = GetExcelClientScreenRect();
        }

        /// <summary>
        /// Events are unsubscribed first so that no new timers or posted reembeds start during
        /// teardown. All timers are then stopped, XLDESK gets its space back while the panel is
        /// still a child window, and the panel is finally detached from Excel.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            try
            {
                UnsubscribeExcelEvents();
                if (_embedTimer != null)
                {
                    _embedTimer.Stop();
                    _embedTimer.Dispose();
                }
                if (_reloadTimer != null)
                {
                    _reloadTimer.Stop();
                    _reloadTimer.Dispose();
                }
                _positionTimer?.Stop();
                _positionTimer?.Dispose();
                RestoreXldeskPosition();
                // 解除父子关系（若已嵌入）
                if (_isEmbedded && !IsDisposed)
                {
                    try
                    {
                        // A null parent turns the panel back into a top-level window, so it is not
                        // destroyed along with Excel's window.
                        SetParent(Handle, IntPtr.Zero);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Matches the Win32 RECT layout, with edges as integer coordinates. Right and Bottom are
        /// outer edges, so a width is Right minus Left.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Matches the Win32 POINT layout used by ClientToScreen, which converts the point in
        /// place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }
    }
}
