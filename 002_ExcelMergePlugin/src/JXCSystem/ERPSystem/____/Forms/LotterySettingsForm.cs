/*
 * Builds a modal dialog where a user edits a lottery configuration and a list of participant
 * names, and can preview a music file. The constructor normalizes the incoming names, builds the
 * controls and then copies the config values into them. Names come from an Excel range through the
 * Excel-DNA host application, either typed as an address or taken from the current selection. They
 * replace or extend the in-memory list. Only the OK handler writes control values back into the
 * shared LotteryConfig instance. Every close path stops test playback, and the closing handler
 * also releases the late-bound Windows Media Player object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using JXCSystem.ERPSystem.抽奖系统.Services;
using MsoExcelApp = Microsoft.Office.Interop.Excel.Application;
using ExcelRange = Microsoft.Office.Interop.Excel.Range;
using ExcelWorksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace JXCSystem.ERPSystem.抽奖系统.Forms
{
    /// <summary>
    /// 抽奖设置窗口：可从 Excel 选区读取人员名单、设置各奖项人数、背景图与音乐。
    /// </summary>
    public class LotterySettingsForm : Form
    {
        /// <summary>
        /// Shared dark-red and gold palette reused by the form, labels, inputs and the preview list
        /// so every control matches the deep background.
        /// </summary>
        private static readonly Color BackColorDeep = Color.FromArgb(32, 10, 10);
        private static readonly Color LabelColor = Color.FromArgb(245, 226, 200);
        private static readonly Color SectionColor = Color.FromArgb(255, 208, 96);
        private static readonly Color InputBack = Color.FromArgb(62, 24, 24);

        /// <summary>
        /// Holds the caller's config object itself (or a fresh one when null), so OnOk's
        /// assignments are visible to the caller through Config as well.
        /// </summary>
        private readonly LotteryConfig _config;
        /// <summary>
        /// Replaced as a whole by import, clear and merge rather than edited in place;
        /// RefreshPreview must run after each replacement to keep the list box and count label in
        /// sync.
        /// </summary>
        private List<string> _names;

        private TextBox _txtTitle;
        private TextBox _txtRange;
        private TextBox _txtBackground;
        private TextBox _txtMusic;
        private CheckBox _chkRepeat;
        private Label _lblNameCount;

        private NumericUpDown _numFirst;
        private NumericUpDown _numSecond;
        private NumericUpDown _numThird;
        private NumericUpDown _numLucky;
        private NumericUpDown _numLuckyRounds;
        private NumericUpDown _numInterval;
        private ListBox _lstPreview;

        /// <summary>
        /// Declared dynamic because the player is created late-bound from a ProgID, so its members
        /// are resolved at run time and may throw if absent.
        /// </summary>
        private dynamic _testWmp;
        /// <summary>
        /// Fallback player, used only when the Windows Media Player object cannot be created or
        /// fails.
        /// </summary>
        private SoundPlayer _testWav;

        public LotteryConfig Config
        {
            get { return _config; }
        }

        /// <summary>
        /// Returns the current list whatever the dialog result; cancelling does not undo imports or
        /// clears, so callers should check DialogResult before using it.
        /// </summary>
        public List<string> Names
        {
            get { return _names; }
        }

        /// <summary>
        /// The three calls must keep this order: BindValues writes into text boxes and numerics
        /// that only exist after InitializeControls has run.
        /// </summary>
        public LotterySettingsForm(LotteryConfig config, List<string> names)
        {
            _config = config ?? new LotteryConfig();
            _names = LotteryConfig.Normalize(names);

            InitializeForm();
            InitializeControls();
            BindValues();
        }

        /// <summary>
        /// 初始化窗体
        /// </summary>
        private void InitializeForm()
        {
            Text = "抽奖设置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(780, 736);
            BackColor = BackColorDeep;
            ForeColor = LabelColor;
            Font = new Font("微软雅黑", 9.5f);
            DoubleBuffered = true;

            // Hooked here so closing through the title bar also stops and releases test audio, not
            // just the OK and Cancel buttons.
            FormClosing += OnFormClosing;
        }

        /// <summary>
        /// 初始化控件
        /// </summary>
        private void InitializeControls()
        {
            Label title = MakeLabel("抽奖设置", 24, 14, 732, 34, 18f, SectionColor, FontStyle.Bold);
            Controls.Add(title);

            // 活动标题
            Controls.Add(MakeLabel("活动标题", 24, 58, 80, 26, 10f, LabelColor, FontStyle.Regular));
            _txtTitle = MakeTextBox(108, 54, 540);
            Controls.Add(_txtTitle);
            Controls.Add(MakeLabel("如：2026 年会", 656, 58, 120, 26, 9f, Color.FromArgb(180, 150, 120), FontStyle.Regular));

            // 人员名单
            Controls.Add(MakeLabel("参与人员名单", 24, 96, 120, 26, 10f, LabelColor, FontStyle.Bold));
            _lblNameCount = MakeLabel("共 0 人", 150, 96, 260, 26, 10f, SectionColor, FontStyle.Bold);
            Controls.Add(_lblNameCount);

            Controls.Add(MakeLabel("单元格区域", 24, 132, 96, 26, 10f, LabelColor, FontStyle.Regular));
            _txtRange = MakeTextBox(126, 128, 320);
            Controls.Add(_txtRange);
            Button btnRead = MakeButton("读取名单", 458, 126, 110, 34, OnReadNames);
            Controls.Add(btnRead);
            Button btnClear = MakeButton("清空名单", 578, 126, 96, 34, OnClearNames);
            Controls.Add(btnClear);
            Controls.Add(MakeLabel("留空则读取 Excel 当前选区；也可直接输入区域地址（如 A2:A200）", 24, 166, 720, 24, 9f, Color.FromArgb(200, 170, 140), FontStyle.Regular));

            // IntegralHeight is off so the list keeps exactly the given height instead of
            // shrinking to a whole number of rows.
            _lstPreview = new ListBox
            {
                Location = new Point(24, 194),
                Size = new Size(732, 166),
                BackColor = InputBack,
                ForeColor = Color.FromArgb(255, 230, 190),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("微软雅黑", 9.5f),
                IntegralHeight = false
            };
            Controls.Add(_lstPreview);

            // 背景与音乐
            Controls.Add(MakeLabel("背景图片与抽奖音乐", 24, 364, 260, 26, 10f, LabelColor, FontStyle.Bold));
            Controls.Add(MakeLabel("背景图片", 24, 402, 72, 26, 10f, LabelColor, FontStyle.Regular));
            _txtBackground = MakeTextBox(100, 398, 520);
            Controls.Add(_txtBackground);
            Button btnBgBrowse = MakeButton("浏览", 628, 397, 54, 30, OnBrowseBackground);
            Controls.Add(btnBgBrowse);
            Button btnBgClear = MakeButton("清除", 688, 397, 68, 30, OnClearBackground);
            Controls.Add(btnBgClear);

            Controls.Add(MakeLabel("抽奖音乐", 24, 442, 72, 26, 10f, LabelColor, FontStyle.Regular));
            _txtMusic = MakeTextBox(100, 438, 460);
            Controls.Add(_txtMusic);
            Button btnMusicBrowse = MakeButton("浏览", 568, 437, 54, 30, OnBrowseMusic);
            Controls.Add(btnMusicBrowse);
            Button btnMusicClear = MakeButton("清除", 628, 437, 54, 30, OnClearMusic);
            Controls.Add(btnMusicClear);
            Button btnTest = MakeButton("试听", 688, 437, 68, 30, OnTestMusic);
            Controls.Add(btnTest);

            // 奖项人数
            Controls.Add(MakeLabel("各奖项中奖人数", 24, 482, 220, 26, 10f, LabelColor, FontStyle.Bold));
            _numFirst = MakeNumeric(24, 540, 110);
            _numSecond = MakeNumeric(206, 540, 110);
            _numThird = MakeNumeric(388, 540, 110);
            _numLucky = MakeNumeric(570, 540, 110);

            Controls.Add(MakeLabel("一等奖人数", 24, 514, 110, 24, 10f, Color.FromArgb(255, 215, 64), FontStyle.Regular));
            Controls.Add(MakeLabel("二等奖人数", 206, 514, 110, 24, 10f, Color.FromArgb(206, 214, 224), FontStyle.Regular));
            Controls.Add(MakeLabel("三等奖人数", 388, 514, 110, 24, 10f, Color.FromArgb(230, 150, 90), FontStyle.Regular));
            Controls.Add(MakeLabel("幸运奖人数", 570, 514, 110, 24, 10f, Color.FromArgb(126, 231, 135), FontStyle.Regular));
            Controls.Add(_numFirst);
            Controls.Add(_numSecond);
            Controls.Add(_numThird);
            Controls.Add(_numLucky);

            Controls.Add(MakeLabel("幸运奖抽奖轮数", 24, 582, 140, 24, 10f, Color.FromArgb(126, 231, 135), FontStyle.Regular));
            _numLuckyRounds = MakeNumeric(170, 578, 90);
            // Lowers the shared 500 ceiling for rounds; BindValues clamps the stored value to the
            // same 1–50 range so the assignment cannot fall outside it.
            _numLuckyRounds.Maximum = 50;
            Controls.Add(_numLuckyRounds);
            Controls.Add(MakeLabel("如幸运奖 100 人、抽 3 轮 → 33、33、34（余数放最后一轮）", 270, 582, 480, 24, 9f, Color.FromArgb(200, 170, 140), FontStyle.Regular));

            _chkRepeat = new CheckBox
            {
                Text = "允许重复中奖",
                Location = new Point(24, 620),
                Size = new Size(180, 26),
                ForeColor = LabelColor
            };
            Controls.Add(_chkRepeat);

            Controls.Add(MakeLabel("滚动速度", 250, 622, 70, 24, 10f, LabelColor, FontStyle.Regular));
            _numInterval = MakeNumeric(326, 618, 80);
            // Raising Minimum to 20 while Value is still the default 1 makes NumericUpDown lift
            // Value to 20, so no out-of-range value remains before BindValues runs.
            _numInterval.Minimum = 20;
            _numInterval.Maximum = 300;
            Controls.Add(_numInterval);
            Controls.Add(MakeLabel("毫秒/帧", 414, 622, 70, 24, 9.5f, Color.FromArgb(200, 170, 140), FontStyle.Regular));

            Button btnOk = MakeButton("确定", 548, 672, 104, 40, OnOk, true);
            Controls.Add(btnOk);
            Button btnCancel = MakeButton("取消", 664, 672, 92, 40, OnCancel);
            Controls.Add(btnCancel);

            // Enter triggers OnOk and Esc triggers OnCancel, so keyboard closes go through the
            // same save and stop-music logic as clicks.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private Label MakeLabel(string text, int x, int y, int width, int height, float size, Color color, FontStyle style)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, height),
                Font = new Font("微软雅黑", size, style),
                ForeColor = color,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
        }

        private TextBox MakeTextBox(int x, int y, int width)
        {
            return new TextBox
            {
                Location = new Point(x, y),
                Size = new Size(width, 28),
                BackColor = InputBack,
                ForeColor = Color.FromArgb(255, 236, 200),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("微软雅黑", 10f)
            };
        }

        /// <summary>
        /// Every numeric starts at a 1–500 range with value 1; callers override Minimum and Maximum
        /// afterwards where a field needs different limits.
        /// </summary>
        private NumericUpDown MakeNumeric(int x, int y, int width)
        {
            return new NumericUpDown
            {
                Location = new Point(x, y),
                Size = new Size(width, 32),
                Minimum = 1,
                Maximum = 500,
                Value = 1,
                BackColor = InputBack,
                ForeColor = Color.FromArgb(255, 236, 200),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("微软雅黑", 12f, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// The primary flag only switches to the gold fill with dark text; a null click handler
        /// leaves the button without any action.
        /// </summary>
        private Button MakeButton(string text, int x, int y, int width, int height, EventHandler click, bool primary = false)
        {
            Button btn = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, height),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Color.FromArgb(210, 160, 46) : Color.FromArgb(96, 32, 24),
                ForeColor = primary ? Color.FromArgb(56, 12, 0) : Color.FromArgb(255, 226, 170),
                Font = new Font("微软雅黑", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = Color.FromArgb(220, 180, 90);
            if (click != null)
            {
                btn.Click += click;
            }
            return btn;
        }

        /// <summary>
        /// 绑定配置到界面
        /// </summary>
        private void BindValues()
        {
            _txtTitle.Text = _config.EventTitle;
            _txtBackground.Text = _config.BackgroundImage;
            _txtMusic.Text = _config.MusicFile;
            // Config values are clamped first because NumericUpDown throws when Value is set
            // outside Minimum..Maximum; a stored 0 shows as 1 and 800 shows as 500.
            _numFirst.Value = Clamp(_config.FirstPrizeCount, 1, 500);
            _numSecond.Value = Clamp(_config.SecondPrizeCount, 1, 500);
            _numThird.Value = Clamp(_config.ThirdPrizeCount, 1, 500);
            _numLucky.Value = Clamp(_config.LuckyPrizeCount, 1, 500);
            _numLuckyRounds.Value = Clamp(_config.LuckyPrizeRounds, 1, 50);
            // Uses the same 20–300 bounds set on _numInterval, so a stored 10 is shown and later
            // saved as 20.
            _numInterval.Value = Clamp(_config.RollInterval, 20, 300);
            _chkRepeat.Checked = _config.AllowRepeat;
            RefreshPreview();
        }

        /// <summary>
        /// Pins the value into [min, max] and returns it as decimal for NumericUpDown.Value; for
        /// example (0, 1, 500) gives 1, (320, 20, 300) gives 300, and 42 stays 42.
        /// </summary>
        private static decimal Clamp(int value, int min, int max)
        {
            if (value < min) value = min;
            if (value > max) value = max;
            return value;
        }

        /// <summary>
        /// 刷新名单预览
        /// </summary>
        private void RefreshPreview()
        {
            // BeginUpdate/EndUpdate stop the list box repainting once per added item, which
            // matters when hundreds of names are reloaded.
            _lstPreview.BeginUpdate();
            _lstPreview.Items.Clear();
            foreach (string name in _names)
            {
                _lstPreview.Items.Add(name);
            }
            _lstPreview.EndUpdate();
            // The count is read from _names after the rebuild, so it always matches the items just
            // added to the preview.
            _lblNameCount.Text = "共 " + _names.Count + " 人（自动去重）";
        }

        /// <summary>
        /// 读取 Excel 选区人员名单
        /// </summary>
        private void OnReadNames(object sender, EventArgs e)
        {
            try
            {
                // The host is reached through Excel-DNA; if the add-in runs outside a host that
                // yields an Excel Application object, the cast gives null and the user is told to
                // start from Excel/WPS.
                MsoExcelApp app = ExcelDnaUtil.Application as MsoExcelApp;
                if (app == null)
                {
                    MessageBox.Show("未获取到 Excel 应用，请从 Excel/WPS 中打开本功能。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string rangeText = _txtRange.Text.Trim();
                ExcelRange targetRange;
                if (rangeText.Length == 0)
                {
                    // A selection that is not a cell range, such as a shape or chart, fails the
                    // cast and leads to the prompt instead of an exception.
                    targetRange = app.Selection as ExcelRange;
                    if (targetRange == null)
                    {
                        MessageBox.Show("请先在 Excel 中选中姓名所在的单元格区域，或输入区域地址（如 A2:A200）。", "提示",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                else
                {
                    ExcelWorksheet sheet = app.ActiveSheet as ExcelWorksheet;
                    if (sheet == null)
                    {
                        MessageBox.Show("当前没有可用的工作表，请先切换到包含姓名的表格。", "提示",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // An invalid address makes this Range lookup throw; the outer catch reports it
                    // together with the expected address format.
                    targetRange = sheet.Range[rangeText];
                }

                List<string> imported = ReadNamesFromRange(targetRange);
                // When nothing is read, the existing list is left untouched rather than replaced
                // with an empty one.
                if (imported.Count == 0)
                {
                    MessageBox.Show("该区域内没有读取到任何姓名，请检查区域内容。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                MergeImported(imported);
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取名单失败：" + ex.Message + "\r\n\r\n请检查区域地址格式是否正确（如 A2:A200）。", "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 从选区读取所有单元格文本
        /// </summary>
        private static List<string> ReadNamesFromRange(ExcelRange range)
        {
            List<string> result = new List<string>();
            if (range == null)
            {
                return result;
            }

            // Areas splits a non-contiguous selection (for example A2:A5 plus C2:C5) into its
            // rectangular blocks, and each block is read separately.
            foreach (ExcelRange area in range.Areas)
            {
                try
                {
                    // Value2 of a multi-cell area is a 1-based two-dimensional array, while a
                    // single cell gives a scalar; the failed cast marks the single-cell case
                    // handled just below.
                    object[,] values = area.Value2 as object[,];
                    if (values == null)
                    {
                        string single = Convert.ToString((object)area.Value2);
                        if (!string.IsNullOrWhiteSpace(single))
                        {
                            result.Add(single.Trim());
                        }
                        continue;
                    }

                    int rows = values.GetLength(0);
                    int cols = values.GetLength(1);
                    // Loops start at 1 to match Excel's 1-based arrays and go row by row, so A1:B2
                    // yields A1, B1, A2, B2; blank or whitespace-only cells are skipped and the
                    // rest are trimmed.
                    for (int r = 1; r <= rows; r++)
                    {
                        for (int c = 1; c <= cols; c++)
                        {
                            string text = Convert.ToString(values[r, c]);
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                result.Add(text.Trim());
                            }
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // Each Area wrapper is released as soon as it is read; the empty catch
                        // stops a release failure from hiding names already collected or cutting
                        // the loop short.
                        Marshal.ReleaseComObject(area);
                    }
                    catch
                    {
                    }
                }
            }

            return result;
        }

        private void MergeImported(List<string> imported)
        {
            // Three-way choice: Yes replaces the list, No appends to it, and Cancel leaves
            // everything as it was.
            DialogResult result = MessageBox.Show(
                string.Format("已读取到 {0} 个姓名。\r\n\r\n是：替换现有名单\r\n否：追加到现有名单", imported.Count),
                "导入名单",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);
            if (result == DialogResult.Cancel)
            {
                return;
            }

            List<string> merged = new List<string>();
            if (result == DialogResult.No)
            {
                // Existing names go first when appending, so 10 current plus 5 imported gives 15
                // entries in that order before Normalize runs.
                merged.AddRange(_names);
            }
            merged.AddRange(imported);
            _names = LotteryConfig.Normalize(merged);
            RefreshPreview();
        }

        private void OnClearNames(object sender, EventArgs e)
        {
            // With nothing to clear, the method returns without showing the confirmation prompt.
            if (_names.Count == 0)
            {
                return;
            }
            if (MessageBox.Show("确定要清空当前人员名单吗？", "确认",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            _names = new List<string>();
            RefreshPreview();
        }

        private void OnBrowseBackground(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择抽奖背景图片";
                dialog.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif|所有文件|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _txtBackground.Text = dialog.FileName;
                }
            }
        }

        private void OnClearBackground(object sender, EventArgs e)
        {
            _txtBackground.Text = "";
        }

        private void OnBrowseMusic(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择抽奖音乐";
                dialog.Filter = "音频文件|*.mp3;*.wav;*.wma;*.m4a;*.aac|所有文件|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _txtMusic.Text = dialog.FileName;
                }
            }
        }

        private void OnClearMusic(object sender, EventArgs e)
        {
            // Playback is stopped first so a preview of the file being removed does not keep
            // playing.
            StopTestMusic();
            _txtMusic.Text = "";
        }

        private void OnTestMusic(object sender, EventArgs e)
        {
            string path = _txtMusic.Text.Trim();
            // Checks the path before any player is created so a missing file gets a clear message
            // instead of a player error.
            if (path.Length == 0 || !File.Exists(path))
            {
                MessageBox.Show("请先选择有效的音频文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Any earlier preview is stopped so clicking preview repeatedly does not play
            // overlapping sounds.
            StopTestMusic();
            try
            {
                // GetTypeFromProgID returns null when the ProgID is not registered, which sends
                // control to the SoundPlayer path without raising an exception.
                Type wmpType = Type.GetTypeFromProgID("WMPlayer.OCX");
                if (wmpType != null)
                {
                    _testWmp = Activator.CreateInstance(wmpType);
                    // autoStart is turned off before URL is set so playback begins only at the
                    // explicit play() call.
                    _testWmp.settings.autoStart = false;
                    _testWmp.URL = path;
                    _testWmp.controls.play();
                    return;
                }
            }
            catch
            {
                // Windows Media Player 不可用时退回 WAV 方案
            }

            try
            {
                // SoundPlayer handles only WAV data; for other formats Play throws and the catch
                // reports that the format is unsupported.
                _testWav = new SoundPlayer(path);
                _testWav.Play();
            }
            catch
            {
                MessageBox.Show("无法播放该音频文件，请确认文件格式受系统支持。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Each player is stopped in its own try block, so a failing Media Player call still lets
        /// the WAV player be stopped.
        /// </summary>
        private void StopTestMusic()
        {
            try
            {
                if (_testWmp != null)
                {
                    _testWmp.controls.stop();
                }
            }
            catch
            {
            }

            try
            {
                if (_testWav != null)
                {
                    _testWav.Stop();
                }
            }
            catch
            {
            }
        }

        private void OnOk(object sender, EventArgs e)
        {
            // A blank or whitespace title falls back to the default event title; other text fields
            // are saved trimmed and may be empty.
            _config.EventTitle = string.IsNullOrWhiteSpace(_txtTitle.Text) ? "年度盛典抽奖" : _txtTitle.Text.Trim();
            _config.BackgroundImage = _txtBackground.Text.Trim();
            _config.MusicFile = _txtMusic.Text.Trim();
            // NumericUpDown values are decimals; the casts are exact because every numeric keeps
            // the default zero decimal places and starts from whole-number bounds.
            _config.FirstPrizeCount = (int)_numFirst.Value;
            _config.SecondPrizeCount = (int)_numSecond.Value;
            _config.ThirdPrizeCount = (int)_numThird.Value;
            _config.LuckyPrizeCount = (int)_numLucky.Value;
            _config.LuckyPrizeRounds = (int)_numLuckyRounds.Value;
            _config.AllowRepeat = _chkRepeat.Checked;
            _config.RollInterval = (int)_numInterval.Value;

            StopTestMusic();
            // Setting DialogResult before Close makes ShowDialog return OK; the closing handler
            // then runs and stops the music a second time, which is harmless.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void OnCancel(object sender, EventArgs e)
        {
            // Nothing is written to _config here, so cancelling keeps the caller's earlier
            // settings, although _names may already have been changed.
            StopTestMusic();
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            StopTestMusic();
            try
            {
                if (_testWmp != null)
                {
                    // Releases the late-bound Media Player object and clears the field so it is
                    // not used after the form closes; errors during release are swallowed so
                    // closing always goes ahead.
                    Marshal.ReleaseComObject((object)_testWmp);
                    _testWmp = null;
                }
            }
            catch
            {
            }
        }
    }
}
