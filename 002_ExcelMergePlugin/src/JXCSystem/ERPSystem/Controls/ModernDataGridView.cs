/*
 * A DataGridView given one fixed look in its constructor: single full-row selection and read-only.
 * Users cannot add, delete or resize rows, there are no row headers, columns fill the width, and
 * the header and selection colours come from the theme.
 */
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.Controls
{
    /// <summary>统一风格的只读列表：整行选择，无新增行，无行头</summary>
    public class ModernDataGridView : DataGridView
    {
        public ModernDataGridView()
        {
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            ReadOnly = true;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            AllowUserToResizeRows = false;
            MultiSelect = false;
            RowHeadersVisible = false;
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            BackgroundColor = Color.White;
            BorderStyle = BorderStyle.None;
            GridColor = ThemeColors.GridLine;
            Font = new Font("微软雅黑", 9F);
            RowTemplate.Height = 30;
            // Visual styles are turned off so that the header back and fore colours set below take
            // effect.
            EnableHeadersVisualStyles = false;
            ColumnHeadersHeight = 34;
            ColumnHeadersDefaultCellStyle.BackColor = ThemeColors.GridHeader;
            ColumnHeadersDefaultCellStyle.ForeColor = ThemeColors.GridHeaderText;
            ColumnHeadersDefaultCellStyle.Font = new Font("微软雅黑", 9F, FontStyle.Bold);
            DefaultCellStyle.SelectionBackColor = Color.FromArgb(230, 244, 255);
            DefaultCellStyle.SelectionForeColor = ThemeColors.TextPrimary;
        }
    }
}
