/*
 * Holds the shared palette as static readonly Colors built from RGB triples, so each shade is
 * fixed once the class initializes and every screen reads the same value. ExcelExportHelper takes
 * GridHeader, converts it with ColorTranslator.ToOle, and fills the exported header row with it,
 * so the sheet matches the grid's header shade.
 */
using System.Drawing;

namespace JXCSystem.ERPSystem.Utils
{
    /// <summary>ERP 各界面共用的配色</summary>
    public static class ThemeColors
    {
        public static readonly Color BgMain = Color.FromArgb(245, 247, 250);
        public static readonly Color BgInput = Color.FromArgb(250, 251, 253);
        public static readonly Color Border = Color.FromArgb(217, 222, 230);
        public static readonly Color BorderLight = Color.FromArgb(232, 236, 241);
        public static readonly Color GridLine = Color.FromArgb(235, 238, 242);
        public static readonly Color GridHeader = Color.FromArgb(240, 243, 248);
        public static readonly Color GridHeaderText = Color.FromArgb(38, 50, 70);
        public static readonly Color Primary = Color.FromArgb(22, 119, 255);
        public static readonly Color Success = Color.FromArgb(82, 196, 26);
        public static readonly Color Danger = Color.FromArgb(245, 34, 45);
        public static readonly Color TextPrimary = Color.FromArgb(31, 41, 55);
        public static readonly Color TextSecondary = Color.FromArgb(107, 114, 128);
    }
}
