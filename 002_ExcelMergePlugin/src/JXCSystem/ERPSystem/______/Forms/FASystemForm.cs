/*
 * Builds the main finance window: a borderless form split into a fixed 200-pixel sidebar, a
 * 50-pixel header and a content area. The sidebar is driven by one flat list of navigation nodes,
 * in which each group header is followed directly by its child items. Toggling a group flips its
 * children's visibility, and RelayoutSidebar then restacks the whole sidebar from top to bottom.
 * Clicking an item goes through NavItem_Click to ActivateNav, which highlights the item, sets the
 * breadcrumb and passes the tag to ShowPage. ShowPage builds each page on its first visit and
 * reuses it from a cache afterwards, while a one-second timer keeps the header clock current and
 * the dashboard opens once the form has loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using JXCSystem.ERPSystem.Utils;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Models;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    public partial class FASystemForm : Form
    {
        /// <summary>
        /// Signed-in user; here only its RealName or Username is read, for the welcome label.
        /// </summary>
        private readonly User _currentUser;
        private TableLayoutPanel mainLayout;
        private Panel sidebarPanel, headerPanel, contentPanel;
        private Label lblBreadcrumb, lblWelcome, lblDateTime;
        /// <summary>
        /// clockTimer refreshes the header clock every second; both timers are stopped and disposed
        /// when the form closes.
        /// </summary>
        private Timer clockTimer, _dashboardLoadTimer;
        private Button btnExitSidebar;
        // ====== 财务系统页面控件 ======
        private ModernDataGridView ledgerGrid, accountGrid, openingGrid, userGrid, reviewGrid, queryGrid;
        private ModernDataGridView trialGrid, balanceSheetGrid, profitGrid, cashJournalGrid, bankJournalGrid;
        private ModernDataGridView reconGrid, arGrid, apGrid, journalBookGrid, generalLedgerGrid, detailLedgerGrid;
        private TreeView accountTreeView;
        /// <summary>
        /// Tag most recently passed to ShowPage. It is set even when that page fails to build.
        /// </summary>
        private string _currentPageTag;
        // 下拉、输入与日期控件
        private ComboBox cboVoucherStatus, cboBankAccount, cboARCustomer, cboAPSupplier;
        private ComboBox cboGeneralAccount, cboDetailAccount, cboExportType;
        private TextBox txtQueryKeyword, txtAccountSearch;
        private DateTimePicker dtpQueryStart, dtpQueryEnd;
        private DateTimePicker dtpCashStart, dtpCashEnd, dtpBankStart, dtpBankEnd;
        private DateTimePicker dtpARStart, dtpAREnd, dtpAPStart, dtpAPEnd;
        private DateTimePicker dtpJournalStart, dtpJournalEnd, dtpGeneralStart, dtpGeneralEnd;
        private DateTimePicker dtpDetailStart, dtpDetailEnd, dtpExportStart, dtpExportEnd;
        private DateTimePicker dtpReconStart, dtpReconEnd;
        private ComboBox cboTrialYear, cboTrialMonth;

        private BindingList<string> _accountAutoCompleteList;

        // 页面缓存
        private readonly Dictionary<string, Panel> _panelCache = new Dictionary<string, Panel>();

        /// <summary>
        /// Order matters: the controls must exist before RelayoutSidebar places the nav items, and
        /// lblDateTime must exist before the first UpdateClock call. That call fills the clock at
        /// once instead of leaving it blank until the first tick a second later.
        /// </summary>
        public FASystemForm(User currentUser)
        {
            _currentUser = currentUser;
            InitializeForm();
            InitializeControls();
            RelayoutSidebar(); // 初始化有内容的侧边栏
            clockTimer = new Timer { Interval = 1000 };
            clockTimer.Tick += (s, e) => UpdateClock();
            clockTimer.Start();
            UpdateClock();
        }

        private void InitializeForm()
        {
            this.Text = "财务软件系统";
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.StartPosition = FormStartPosition.Manual;
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = ThemeColors.BgMain;
            this.DoubleBuffered = true;
            // Stops both timers on close so no Tick runs against a disposed form. This also runs
            // when DoExit calls Close.
            this.FormClosing += (s, e) => { 
                _dashboardLoadTimer?.Stop();
                _dashboardLoadTimer?.Dispose();
                _dashboardLoadTimer = null;
                clockTimer?.Stop(); 
                clockTimer?.Dispose(); 
            };
            // 窗体显示后再加载首页，避免阻塞界面构造
            this.Load += (s, e) => {
                // BeginInvoke queues the dashboard navigation until the current Load event has
                // finished, so the first page is built after the window is set up rather than
                // inside the Load handler chain.
                this.BeginInvoke((Action)(() => {
                    ActivateNav("dashboard"); // 默认打开仪表盘
                }));
            };
        }

        private void InitializeControls()
        {
            // 主布局
            mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeColors.BgMain,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(0), Margin = new Padding(0)
            };
            // Column 0 is the fixed 200-pixel sidebar and column 1 takes the rest; row 0 is the
            // 50-pixel header and row 1 the content.
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            this.Controls.Add(mainLayout);

            // The sidebar spans both rows of column 0 and the header goes into cell (1,0); the
            // content panel is added last, into cell (1,1).
            BuildSidebar();
            BuildHeader();

            contentPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, AutoScroll = true };
            mainLayout.Controls.Add(contentPanel, 1, 1);
        }

        // ====== 侧边栏 ======
        private void BuildSidebar()
        {
            // AutoScroll lets a long expanded menu scroll, and the Paint handler draws the divider
            // on the right edge.
            sidebarPanel = new Panel { Dock = DockStyle.Fill, BackColor = FinanceBgSidebar, AutoScroll = true };
            sidebarPanel.Paint += PaintSidebar;
            mainLayout.Controls.Add(sidebarPanel, 0, 0);
            mainLayout.SetRowSpan(sidebarPanel, 2);

            // Logo
            var logoPanel = new Panel { Height = 50, Dock = DockStyle.Top, BackColor = FinancePrimaryDark };
            var logoLabel = new Label
            {
                Text = "💰 财务系统", ForeColor = Color.White,
                Font = new Font("微软雅黑", 12F, FontStyle.Bold), AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill
            };
            logoPanel.Controls.Add(logoLabel);
            // The logo is the sidebar's first child, Controls[0]. RelayoutSidebar relies on that
            // index to keep it when it clears the nav items.
            sidebarPanel.Controls.Add(logoPanel);

            // 底部退出按钮（固定在侧边栏）
            btnExitSidebar = new Button
            {
                Text = "🚪  退出系统",
                Size = new Size(160, 38),
                FlatStyle = FlatStyle.Flat,
                BackColor = FinancePrimaryDark,
                ForeColor = Color.White,
                Font = new Font("微软雅黑", 10F),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
            };
            btnExitSidebar.FlatAppearance.BorderSize = 0;
            // The button goes through DoExit, so leaving from here always asks for confirmation
            // first.
            btnExitSidebar.Click += (s, e) => DoExit();
            // Resize 时重新定位底部按钮
            sidebarPanel.Resize += (s, e) =>
            {
                // Keeps the button 55 pixels above the bottom edge; with its 38-pixel height, that
                // leaves 17 pixels below it.
                btnExitSidebar.Location = new Point(20, sidebarPanel.Height - 55);
            };
            sidebarPanel.Controls.Add(btnExitSidebar);

            // 导航菜单
            int y = 60;
            // Start Y of the first nav item, 10 pixels under the 50-pixel logo. RelayoutSidebar
            // resets it to the same 60 on every pass.
            _sidebarY = y;

            // 构建导航树
            _navNodes.Clear();
            // The order of these calls is the order RelayoutSidebar stacks the items in. Each
            // group's children directly follow their header in the list, and ToggleGroup relies on
            // that.
            AddNavNode("🏠  仪表盘", "dashboard", NavItemType.Action);
            AddNavGroupNode("⚙  系统管理", "system",
                new Tuple<string, string>("  账套管理", "ledgers"),
                new Tuple<string, string>("  会计科目", "accounts"),
                new Tuple<string, string>("  期初余额", "opening"),
                new Tuple<string, string>("  用户权限", "users"));
            AddNavGroupNode("📝  账务处理", "accounting",
                new Tuple<string, string>("  凭证录入", "voucher"),
                new Tuple<string, string>("  凭证审核", "review"),
                new Tuple<string, string>("  凭证查询", "vlist"));
            AddNavGroupNode("📊  报表管理", "reports",
                new Tuple<string, string>("  科目余额表", "trial"),
                new Tuple<string, string>("  资产负债表", "balance"),
                new Tuple<string, string>("  利润表", "profit"));
            AddNavGroupNode("💵  出纳管理", "cash",
                new Tuple<string, string>("  现金日记", "cash_j"),
                new Tuple<string, string>("  银行日记", "bank_j"),
                new Tuple<string, string>("  银行对账", "recon"));
            AddNavGroupNode("🔍  查询中心", "query",
                new Tuple<string, string>("  应收明细", "ar"),
                new Tuple<string, string>("  应付明细", "ap"),
                new Tuple<string, string>("  序时账", "journal"),
                new Tuple<string, string>("  总账", "general"),
                new Tuple<string, string>("  明细账", "detail"));
            // This group's tag equals its first child's tag, so toggling the group also highlights
            // and opens that child's page.
            AddNavGroupNode("📤  数据导出", "export",
                new Tuple<string, string>("  导出Excel", "export"),
                new Tuple<string, string>("  生成模拟数据", "gen_data"),
                new Tuple<string, string>("  清除模拟数据", "clear_data"),
                new Tuple<string, string>("  重置开账", "reset_accounting"));

            // 绑定事件：布局或尺寸变化时重新布局
            sidebarPanel.Layout += (s, e) => ScheduleRelayoutSidebar();
            // Both events go through the debounce, so a burst of resizes ends in a single
            // relayout.
            sidebarPanel.SizeChanged += (s, e) => ScheduleRelayoutSidebar();
        }

        /// <summary>
        /// Running Y offset while RelayoutSidebar stacks controls; it only has meaning during a
        /// relayout.
        /// </summary>
        private int _sidebarY; // 记录当前布局Y位置
        private Timer _relayoutSidebarTimer; // 防抖定时器

        /// <summary>
        /// Debounces relayout. The timer is created once, on first use, and every call restarts its
        /// 50 ms countdown. The tick stops the timer before relaying out, so any number of calls
        /// less than 50 ms apart produce one RelayoutSidebar, 50 ms after the last call.
        /// </summary>
        private void ScheduleRelayoutSidebar()
        {
            if (_relayoutSidebarTimer == null)
            {
                _relayoutSidebarTimer = new Timer { Interval = 50 };
                _relayoutSidebarTimer.Tick += (s, e) =>
                {
                    _relayoutSidebarTimer.Stop();
                    RelayoutSidebar();
                };
            }
            _relayoutSidebarTimer.Stop();
            _relayoutSidebarTimer.Start();
        }

        /// <summary>
        /// Flat list in display order: Action nodes, and for each group its header node followed by
        /// its child nodes.
        /// </summary>
        private readonly List<NavNode> _navNodes = new List<NavNode>();

        /// <summary>
        /// New nodes start expanded. An Action node gets one 180x36 menu item; children are ignored
        /// for it. A GroupHeader gets a header panel, and each child gets a 180x32 item and its own
        /// list entry right after the header. Any other type creates no control and adds nothing to
        /// the list.
        /// </summary>
        private void AddNavNode(string text, string tag, NavItemType type, List<Tuple<string, string>> children = null)
        {
            var node = new NavNode { Text = text, Tag = tag, Type = type, Expanded = true };
            node.Children = children?.Select(c => new NavNode { Text = c.Item1, Tag = c.Item2, Type = NavItemType.Child }).ToList() ?? new List<NavNode>();

            if (type == NavItemType.Action)
            {
                // 独立菜单项（仪表盘等）
                var item = new NavMenuItem(text) { Size = new Size(180, 36), Tag = tag };
                item.ItemClick += NavItem_Click;
                node.Control = item;
                _navNodes.Add(node);
            }
            else if (type == NavItemType.GroupHeader)
            {
                // 折叠组头
                var groupHeader = CreateGroupHeader(text, node);
                node.HeaderControl = groupHeader;
                _navNodes.Add(node);

                // 子菜单项
                foreach (var child in node.Children)
                {
                    var item = new NavMenuItem(child.Text) { Size = new Size(180, 32), Tag = child.Tag };
                    item.ItemClick += NavItem_Click;
                    child.Control = item;
                    _navNodes.Add(child);
                }
            }
        }

        /// <summary>添加带折叠功能的组菜单</summary>
        private void AddNavGroupNode(string text, string tag, params Tuple<string, string>[] children)
        {
            // Copies the params array into the list form that AddNavNode takes. An empty array
            // yields a header with no children.
            var childNodes = children.Select(c => Tuple.Create(c.Item1, c.Item2)).ToList();
            AddNavNode(text, tag, NavItemType.GroupHeader, childNodes);
        }

        /// <summary>
        /// The panel, its label and its arrow each handle Click, because a click on the docked
        /// label or on the arrow raises that child's Click and not the panel's.
        /// </summary>
        private Control CreateGroupHeader(string text, NavNode node)
        {
            var panel = new Panel { Size = new Size(180, 34), BackColor = Color.FromArgb(16, 40, 72), Tag = node.Tag };
            var label = new Label
            {
                Text = text, ForeColor = Color.FromArgb(180, 190, 200),
                Font = new Font("微软雅黑", 10F, FontStyle.Bold), AutoSize = false,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0), Cursor = Cursors.Hand
            };
            // Placed 18 pixels in from the right of the 180-pixel panel and anchored right, so it
            // stays at the right edge when RelayoutSidebar widens the header.
            var arrow = new Label
            {
                Text = "▼", ForeColor = Color.FromArgb(180, 190, 200),
                Font = new Font("微软雅黑", 8F), AutoSize = true,
                Location = new Point(panel.Width - 18, 10),
                Cursor = Cursors.Hand, Anchor = AnchorStyles.Right | AnchorStyles.Top
            };
            panel.Controls.Add(label);
            panel.Controls.Add(arrow);

            panel.Click += (s, e) => ToggleGroup(node, arrow);
            label.Click += (s, e) => ToggleGroup(node, arrow);
            arrow.Click += (s, e) => ToggleGroup(node, arrow);

            return panel;
        }

        /// <summary>
        /// Walks the flat list from this group's header onward. Every Child node up to the next
        /// group header takes the group's expanded state, and an Action node in between is skipped
        /// without ending the walk. It then navigates to the group's own tag. When no menu item has
        /// that tag, no item stays highlighted and the breadcrumb falls back to the dashboard
        /// title.
        /// </summary>
        private void ToggleGroup(NavNode node, Label arrow)
        {
            node.Expanded = !node.Expanded;
            arrow.Text = node.Expanded ? "▼" : "▶";

            // 显示/隐藏子菜单
            bool found = false;
            foreach (var n in _navNodes)
            {
                if (n == node) { found = true; continue; }
                if (found && n.Type == NavItemType.Child)
                {
                    if (n.Control != null)
                        n.Control.Visible = node.Expanded;
                }
                else if (found && n.Type == NavItemType.GroupHeader) break;
            }

            // Called directly rather than through the debounce, so collapsed items leave the stack
            // without the 50 ms delay.
            RelayoutSidebar();
            ActivateNav(node.Tag);
        }

        /// <summary>
        /// Rebuilds the stack from scratch. Every child except the exit button and the logo is
        /// removed, then the nodes are re-added in list order from Y 60. Headers and actions go at
        /// x 10 with width minus 20; visible children are indented to x 25 with width minus 35. For
        /// example, the dashboard item covers Y 60–96, the first header 96–130 and its first child
        /// 130–162.
        /// </summary>
        private void RelayoutSidebar()
        {
            _sidebarY = 60;
            // ToList builds the removal list before anything is removed. This way the collection
            // is not changed while it is being enumerated, and Controls[0] is still the logo when
            // the filter reads it.
            foreach (var ctrl in sidebarPanel.Controls.Cast<Control>().Where(c => c != btnExitSidebar && c != sidebarPanel.Controls[0]).ToList())
            {
                sidebarPanel.Controls.Remove(ctrl);
            }

            foreach (var node in _navNodes)
            {
                if (node.Type == NavItemType.GroupHeader)
                {
                    if (node.HeaderControl != null)
                    {
                        node.HeaderControl.Location = new Point(10, _sidebarY);
                        node.HeaderControl.Width = sidebarPanel.Width - 20;
                        sidebarPanel.Controls.Add(node.HeaderControl);
                        _sidebarY += node.HeaderControl.Height;
                    }
                }
                else if (node.Type == NavItemType.Child)
                {
                    // Only children whose Visible flag ToggleGroup left on are re-added; collapsed
                    // ones stay out of the sidebar until their group is expanded again.
                    if (node.Control?.Visible == true)
                    {
                        node.Control.Location = new Point(25, _sidebarY);
                        node.Control.Width = sidebarPanel.Width - 35;
                        sidebarPanel.Controls.Add(node.Control);
                        _sidebarY += node.Control.Height;
                    }
                }
                else if (node.Type == NavItemType.Action)
                {
                    // 独立菜单项（仪表盘）
                    if (node.Control != null)
                    {
                        node.Control.Location = new Point(10, _sidebarY);
                        node.Control.Width = sidebarPanel.Width - 20;
                        sidebarPanel.Controls.Add(node.Control);
                        _sidebarY += node.Control.Height;
                    }
                }
            }
            // Re-pins the exit button here too, because the Resize handler does not run when only
            // the nav items change.
            btnExitSidebar.Location = new Point(20, sidebarPanel.Height - 55);
        }

        /// <summary>
        /// Appends a standalone action node to the end of the list. Its position is always computed
        /// by RelayoutSidebar, whatever y is passed.
        /// </summary>
        private void AddNavItem(string text, string tag, int y)
        {
            AddNavNode(text, tag, NavItemType.Action);
        }

        private void PaintSidebar(object sender, PaintEventArgs e)
        {
            // Draws a one-pixel line on the right edge in white at alpha 50 of 255, which
            // separates the sidebar from the content.
            using (var pen = new Pen(Color.FromArgb(50, Color.White)))
            {
                e.Graphics.DrawLine(pen, sidebarPanel.Width - 1, 0, sidebarPanel.Width - 1, sidebarPanel.Height);
            }
        }

        // ====== 顶栏 ======
        private void BuildHeader()
        {
            // Docked into cell (1,0), so it spans the content column only; the bottom border line
            // is redrawn on every paint.
            headerPanel = new Panel { Dock = DockStyle.Fill, BackColor = FinanceBgHeader };
            headerPanel.Paint += (s, e) =>
            {
                using (var pen = new Pen(ThemeColors.BorderLight))
                    e.Graphics.DrawLine(pen, 0, headerPanel.Height - 1, headerPanel.Width, headerPanel.Height - 1);
            };

            // 面包屑/当前页面标题（左侧）
            lblBreadcrumb = new Label
            {
                Text = "仪表盘",
                Font = new Font("微软雅黑", 11F, FontStyle.Bold),
                ForeColor = FinancePrimary,
                Size = new Size(140, 50),
                Location = new Point(15, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            headerPanel.Controls.Add(lblBreadcrumb);

            // 欢迎标签（初始位置），布局由 UpdateHeaderButtons 统一处理
            var userName = !string.IsNullOrEmpty(_currentUser.RealName) ? _currentUser.RealName : _currentUser.Username;
            lblWelcome = new Label
            {
                Text = $"欢迎您，{userName}",
                Font = new Font("微软雅黑", 11F, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                Size = new Size(280, 50),
                Location = new Point(0, 0),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Top
            };
            headerPanel.Controls.Add(lblWelcome);

            // 时间显示
            lblDateTime = new Label
            {
                Text = "",
                Font = new Font("微软雅黑", 9F),
                ForeColor = ThemeColors.TextSecondary,
                Size = new Size(220, 50), Location = new Point(0, 0),
                TextAlign = ContentAlignment.MiddleRight,
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            headerPanel.Controls.Add(lblDateTime);

            // 快捷按钮
            var btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Success, Size = new Size(90, 32), Font = new Font("微软雅黑", 9F), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // Both buttons start at x 0; UpdateHeaderButtons gives them their real places on load
            // and on every resize.
            btnExport.Location = new Point(0, 9);
            btnExport.Click += (s, e) => { ExportCurrentView(); };
            headerPanel.Controls.Add(btnExport);

            var btnVoucher = new ModernButton { Text = "新凭证", Style = ModernButton.ButtonStyle.Primary, Size = new Size(85, 32), Font = new Font("微软雅黑", 9F), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnVoucher.Location = new Point(0, 9);
            btnVoucher.Click += (s, e) => { ActivateNav("voucher"); };
            headerPanel.Controls.Add(btnVoucher);

            mainLayout.Controls.Add(headerPanel, 1, 0);

            BorderlessWindow.Attach(this, headerPanel, DoExit);

            // 初始化与窗体大小变化时重新布局按钮
            this.SizeChanged += (s, e) => { UpdateHeaderButtons(); };
            // Load gives the first layout once the form has its size; SizeChanged redoes it after
            // that.
            Load += (s, e) => { UpdateHeaderButtons(); };
        }

        /// <summary>
        /// Close only runs after the user answers Yes. Closing raises FormClosing, which stops the
        /// timers.
        /// </summary>
        private void DoExit()
        {
            if (MessageBox.Show("确定要退出财务软件系统吗？", "确认退出", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Lays out from the right. x starts 153 pixels in from the right edge, then the clock, the
        /// export button and the voucher button are placed right to left with 10-pixel gaps. For a
        /// 1000-pixel header, x is 847: the 220-wide clock spans 627–847, export spans 527–617 and
        /// voucher spans 432–517, and 422 is handed on.
        /// </summary>
        private void UpdateHeaderButtons()
        {
            int x = headerPanel.Width - 15 - 138;
            // 固定右侧靠右排列：时间 → 导出Excel → 新凭证
            if (lblDateTime != null)
            {
                lblDateTime.Location = new Point(x - lblDateTime.Width, 0);
                x = lblDateTime.Left - 10;
            }
            // Buttons are found by their caption text. If a caption is renamed, the lookup returns
            // null and that button keeps its last position.
            var btnExport = headerPanel.Controls.OfType<ModernButton>().FirstOrDefault(b => b.Text.Contains("导出Excel"));
            if (btnExport != null)
            {
                btnExport.Location = new Point(x - btnExport.Width, 9);
                x = btnExport.Left - 10;
            }
            var btnVoucher = headerPanel.Controls.OfType<ModernButton>().FirstOrDefault(b => b.Text.Contains("新凭证"));
            if (btnVoucher != null)
            {
                btnVoucher.Location = new Point(x - btnVoucher.Width, 9);
                x = btnVoucher.Left - 10;
            }

            // The x left over after the last button is passed to LayoutWelcome along with the
            // welcome label.
            BorderlessWindow.LayoutWelcome(headerPanel, lblWelcome, x);
        }

        private void UpdateClock()
        {
            var now = DateTime.Now;
            // Indexed by DayOfWeek, where Sunday is 0, so the array starts with the Sunday
            // character.
            var weekDays = new[] { "日", "一", "二", "三", "四", "五", "六" };
            lblDateTime.Text = $"{now:yyyy-MM-dd} 星期{weekDays[(int)now.DayOfWeek]}  {now:HH:mm:ss}";
        }

        /// <summary>
        /// Tags that run a data action instead of opening a page (generate, clear, reset) only move
        /// the highlight, leaving the page, the breadcrumb and _currentPageTag as they were. "exit"
        /// clicks the exit button, so it gets the same confirmation. Every other tag navigates.
        /// </summary>
        private void NavItem_Click(object sender, EventArgs e)
        {
            var item = sender as NavMenuItem;
            if (item != null)
            {
                var tag = item.Tag as string;
                if (tag != null)
                {
                    if (tag == "exit")
                    {
                        btnExitSidebar.PerformClick();
                    }
                    else if (tag == "gen_data")
                    {
                        HighlightNavItem(tag);
                        GenerateSimData();
                    }
                    else if (tag == "clear_data")
                    {
                        HighlightNavItem(tag);
                        ClearSimData();
                    }
                    else if (tag == "reset_accounting")
                    {
                        HighlightNavItem(tag);
                        ResetAccounting();
                    }
                    else
                    {
                        ActivateNav(tag);
                    }
                }
            }
        }

        /// <summary>
        /// Sets IsActive on every non-header menu item, true only where its Tag equals the given
        /// tag; if several match, the last one supplies the breadcrumb. Double spaces become single
        /// and the ends are trimmed, so "  账套管理" shows as "账套管理" and the dashboard's icon keeps one
        /// space. When nothing matches, the breadcrumb reads the dashboard title.
        /// </summary>
        private void ActivateNav(string tag)
        {
            NavMenuItem activeMenuItem = null;
            // 组头（GroupHeader）不参与高亮
            foreach (var node in _navNodes)
            {
                if (node.Type != NavItemType.GroupHeader)
                {
                    if (node.Control is NavMenuItem menuItem)
                    {
                        bool active = (string)menuItem.Tag == tag;
                        menuItem.IsActive = active;
                        if (active) activeMenuItem = menuItem;
                    }
                }
            }
            lblBreadcrumb.Text = activeMenuItem?.Text.Replace("  ", " ").Trim() ?? "仪表盘";
            ShowPage(tag);
        }

        /// <summary>高亮指定 tag 的导航菜单项，不触发页面导航</summary>
        private void HighlightNavItem(string tag)
        {
            // Same matching as ActivateNav, but the breadcrumb and the page are left alone.
            foreach (var node in _navNodes)
            {
                if (node.Type != NavItemType.GroupHeader)
                {
                    if (node.Control is NavMenuItem menuItem)
                    {
                        bool active = (string)menuItem.Tag == tag;
                        menuItem.IsActive = active;
                    }
                }
            }
        }

        /// <summary>
        /// Clearing contentPanel only detaches the previous page, which stays in the cache with its
        /// state until it is shown again. A null from BuildPageByTag is not cached, so that tag is
        /// rebuilt on every visit. On an exception, the message and stack trace are shown, then an
        /// error panel that is not cached, so the next visit tries to build again.
        /// </summary>
        private void ShowPage(string tag)
        {
            // Recorded before the build, so it holds the requested tag even when the page fails.
            _currentPageTag = tag;
            contentPanel.Controls.Clear();
            try
            {
                // 从缓存取，不存在则创建并缓存
                if (!_panelCache.TryGetValue(tag, out var panel))
                {
                    panel = BuildPageByTag(tag);
                    if (panel != null)
                    {
                        panel.Dock = DockStyle.Fill;
                        _panelCache[tag] = panel;
                    }
                }
                if (panel != null)
                {
                    // Dock is set again on every show, not only when the page is first created.
                    panel.Dock = DockStyle.Fill;
                    contentPanel.Controls.Add(panel);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载页面失败：{ex.Message}\n\n{ex.StackTrace}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                var errPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };
                var lbl = new Label { Text = $"页面加载失败：{ex.Message}", ForeColor = Color.Red, Font = new Font("微软雅黑", 12F), AutoSize = true, Location = new Point(20, 20) };
                errPanel.Controls.Add(lbl);
                contentPanel.Controls.Add(errPanel);
            }
        }
    }
}
