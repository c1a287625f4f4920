/*
 * A Windows Forms dialog for renaming many worksheets of the active Excel workbook at once,
 * through Office Interop. UpdatePreview reads the sheet list, optionally only visible sheets, and
 * a column of new names from a typed or picked cell address. It fills two parallel checked lists,
 * current names and resulting names, where row i of one list pairs with row i of the other. The
 * _isUpdating flag keeps the check marks of the two lists mirrored. On an OK close, OnFormClosing
 * collects the checked rows and ExecuteRename validates every new name before renaming; any
 * failure cancels the close so the user can correct the input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class RenameSheetDialog : Form
    {
        private readonly Excel.Application _excelApp;
        private readonly CheckedListBox _clbExisting;
        private readonly CheckedListBox _clbNewNames;
        private readonly TextBox _txtSelectionAddress;
        private readonly RadioButton _rbReplace;
        private readonly RadioButton _rbInsertBefore;
        private readonly RadioButton _rbAppendAfter;
        private readonly CheckBox _chkIgnoreHidden;
        private readonly Button _btnUpdatePreview;
        private readonly Button _btnRename;
        private readonly LinkLabel _lnkVideo;
        /// <summary>
        /// True while code sets check states in bulk or mirrors one list into the other; both
        /// ItemCheck handlers return early while it is set, so a mirrored SetItemChecked does not
        /// bounce back into the first list.
        /// </summary>
        private bool _isUpdating;

        public RenameSheetDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            _clbExisting = new CheckedListBox();
            _clbNewNames = new CheckedListBox();
            _txtSelectionAddress = new TextBox();
            _rbReplace = new RadioButton();
            _rbInsertBefore = new RadioButton();
            _rbAppendAfter = new RadioButton();
            _chkIgnoreHidden = new CheckBox();
            _btnUpdatePreview = new Button();
            _btnRename = new Button();
            _lnkVideo = new LinkLabel();

            // InitializeComponent must run first, because UpdatePreview reads the option controls
            // and both lists.
            InitializeComponent();
            if (_excelApp != null)
            {
                UpdatePreview();
            }
        }

        /// <summary>
        /// Places every control at a fixed pixel position. The Rename button is both AcceptButton
        /// and DialogResult.OK, so clicking it or pressing Enter starts a close, and OnFormClosing
        /// then performs the actual rename.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "工作表改名";
            this.ClientSize = new Size(920, 540);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi; // 启用DPI自适应缩放
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);

            // 左侧列表
            var lblExisting = new Label { Text = "现有表名称(C)", Location = new Point(20, 2), AutoSize = true, Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold) };
            this.Controls.Add(lblExisting);

            _clbExisting.Location = new Point(20, 30);
            _clbExisting.Size = new Size(280, 280);
            _clbExisting.CheckOnClick = true;
            _clbExisting.BorderStyle = BorderStyle.FixedSingle;
            _clbExisting.ScrollAlwaysVisible = true;
            _clbExisting.ItemCheck += (s, e) =>
            {
                if (_isUpdating) return;
                _isUpdating = true;
                _clbNewNames.SetItemChecked(e.Index, e.NewValue == CheckState.Checked);
                _isUpdating = false;
            };
            this.Controls.Add(_clbExisting);

            var lblNewNames = new Label { Text = "重命名之后(R)", Location = new Point(320, 2), AutoSize = true, Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold) };
            this.Controls.Add(lblNewNames);

            _clbNewNames.Location = new Point(320, 30);
            _clbNewNames.Size = new Size(280, 280);
            _clbNewNames.CheckOnClick = true;
            _clbNewNames.BorderStyle = BorderStyle.FixedSingle;
            _clbNewNames.ScrollAlwaysVisible = true;
            _clbNewNames.ItemCheck += (s, e) =>
            {
                if (_isUpdating) return;
                _isUpdating = true;
                _clbExisting.SetItemChecked(e.Index, e.NewValue == CheckState.Checked);
                _isUpdating = false;
            };
            this.Controls.Add(_clbNewNames);

            var btnSelectAll = new Button { Text = "全选", Location = new Point(20, 315), Size = new Size(80, 30) };
            btnSelectAll.Click += (s, e) => 
            {
                _isUpdating = true;
                for (int i = 0; i < _clbExisting.Items.Count; i++)
                {
                    _clbExisting.SetItemChecked(i, true);
                    _clbNewNames.SetItemChecked(i, true);
                }
                _isUpdating = false;
            };
            this.Controls.Add(btnSelectAll);

            var btnSelectNone = new Button { Text = "全不选", Location = new Point(110, 315), Size = new Size(100, 30) };
            btnSelectNone.Click += (s, e) => 
            {
                _isUpdating = true;
                for (int i = 0; i < _clbExisting.Items.Count; i++)
                {
                    _clbExisting.SetItemChecked(i, false);
                    _clbNewNames.SetItemChecked(i, false);
                }
                _isUpdating = false;
            };
            this.Controls.Add(btnSelectNone);

            // 选项组
            var gbOptions = new GroupBox { Text = "选项", Location = new Point(630, 2), Size = new Size(270, 370) };
            this.Controls.Add(gbOptions);

            _rbReplace.Text = "替换原表名(R)";
            _rbReplace.Location = new Point(20, 35);
            _rbReplace.AutoSize = true;
            _rbReplace.Checked = true;
            gbOptions.Controls.Add(_rbReplace);

            _rbInsertBefore.Text = "插入到原表名之前(B)";
            _rbInsertBefore.Location = new Point(20, 130);
            _rbInsertBefore.AutoSize = true;
            gbOptions.Controls.Add(_rbInsertBefore);

            _rbAppendAfter.Text = "添加到原表名之后(A)";
            _rbAppendAfter.Location = new Point(20, 225);
            _rbAppendAfter.AutoSize = true;
            gbOptions.Controls.Add(_rbAppendAfter);

            _chkIgnoreHidden.Text = "忽略隐藏工作表(H)";
            _chkIgnoreHidden.Location = new Point(20, 320);
            _chkIgnoreHidden.AutoSize = true;
            _chkIgnoreHidden.Checked = true;
            gbOptions.Controls.Add(_chkIgnoreHidden);

            // 底部输入与区
            var lblSelection = new Label { Text = "新名称来源（选择包含新工作表名称的单元格区域）：", Location = new Point(20, 380), AutoSize = true };
            this.Controls.Add(lblSelection);

            _txtSelectionAddress.Location = new Point(20, 408);
            _txtSelectionAddress.Size = new Size(138, 23);
            _txtSelectionAddress.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    UpdatePreview();
                }
            };
            this.Controls.Add(_txtSelectionAddress);

            var btnPickSelection = new Button { Text = "获取选区", Location = new Point(168, 404), Size = new Size(100, 32) };
            btnPickSelection.Click += (s, e) => PickCurrentSelection();
            this.Controls.Add(btnPickSelection);

            _btnUpdatePreview.Text = "更新预览";
            _btnUpdatePreview.Location = new Point(347, 455);
            _btnUpdatePreview.Size = new Size(110, 32);
            _btnUpdatePreview.Click += (s, e) => UpdatePreview();
            this.Controls.Add(_btnUpdatePreview);

            _btnRename.Text = "重命名";
            _btnRename.Location = new Point(472, 455);
            _btnRename.Size = new Size(100, 32);
            _btnRename.DialogResult = DialogResult.OK;
            this.Controls.Add(_btnRename);

            // 视频链接（左下角）
            _lnkVideo.Text = "查看操作视频演示";
            _lnkVideo.AutoSize = true;
            _lnkVideo.Location = new Point(20, 510);
            _lnkVideo.Font = new System.Drawing.Font("微软雅黑", 9F);
            _lnkVideo.LinkColor = Color.FromArgb(0, 120, 215);
            _lnkVideo.ActiveLinkColor = Color.FromArgb(0, 90, 170);
            _lnkVideo.VisitedLinkColor = Color.FromArgb(100, 100, 100);
            _lnkVideo.Cursor = Cursors.Hand;
            _lnkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://videos.example/rename-sheet-demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/rename-sheet-demo", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(_lnkVideo);

            this.AcceptButton = _btnRename;
            ScreenHelper.Adapt(this);
        }

        private void PickCurrentSelection()
        {
            try
            {
                // The selection can be something other than cells; the as-cast then yields null
                // and the user is asked to select a cell range.
                var range = _excelApp.Selection as Excel.Range;
                if (range == null)
                {
                    MessageBox.Show("请先在Excel中选择单元格区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // With both absolute flags false, the address comes back in relative A1 form such
                // as B2:B5, without dollar signs.
                _txtSelectionAddress.Text = range.Address[false, false, Excel.XlReferenceStyle.xlA1] ?? "";
                UpdatePreview();
            }
            catch (Exception ex)
            {
                MessageBox.Show("获取选区失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void UpdatePreview()
        {
            // With no workbook open, the lists keep their current contents.
            if (_excelApp?.ActiveWorkbook == null) return;

            _isUpdating = true;
            try
            {
                var allWorksheets = _excelApp.ActiveWorkbook.Worksheets.Cast<Excel.Worksheet>().ToList();
                // -1 is the value of xlSheetVisible, so hidden and very hidden sheets are both
                // dropped from the preview.
                var sheets = _chkIgnoreHidden.Checked
                    ? allWorksheets.Where(s => (int)s.Visible == -1).ToList()
                    : allWorksheets;

                // 获取新名称
                string[] newNames = null;
                if (!string.IsNullOrEmpty(_txtSelectionAddress.Text))
                {
                    try
                    {
                        // An unparsable address throws here; the empty catch leaves newNames null,
                        // so every row keeps its old name.
                        var rng = _excelApp.Range[_txtSelectionAddress.Text];
                        if (rng != null)
                        {
                            var value = rng.Value;
                            // A multi-cell range returns a 1-based 2-D array, and only its first
                            // column is read, one name per row. For example, B2:C4 yields three
                            // names from B2, B3 and B4. A single cell returns a scalar instead.
                            if (value is object[,] array)
                            {
                                newNames = new string[array.GetLength(0)];
                                for (int i = 0; i < array.GetLength(0); i++)
                                {
                                    newNames[i] = array[i + 1, 1]?.ToString() ?? "";
                                }
                            }
                            else if (value != null)
                            {
                                newNames = new string[] { value.ToString() };
                            }
                        }
                    }
                    catch { }
                }

                // Check marks are saved by position before the lists are cleared and restored to
                // the same positions. If the sheet list changes, for example by toggling the
                // hidden-sheet option, the marks follow row numbers, not sheet names.
                var checkedIndices = new HashSet<int>();
                for (int i = 0; i < _clbExisting.Items.Count; i++)
                {
                    if (_clbExisting.GetItemChecked(i)) checkedIndices.Add(i);
                }

                _clbExisting.Items.Clear();
                _clbNewNames.Items.Clear();

                for (int i = 0; i < sheets.Count; i++)
                {
                    string oldName = sheets[i].Name;
                    string newName = oldName;

                    // Rows past the end of the name list, and blank cells, keep the old name. With
                    // sheets S1..S4, Replace mode and names A, empty, C, the preview is A, S2, C,
                    // S4. Insert-before with X_ on Data gives X_Data.
                    if (newNames != null && i < newNames.Length && !string.IsNullOrEmpty(newNames[i]))
                    {
                        string nn = newNames[i];
                        if (_rbReplace.Checked) newName = nn;
                        else if (_rbInsertBefore.Checked) newName = nn + oldName;
                        else if (_rbAppendAfter.Checked) newName = oldName + nn;
                    }

                    _clbExisting.Items.Add(oldName);
                    _clbNewNames.Items.Add(newName);

                    bool isChecked = checkedIndices.Contains(i);
                    _clbExisting.SetItemChecked(i, isChecked);
                    _clbNewNames.SetItemChecked(i, isChecked);
                }
            }
            finally
            {
                _isUpdating = false;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only an OK result triggers renaming; any other close passes straight through to the
            // base handler.
            if (this.DialogResult == DialogResult.OK)
            {
                var selectedIndices = new List<int>();
                for (int i = 0; i < _clbExisting.Items.Count; i++)
                {
                    if (_clbExisting.GetItemChecked(i)) selectedIndices.Add(i);
                }

                if (selectedIndices.Count == 0)
                {
                    MessageBox.Show("请至少勾选一个要重命名的工作表。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true;
                    return;
                }

                // The names come from the preview lists, so the rename uses what the last preview
                // showed.
                var oldNames = selectedIndices.Select(i => _clbExisting.Items[i].ToString()).ToList();
                var newNames = selectedIndices.Select(i => _clbNewNames.Items[i].ToString()).ToArray();

                try
                {
                    ExecuteRename(oldNames, newNames, selectedIndices.Count);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("重命名失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    e.Cancel = true;
                }
            }

            base.OnFormClosing(e);
        }

        private void ExecuteRename(List<string> oldNames, string[] newNames, int count)
        {
            var wb = _excelApp.ActiveWorkbook;
            // Case-insensitive set of every worksheet name, hidden sheets included, taken before
            // any rename.
            var allSheetNames = new HashSet<string>(wb.Worksheets.Cast<Excel.Worksheet>().Select(s => s.Name), StringComparer.OrdinalIgnoreCase);

            // 验证名称
            for (int i = 0; i < count; i++)
            {
                // All checks run before any sheet is renamed, so a validation exception leaves the
                // workbook untouched.
                string newName = newNames[i];
                string oldName = oldNames[i];

                if (string.IsNullOrWhiteSpace(newName))
                    throw new Exception($"工作表 \"{oldName}\" 的新名称为空。");

                if (!IsValidSheetName(newName))
                    throw new Exception($"工作表 \"{oldName}\" 的新名称 \"{newName}\" 无效。\n名称不能包含以下字符：\\ / * ? [ ] :\n长度不能超过31个字符。");

                // A new name that equals its own old name ignoring case is allowed, which permits
                // case-only changes.
                if (!string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase) && allSheetNames.Contains(newName))
                    throw new Exception($"工作表名称 \"{newName}\" 已存在。");
            }

            // 执行重命名
            for (int i = 0; i < count; i++)
            {
                string newName = SanitizeSheetName(newNames[i]);
                string oldName = oldNames[i];

                try
                {
                    // A failure here is rethrown with the old sheet name attached; sheets renamed
                    // earlier in this loop stay renamed.
                    var worksheet = wb.Worksheets[oldName] as Excel.Worksheet;
                    if (worksheet != null)
                    {
                        worksheet.Name = newName;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"重命名工作表 \"{oldName}\" 失败: {ex.Message}", ex);
                }
            }

            MessageBox.Show($"成功重命名 {count} 个工作表。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Rejects empty names, names over 31 characters, and any of the seven listed characters;
        /// for example, Q1/Q2 is rejected.
        /// </summary>
        private static bool IsValidSheetName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.Length > 31) return false;
            char[] invalidChars = { '\\', '/', '*', '?', '[', ']', ':' };
            return name.IndexOfAny(invalidChars) < 0;
        }

        /// <summary>
        /// Strips each forbidden character, then truncates the result to 31 characters. Falls back
        /// to Sheet when nothing remains; for example, [Sales]:East becomes SalesEast.
        /// </summary>
        private static string SanitizeSheetName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Sheet";
            char[] invalidChars = { '\\', '/', '*', '?', '[', ']', ':' };
            string sanitized = name;
            foreach (char c in invalidChars)
            {
                sanitized = sanitized.Replace(c.ToString(), "");
            }
            if (sanitized.Length > 31) sanitized = sanitized.Substring(0, 31);
            return string.IsNullOrEmpty(sanitized) ? "Sheet" : sanitized;
        }
    }
}
