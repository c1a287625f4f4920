using System.Windows.Forms;

namespace ExcelMergePlugin
{
    /// <summary>The controls of one region row of 多区域复制, kept in the row panel's Tag.</summary>
    public class RegionPanelTag
    {
        public RegionPanelTag(TextBox source, TextBox target, DataGridView preview, Label size)
        {
            SourceTextBox = source; TargetTextBox = target; PreviewGrid = preview; SizeLabel = size;
        }
        public TextBox SourceTextBox { get; }
        public TextBox TargetTextBox { get; }
        public DataGridView PreviewGrid { get; }
        public Label SizeLabel { get; }
    }
}
