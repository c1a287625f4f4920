/*
 * A dialog that reads a block of worksheet cells, where the first column holds a group name and
 * the other columns hold person names, and writes two columns back. The first output column lists
 * each distinct person once, in order of first appearance, and the second lists that person's
 * groups, numbered and separated by line breaks. The constructor builds the controls and prefills
 * both address boxes from the current Excel selection, and the two pick buttons re-read the
 * selection whenever they are clicked. OnRun does all the work against the active sheet and closes
 * the form only on success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class PersonnelLayoutForm : Form
    {
        /// <summary>
        /// Both addresses are resolved against this application's active sheet when Run is pressed,
        /// not against the sheet they were picked on.
        /// </summary>
        private readonly Excel.Application _excelApp;
        private TextBox _txtSourceRange;
        private Button _btnPickSource;
        private TextBox _txtTargetCell;
        private Button _btnPickTarget;
        private Button _btnRun;
        private Button _btnCancel;
        private Label _lblHint;

        public PersonnelLayoutForm(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
            // Runs after InitializeComponent because it writes into the text boxes created there.
            TryAutoFill();
        }
        private void InitializeComponent()
{
    Text = "人员排版统计";
    Width = 430;
    Height = 310;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    StartPosition = FormStartPosition.CenterScreen;
    MaximizeBox = false; 
    MinimizeBox = false;
    Font = new Font("微软雅黑", 9f);
    ShowInTaskbar = false;
    TopMost = true;

    int top = 20;
    Controls.Add(new Label { Text = "数据源区域：", Left = 20, Top = top + 3, Width = 85, TextAlign = ContentAlignment.MiddleRight });
    _txtSourceRange = new TextBox { Left = 110, Top = top, Width = 210 };
    Controls.Add(_txtSourceRange);
    _btnPickSource = new Button { Left = 325, Top = top - 1, Width = 75, Height = 23, Text = "选择区域" };
    _btnPickSource.Click += OnPickSource;
    Controls.Add(_btnPickSource);

    top += 40;
    Controls.Add(new Label { Text = "结果位置：", Left = 20, Top = top + 3, Width = 85, TextAlign = ContentAlignment.MiddleRight });
    _txtTargetCell = new TextBox { Left = 110, Top = top, Width = 210 };
    Controls.Add(_txtTargetCell);
    _btnPickTarget = new Button { Left = 325, Top = top - 1, Width = 75, Height = 23, Text = "选择位置" };
    _btnPickTarget.Click += OnPickTarget;
    Controls.Add(_btnPickTarget);

    top += 40;
    _lblHint = new Label { Left = 20, Top = top, Width = 390, Height = 48, ForeColor = Color.Gray, Text = "可直接在 Excel 中选区后点按钮取地址；结果两列：不重复姓名 + 编号换行的所属数据" };
    Controls.Add(_lblHint);

    top += 60;
    int totalWidth = 85 + 10 + 85;   // 开始85 + 间距10 + 取消85 = 180
    int startX = (ClientSize.Width - totalWidth) / 2;

    _btnRun = new Button { Left = startX, Top = top, Width = 85, Height = 28, Text = "开始统计", Anchor = AnchorStyles.Top };
    _btnRun.Click += OnRun;
    Controls.Add(_btnRun);

    _btnCancel = new Button { Left = startX + 95, Top = top, Width = 85, Height = 28, Text = "取消", Anchor = AnchorStyles.Top };
    _btnCancel.Click += (s, e) => Close();
    Controls.Add(_btnCancel);

    AcceptButton = _btnRun;

    var link = new LinkLabel
    {
        Text = "查看操作视频演示",
        AutoSize = true,
        Location = new Point(14, 275),
        Font = new Font("微软雅黑", 9f),
        LinkColor = Color.FromArgb(0, 120, 215),
        ActiveLinkColor = Color.FromArgb(0, 90, 170),
        VisitedLinkColor = Color.FromArgb(100, 100, 100),
        Cursor = Cursors.Hand
    };
    link.LinkClicked += (s, e) =>
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://videos.example/personnel-layout-demo", UseShellExecute = true }); }
        catch { MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/personnel-layout-demo", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    };
    Controls.Add(link);

    ScreenHelper.Adapt(this);
}

        // ====== 自动获取当前选区 ======
        private void TryAutoFill()
        {
            // Any COM error is swallowed so the dialog still opens, just with empty boxes.
            try
            {
                if (_excelApp.Selection is Excel.Range r)
                {
                    // Relative A1 addresses without dollar signs, for example B2:D10.
                    _txtSourceRange.Text = r.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                    _txtTargetCell.Text = _excelApp.ActiveCell.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                }
            }
            catch { }
        }

        private void OnPickSource(object sender, EventArgs e)
        {
            try
            {
                if (_excelApp.Selection is Excel.Range r)
                {
                    _txtSourceRange.Text = r.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                }
                else
                {
                    MessageBox.Show("请先在 Excel 中选择数据源区域，再点击此按钮。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch { }
        }

        private void OnPickTarget(object sender, EventArgs e)
        {
            try
            {
                if (_excelApp.Selection is Excel.Range r)
                {
                    // Only the top-left cell is kept, since the number of distinct people decides
                    // the output height.
                    _txtTargetCell.Text = ((Excel.Range)r.Cells[1, 1]).get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                }
                else
                {
                    MessageBox.Show("请先在 Excel 中选择结果存放位置，再点击此按钮。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch { }
        }

        private void OnRun(object sender, EventArgs e)
        {
            try
            {
                string sourceRange = _txtSourceRange.Text.Trim();
                string targetCell = _txtTargetCell.Text.Trim();
                if (string.IsNullOrEmpty(sourceRange) || string.IsNullOrEmpty(targetCell))
                {
                    MessageBox.Show("请填写数据源区域和结果起始单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null)
                {
                    MessageBox.Show("没有活动工作表。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Excel.Range src = ws.get_Range(sourceRange);
                // Cells[1, 1] reduces a typed multi-cell target address to its top-left corner.
                Excel.Range started = (Excel.Range)ws.get_Range(targetCell).Cells[1, 1];

                // For a multi-cell range Value2 is a 1-based object[,], so the loops start at 1. A
                // single-cell source returns a scalar, the cast throws, and the catch below
                // reports it.
                object[,] data = (object[,])src.Value2;
                int rowCount = data.GetLength(0);
                int colCount = data.GetLength(1);
                if (colCount < 2)
                {
                    MessageBox.Show("数据源至少需要两列（首列为队伍名称，其余列为人员姓名）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Ordinal keys treat names that differ only in case as different people, and
                // personOrder records first-appearance order for the output.
                var personToTeams = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                var personOrder = new List<string>();

                for (int r = 1; r <= rowCount; r++)
                {
                    object teamObj = data[r, 1];
                    // A row with a blank group cell is skipped entirely, including any names in
                    // it.
                    if (teamObj == null || (teamObj is string ts && string.IsNullOrWhiteSpace(ts))) continue;
                    string team = teamObj.ToString().Trim();
                    if (string.IsNullOrEmpty(team)) continue;

                    for (int c = 2; c <= colCount; c++)
                    {
                        object pObj = data[r, c];
                        if (pObj == null || (pObj is string ps && string.IsNullOrWhiteSpace(ps))) continue;
                        string person = pObj.ToString().Trim();
                        if (string.IsNullOrEmpty(person)) continue;

                        if (!personToTeams.TryGetValue(person, out List<string> teams))
                        {
                            teams = new List<string>();
                            personToTeams[person] = teams;
                            personOrder.Add(person);
                        }
                        // A group is listed once per person even if they appear under it several
                        // times. For example, rows (A, Tom, Ann), (B, Tom) and (A, Tom) give Tom
                        // "1. A\n2. B" and Ann "1. A".
                        if (!teams.Contains(team, StringComparer.Ordinal))
                        {
                            teams.Add(team);
                        }
                    }
                }

                if (personOrder.Count == 0)
                {
                    MessageBox.Show("未找到有效的人员数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                int n = personOrder.Count;
                // Arrays of n rows by one column, so each column is written with a single
                // set_Value call.
                string[,] outNames = new string[n, 1];
                string[,] outTeams = new string[n, 1];
                for (int i = 0; i < n; i++)
                {
                    string p = personOrder[i];
                    outNames[i, 0] = p;
                    string[] numbered = personToTeams[p].Select((t, idx) => (idx + 1) + ". " + t).ToArray();
                    outTeams[i, 0] = string.Join("\n", numbered);
                }

                Excel.Range dest = started as Excel.Range;
                dest = dest.get_Resize(n, 1);
                dest.set_Value(Type.Missing, outNames);

                // The group column sits directly right of the name column and overwrites whatever
                // is there.
                Excel.Range target2 = started.get_Offset(0, 1).get_Resize(n, 1);
                target2.set_Value(Type.Missing, outTeams);
                target2.WrapText = true;

                // The names column fits its longest entry, while the group column gets a fixed
                // width so the wrapped lines break inside it.
                dest.EntireColumn.AutoFit();
                target2.EntireColumn.ColumnWidth = 28;
                ((Excel.Range)dest.Cells[1, 1]).EntireRow.EntireRow.AutoFit();
                MessageBox.Show($"统计完成：共找到 {n} 位不重复人员。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                // Failures such as an unparsable address typed in a box end here and leave the
                // dialog open for correction.
                MessageBox.Show("操作失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
