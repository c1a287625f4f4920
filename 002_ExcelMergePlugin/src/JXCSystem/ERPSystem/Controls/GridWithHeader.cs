/*
 * Pairs a read-only ModernDataGridView, with its own headers hidden, with a 36 px panel on top
 * that paints the header text itself. Any column-width, scroll or size change of the grid
 * invalidates the panel. The panel then redraws the visible columns in DisplayIndex order,
 * starting from the grid's horizontal offset. ConfigureGrid clears every column, including the
 * hidden ones DataSource adds, so it belongs before DataSource is set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.Controls
{
    /// <summary>
    /// 列表加一条自绘表头：表头按 Grid 当前可见列的宽度和顺序绘制，列宽变化或横向滚动后跟随。
    /// 只显示 ConfigureGrid 配置的列；数据源中其余属性成为隐藏列，仍可按名称读取（如 Cells["Id"]）。
    /// </summary>
    public class GridWithHeader : UserControl
    {
        private readonly Panel _header = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = ThemeColors.GridHeader };

        public ModernDataGridView Grid { get; } = new ModernDataGridView { Dock = DockStyle.Fill, ColumnHeadersVisible = false, AutoGenerateColumns = false };

        public GridWithHeader()
        {
            BackColor = Color.White;
            // The grid is added before the header because the later-added top panel is docked
            // first, which leaves the rest of the space to the grid's Fill.
            Controls.Add(Grid);
            Controls.Add(_header);
            _header.Paint += PaintHeader;
            Grid.ColumnWidthChanged += (s, e) => RefreshHeader();
            Grid.Scroll += (s, e) => RefreshHeader();
            Grid.SizeChanged += (s, e) => RefreshHeader();
        }

        public event DataGridViewCellEventHandler CellDoubleClick
        {
            add => Grid.CellDoubleClick += value;
            remove => Grid.CellDoubleClick -= value;
        }

        public object DataSource
        {
            get => Grid.DataSource;
            set
            {
                // Adds a hidden text column for each item property that is not already a column,
                // so properties that were not configured stay readable by name; a null source adds
                // none.
                if (value != null)
                    foreach (PropertyDescriptor p in ListBindingHelper.GetListItemProperties(value))
                        if (!Grid.Columns.Contains(p.Name))
                            Grid.Columns.Add(new DataGridViewTextBoxColumn { Name = p.Name, DataPropertyName = p.Name, Visible = false });
                Grid.DataSource = value;
                RefreshHeader();
            }
        }

        /// <summary>按 (属性名, 表头文字) 设定显示的列</summary>
        public void ConfigureGrid(Tuple<string, string>[] columns)
        {
            Grid.Columns.Clear();
            foreach (var c in columns)
                Grid.Columns.Add(new DataGridViewTextBoxColumn { Name = c.Item1, DataPropertyName = c.Item1, HeaderText = c.Item2 });
            RefreshHeader();
        }

        public void RefreshHeader() => _header.Invalidate();

        private void PaintHeader(object sender, PaintEventArgs e)
        {
            // Drawing starts after the row header when it is shown, minus the scroll offset: a
            // grid scrolled 50 px without row headers starts at -50.
            int x = (Grid.RowHeadersVisible ? Grid.RowHeadersWidth : 0) - Grid.HorizontalScrollingOffset;
            using (var font = new Font("微软雅黑", 9F, FontStyle.Bold))
            using (var pen = new Pen(ThemeColors.BorderLight))
                foreach (var col in Grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex))
                {
                    var r = new Rectangle(x, 0, col.Width, _header.Height);
                    TextRenderer.DrawText(e.Graphics, col.HeaderText, font, r, ThemeColors.GridHeaderText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                    // Each separator sits one pixel inside the column's right edge and stops 6 px
                    // short of the top and bottom.
                    e.Graphics.DrawLine(pen, r.Right - 1, 6, r.Right - 1, r.Bottom - 6);
                    x += col.Width;
                }
        }
    }
}
