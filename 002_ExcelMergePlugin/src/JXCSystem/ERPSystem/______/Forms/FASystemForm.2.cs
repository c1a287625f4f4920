/*
 * Builds two parts of the finance form: a modal dialog that creates an account set (ledger), and
 * the chart-of-accounts page, which has a tree on the left and a detail grid on the right. The
 * page keeps the tree in accountTreeView and the grid in accountGrid, and the loader methods write
 * into those fields. So accountGrid must be created and configured before LoadAllAccounts or
 * LoadAccountDetails runs. The tree is built from FS_Accounts, grouped under five fixed type
 * nodes, with children added recursively through ParentId. Clicking a tree account shows only that
 * account in the grid. Clicking the grid's Action cell looks up the account Id by Code, then edits
 * or deletes it.
 */
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.财务软件系统.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    /// <summary>
    /// 财务软件系统
    /// </summary>
    public partial class FASystemForm : Form
    {
        #region 财务管理对话框

        /// <summary>
        /// Builds and shows a modal, fixed-size dialog for a new account set. The id parameter only
        /// chooses the title text. Nothing else in the method reads it, and saving always goes
        /// through CreateLedger.
        /// </summary>
        void ShowLedgerDialog(int? id)
        {
            Form dialog = new Form
            {
                Text = id == null ? "新增账套" : "编辑账套",
                Width = 450,
                Height = 320,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Color.White,
                Font = new Font("微软雅黑", 9F, FontStyle.Regular),
                MinimizeBox = false,
                MaximizeBox = false,
                FormBorderStyle = FormBorderStyle.FixedDialog
            };

            Label lblName = new Label
            {
                Text = "账套名称:",
                Location = new Point(30, 40),
                AutoSize = true
            };

            TextBox txtName = new TextBox
            {
                Location = new Point(120, 37),
                Width = 250,
                BorderStyle = BorderStyle.FixedSingle
            };

            Label lblStartDate = new Label
            {
                Text = "启用日期:",
                Location = new Point(30, 80),
                AutoSize = true
            };

            DateTimePicker dtpStart = new DateTimePicker
            {
                Location = new Point(120, 77),
                Width = 250,
                Format = DateTimePickerFormat.Short
            };

            Label lblYear = new Label
            {
                Text = "会计年度:",
                Location = new Point(30, 120),
                AutoSize = true
            };

            // Defaults to the current year as four digits. The text is passed on as typed, with no
            // numeric check.
            TextBox txtYear = new TextBox
            {
                Location = new Point(120, 117),
                Width = 250,
                BorderStyle = BorderStyle.FixedSingle,
                Text = DateTime.Now.ToString("yyyy")
            };

            dialog.Controls.AddRange(new Control[] { lblName, txtName, lblStartDate, dtpStart, lblYear, txtYear });

            Button btnSave = new Button
            {
                Text = "保存",
                Location = new Point(150, 220),
                Size = new Size(100, 38),
                BackColor = FinancePrimary,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("微软雅黑", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 0;

            // A blank or whitespace-only name shows a warning and leaves the dialog open. On
            // success it shows a toast, reloads the ledger list so the new entry appears, and
            // closes the dialog. Any exception from the save is shown in a message box, and the
            // dialog stays open so the user can correct the input and retry.
            btnSave.Click += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(txtName.Text))
                {
                    MessageBox.Show("请输入账套名称", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    // The picker's date is sent as a fixed yyyy-MM-dd string, not as a DateTime.
                    // The time part of the picker value is dropped.
                    string startDate = dtpStart.Value.ToString("yyyy-MM-dd");
                    string year = txtYear.Text;

                    FinanceDatabaseService.Instance.CreateLedger(txtName.Text, startDate, year);
                    ShowToast("保存成功");
                    LoadLedgers();
                    dialog.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            Button btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(270, 220),
                Size = new Size(100, 38),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("微软雅黑", 10F),
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Click += (s, e) => dialog.Close();

            dialog.Controls.AddRange(new Control[] { btnSave, btnCancel });
            // Passing this as owner makes the dialog modal to this form and centers it on this
            // form (CenterParent). The call blocks until Save or Cancel calls Close.
            dialog.ShowDialog(this);
        }

        #endregion

        #region 会计科目

        /// <summary>
        /// Builds the whole chart-of-accounts page and wires its events, then fills the tree and
        /// grid. It returns the outer panel for the caller to host.
        /// </summary>
        Panel BuildAccountPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(15) };

            // SplitContainer：左侧树 + 右侧 Grid，统一使用 Fill
            var splitContainer = new SplitContainer
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeColors.BgMain,
                SplitterWidth = 4
            };
            // ★ Panel1 固定，Panel2 自适应 → 左侧树宽度固定不变，右侧 Grid Fill 自适应
            splitContainer.FixedPanel = FixedPanel.Panel1;
            // ★ 每次布局变化时重新计算 SplitterDistance（窗口缩放/最大化均会触发）
            splitContainer.Layout += (s, e) =>
            {
                // Runs on every layout pass, such as resizes and maximizing. The left pane gets
                // 400 px or half the usable width, whichever is smaller. Example: a width of 1000
                // gives available = 1000 - 100 - 4 = 896, and min(400, 448) = 400. A width of 500
                // gives available = 396 and a distance of 198. Below 320 px it skips the pass, so
                // the min sizes and SplitterDistance are never set outside the range the
                // SplitContainer accepts.
                int total = splitContainer.Width;
                if (total < 320) return; // 宽度不足时跳过，避免异常
                splitContainer.Panel1MinSize = 100;
                splitContainer.Panel2MinSize = 100;
                // 左侧固定 400px（或可用宽度的一半，取较小值），右侧自动占剩余全部
                int available = total - splitContainer.Panel2MinSize - splitContainer.SplitterWidth;
                int dist = Math.Min(400, available / 2);
                if (dist < splitContainer.Panel1MinSize) dist = splitContainer.Panel1MinSize;
                if (dist > available) dist = available;
                splitContainer.SplitterDistance = dist;
            };

            // 左侧科目树
            var treePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };
            // Paints a white rounded box with an 8 px radius and a light border. The rectangle is
            // one pixel smaller than the panel so the right and bottom edges of the pen stay
            // inside the client area.
            treePanel.Paint += (s, e) =>
            {
                var r = new Rectangle(0, 0, treePanel.Width - 1, treePanel.Height - 1);
                using var path = RoundedRect(r, 8);
                using var brush = new SolidBrush(Color.White);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.FillPath(brush, path);
                using var pen = new Pen(ThemeColors.BorderLight);
                e.Graphics.DrawPath(pen, path);
            };

            var treeHeader = new Label
            {
                Text = "会计科目",
                Dock = DockStyle.Top,
                Height = 35,
                Font = new Font("微软雅黑", 10F, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                Padding = new Padding(10, 5, 0, 0)
            };

            var accountTree = new TreeView
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Font = new Font("微软雅黑", 9F),
                BackColor = Color.White,
                ForeColor = ThemeColors.TextPrimary,
                HideSelection = false
            };
            // The tree is kept in a field so code outside this method can reach it.
            accountTreeView = accountTree;

            // 添加科目树选择事件
            accountTree.AfterSelect += (s, e) =>
            {
                // Type group nodes carry string tags like "type_1", so only real account nodes,
                // which carry an int Id tag, load details into the grid.
                if (e.Node?.Tag is int id)
                {
                    LoadAccountDetails(id);
                }
            };

            // The Fill control is added before the Top header. Docking is laid out from the
            // last-added control first, so the header takes the top strip and the tree fills what
            // remains. Reversing the order would put the tree under the header.
            treePanel.Controls.Add(accountTree);
            treePanel.Controls.Add(treeHeader);

            // 右侧科目详情
            var detailPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };
            detailPanel.Paint += (s, e) =>
            {
                var r = new Rectangle(0, 0, detailPanel.Width - 1, detailPanel.Height - 1);
                using var path = RoundedRect(r, 8);
                using var brush = new SolidBrush(Color.White);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.FillPath(brush, path);
                using var pen = new Pen(ThemeColors.BorderLight);
                e.Graphics.DrawPath(pen, path);
            };

            // The column names given here (Code, Action and the rest) are the keys that the click
            // handler and both loaders use. Only the Action column is explicitly set editable
            // here.
            accountGrid = new ModernDataGridView { Dock = DockStyle.Fill, Margin = new Padding(0) };
            ConfigureGrid(accountGrid,
                Tuple.Create("Code", "编码"),
                Tuple.Create("Name", "名称"),
                Tuple.Create("TypeName", "类型"),
                Tuple.Create("DirectionName", "方向"),
                Tuple.Create("Balance", "余额"),
                Tuple.Create("Action", "操作"));
            accountGrid.Columns["Action"].ReadOnly = false;

            var detailHeader = new Label
            {
                Text = "科目详情",
                Dock = DockStyle.Top,
                Height = 35,
                Font = new Font("微软雅黑", 10F, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                Padding = new Padding(10, 5, 0, 0)
            };

            // 工具栏
            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 42,
                BackColor = Color.White,
                WrapContents = false,
                Padding = new Padding(10, 5, 10, 0)
            };

            var btnAddRoot = new ModernButton
            {
                Text = "+ 新增科目",
                Style = ModernButton.ButtonStyle.Success,
                Size = new Size(95, 30),
                Margin = new Padding(0, 0, 8, 0)
            };
            // Passing no parent Id to ShowAccountDialog creates a top-level account.
            btnAddRoot.Click += (s, e) => ShowAccountDialog(null, null); // 新增顶级科目
            toolbar.Controls.Add(btnAddRoot);

            var btnAddChild = new ModernButton
            {
                Text = "+ 新增子科目",
                Style = ModernButton.ButtonStyle.Primary,
                Size = new Size(105, 30),
                Margin = new Padding(0, 0, 8, 0)
            };
            btnAddChild.Click += (s, e) =>
            {
                // A child can only be added under an account node. Selecting a type group node,
                // whose tag is a string, or selecting nothing shows a toast instead.
                if (accountTree.SelectedNode?.Tag is int parentId)
                {
                    ShowAccountDialog(null, parentId); // 新增子科目
                }
                else
                {
                    ShowToast("请先在左侧选择父级科目");
                }
            };
            toolbar.Controls.Add(btnAddChild);

            var btnExport = new ModernButton
            {
                Text = "导出",
                Style = ModernButton.ButtonStyle.Outline,
                Size = new Size(75, 30)
            };
            // Exports whatever the grid shows at that moment. That is every account after a load,
            // or just one account after a tree selection.
            btnExport.Click += (s, e) => ExcelExportHelper.ExportDataGridView(accountGrid, "会计科目");
            toolbar.Controls.Add(btnExport);

            // Added in reverse of their visual order, so the header docks at the top, the toolbar
            // below it, and the grid fills the rest.
            detailPanel.Controls.Add(accountGrid);
            detailPanel.Controls.Add(toolbar);
            detailPanel.Controls.Add(detailHeader);

            splitContainer.Panel1.Controls.Add(treePanel);
            splitContainer.Panel2.Controls.Add(detailPanel);

            panel.Controls.Add(splitContainer);

            var pageTitle = new Label
            {
                Text = "会计科目管理",
                Font = new Font("微软雅黑", 16F, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                AutoSize = true,
                Dock = DockStyle.Top,
                Height = 45,
                Padding = new Padding(0, 10, 0, 0)
            };
            // Added after the split container, so the title docks on top and the split container
            // fills the space below it.
            panel.Controls.Add(pageTitle);

            // 加载科目数据
            LoadAccountTree(accountTree);
            // Both loads run here, after accountGrid has been created and configured above,
            // because they write rows into it.
            LoadAllAccounts();

            // 添加编辑和删除事件监听
            accountGrid.CellContentClick += (s, e) =>
            {
                // RowIndex >= 0 excludes clicks on the column header. Only clicks in the Action
                // column are handled; the cell's text chooses the branch below.
                if (e.ColumnIndex == accountGrid.Columns["Action"].Index && e.RowIndex >= 0)
                {
                    var action = accountGrid.Rows[e.RowIndex].Cells["Action"].Value?.ToString() ?? "";
                    var code = accountGrid.Rows[e.RowIndex].Cells["Code"].Value?.ToString() ?? "";

                    // 从数据库获取对应的ID
                    int accountId = FinanceDatabaseService.Instance.QueryFirst<int>("SELECT Id FROM FS_Accounts WHERE Code=@c", new { c = code });

                    if (action == "编辑" && accountId > 0)
                    {
                        ShowAccountDialog(accountId, null); // 编辑科目
                    }
                    else if (action == "删除" && accountId > 0)
                    {
                        if (MessageBox.Show("确定删除此科目？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            // After a delete, both the tree and the grid are rebuilt so neither
                            // still shows the removed account.
                            FinanceDatabaseService.Instance.DeleteAccount(accountId);
                            LoadAccountTree(accountTree);
                            LoadAllAccounts();
                        }
                    }
                }
            };

            return panel;
        }

        /// <summary>
        /// Rebuilds the tree from scratch between BeginUpdate and EndUpdate, so it does not redraw
        /// for every node. Any exception is swallowed and leaves the nodes added before the failure
        /// in place. EndUpdate sits outside the try, so it runs either way.
        /// </summary>
        void LoadAccountTree(TreeView tree)
        {
            tree.BeginUpdate();
            tree.Nodes.Clear();

            try
            {
                // 科目类型节点
                var types = new Dictionary<int, string>
                {
                    { 1, "资产类" },
                    { 2, "负债类" },
                    { 3, "所有者权益类" },
                    { 4, "成本类" },
                    { 5, "损益类" }
                };

                // Five fixed groups, keys 1 to 5, labelled with their key, for example "资产类 (1)".
                // Their string tag keeps them out of the detail and add-child handlers.
                foreach (var t in types)
                {
                    var typeNode = new TreeNode($"{t.Value} ({t.Key})")
                    {
                        Tag = "type_" + t.Key,
                        ForeColor = FinancePrimaryDark
                    };

                    // 获取一级科目（ParentId=0）
                    var dt = FinanceDatabaseService.Instance.QueryDataTable("SELECT * FROM FS_Accounts WHERE Type=@t AND ParentId=0 ORDER BY Code", new { t = t.Key });

                    // Top-level accounts are those with ParentId = 0. Each one gets its Id as an
                    // int tag, and its whole subtree is attached before it is added to the group.
                    foreach (DataRow row in dt.Rows)
                    {
                        // The bank account suffix is appended only when that column exists and is
                        // non-empty. Code 1002, name A and bank account B display as "1002 - A-B".
                        var bankAccount = row.Table.Columns.Contains("BankAccount") ? row["BankAccount"]?.ToString() ?? "" : "";
                        var displayText = string.Format("{0} - {1}", row["Code"], row["Name"]);
                        if (!string.IsNullOrEmpty(bankAccount))
                        {
                            displayText = displayText + "-" + bankAccount;
                        }

                        var childNode = new TreeNode(displayText)
                        {
                            Tag = Convert.ToInt32(row["Id"])
                        };

                        // 获取二级科目
                        AddChildAccounts(childNode, Convert.ToInt32(row["Id"]));

                        typeNode.Nodes.Add(childNode);
                    }

                    tree.Nodes.Add(typeNode);
                }
            }
            catch
            {
            }

            tree.EndUpdate();
        }

        /// <summary>
        /// Adds every account whose ParentId equals parentId under the given node, in Code order,
        /// recursing depth-first with one query per account. Each level has its own empty catch, so
        /// a failing query leaves only that subtree empty or partial. Siblings higher up are still
        /// loaded.
        /// </summary>
        void AddChildAccounts(TreeNode parent, int parentId)
        {
            try
            {
                var dt = FinanceDatabaseService.Instance.QueryDataTable("SELECT * FROM FS_Accounts WHERE ParentId=@pid ORDER BY Code", new { pid = parentId });

                foreach (DataRow row in dt.Rows)
                {
                    var bankAccount = row.Table.Columns.Contains("BankAccount") ? row["BankAccount"]?.ToString() ?? "" : "";
                    var displayText = string.Format("{0} - {1}", row["Code"], row["Name"]);
                    if (!string.IsNullOrEmpty(bankAccount))
                    {
                        displayText = displayText + "-" + bankAccount;
                    }

                    var childNode = new TreeNode(displayText)
                    {
                        Tag = Convert.ToInt32(row["Id"])
                    };

                    AddChildAccounts(childNode, Convert.ToInt32(row["Id"]));
                    // Each node is attached only after its own descendants have been added.
                    parent.Nodes.Add(childNode);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the grid contents with the single row for this Id, or with nothing if no row
        /// matches. The grid is cleared before any conversion runs, so a bad Type, Direction or
        /// Balance value leaves the grid empty or partial, and the empty catch hides the error.
        /// </summary>
        void LoadAccountDetails(int accountId)
        {
            try
            {
                var dt = FinanceDatabaseService.Instance.QueryDataTable("SELECT * FROM FS_Accounts WHERE Id=@id", new { id = accountId });

                accountGrid.Rows.Clear();
                foreach (DataRow row in dt.Rows)
                {
                    var name = row["Name"]?.ToString() ?? "";
                    var bankAccount = row.Table.Columns.Contains("BankAccount") ? row["BankAccount"]?.ToString() ?? "" : "";
                    if (!string.IsNullOrEmpty(bankAccount))
                    {
                        name = name + "-" + bankAccount;
                    }

                    // The row layout must match the column order given to ConfigureGrid. Direction
                    // 1 shows 借 and any other value shows 贷. Balance uses N2, so 1234.5 shows as
                    // 1,234.50 under a culture that groups with commas.
                    accountGrid.Rows.Add(
                        row["Code"]?.ToString() ?? "",
                        name,
                        GetAccountTypeName(Convert.ToInt32(row["Type"])),
                        Convert.ToInt32(row["Direction"]) == 1 ? "借" : "贷",
                        Convert.ToDecimal(row["Balance"]).ToString("N2"),
                        "编辑"
                    );
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills the grid with every account in Code order, using the same row layout as
        /// LoadAccountDetails. The two methods must be kept in step if a column changes.
        /// </summary>
        void LoadAllAccounts()
        {
            try
            {
                var dt = FinanceDatabaseService.Instance.QueryDataTable("SELECT * FROM FS_Accounts ORDER BY Code", null);

                accountGrid.Rows.Clear();
                foreach (DataRow row in dt.Rows)
                {
                    var name = row["Name"]?.ToString() ?? "";
                    var bankAccount = row.Table.Columns.Contains("BankAccount") ? row["BankAccount"]?.ToString() ?? "" : "";
                    if (!string.IsNullOrEmpty(bankAccount))
                    {
                        name = name + "-" + bankAccount;
                    }

                    accountGrid.Rows.Add(
                        row["Code"]?.ToString() ?? "",
                        name,
                        GetAccountTypeName(Convert.ToInt32(row["Type"])),
                        Convert.ToInt32(row["Direction"]) == 1 ? "借" : "贷",
                        Convert.ToDecimal(row["Balance"]).ToString("N2"),
                        "编辑"
                    );
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps the type keys used in the tree to short grid labels. Any key outside 1 to 5 gives
        /// an empty string rather than an error.
        /// </summary>
        string GetAccountTypeName(int type)
        {
            switch (type)
            {
                case 1: return "资产";
                case 2: return "负债";
                case 3: return "权益";
                case 4: return "成本";
                case 5: return "损益";
                default: return "";
            }
        }



        /// <summary>
        /// 加载科目代码-科目名称-名称列表，用于自动联想
        /// </summary>
        void LoadAccountAutoCompleteList()
        {
            // Loads the list only once per form. The list is assigned before the query runs, so if
            // the query fails, the list stays empty but non-null, and later calls return at once
            // without retrying.
            if (_accountAutoCompleteList != null)
            {
                return;
            }

            _accountAutoCompleteList = new BindingList<string>();

            try
            {
                var dt = FinanceDatabaseService.Instance.QueryDataTable("SELECT Code, Name, BankAccount FROM FS_Accounts ORDER BY Code", null);

                foreach (DataRow row in dt.Rows)
                {
                    var code = row["Code"]?.ToString() ?? "";
                    var name = row["Name"]?.ToString() ?? "";
                    var bankAccount = row.Table.Columns.Contains("BankAccount") ? row["BankAccount"]?.ToString() ?? "" : "";

                    // Uses the same "Code - Name-BankAccount" text as the tree nodes, so a
                    // suggestion matches the text shown in the tree for the same account.
                    var displayText = string.IsNullOrEmpty(bankAccount) ? code + " - " + name : code + " - " + name + "-" + bankAccount;
                    _accountAutoCompleteList.Add(displayText);
                }
            }
            catch
            {
            }
        }
        #endregion
    }
}
