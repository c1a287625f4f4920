/*
 * A flat button whose Style setter picks the back and fore colours and derives the hover and
 * pressed shades from the back colour. Setting Style overwrites BackColor, ForeColor and the flat
 * border settings, so any custom values must be set after Style. Only Outline draws a 1 px border.
 */
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.Controls
{
    /// <summary>扁平按钮，配色由 Style 决定</summary>
    public class ModernButton : Button
    {
        public enum ButtonStyle { Primary, Accent, Success, Danger, Warning, Outline, Soft, Subtle }

        private ButtonStyle _style;

        public ModernButton()
        {
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
            UseVisualStyleBackColor = false;
            Style = ButtonStyle.Primary;
        }

        public ButtonStyle Style
        {
            get => _style;
            set
            {
                _style = value;
                Color back, fore = Color.White;
                switch (value)
                {
                    case ButtonStyle.Accent: back = Color.FromArgb(0, 150, 210); break;
                    case ButtonStyle.Success: back = ThemeColors.Success; break;
                    case ButtonStyle.Danger: back = ThemeColors.Danger; break;
                    case ButtonStyle.Warning: back = Color.FromArgb(250, 140, 22); break;
                    case ButtonStyle.Outline: back = Color.White; fore = ThemeColors.Primary; break;
                    case ButtonStyle.Soft: back = Color.FromArgb(230, 244, 255); fore = ThemeColors.Primary; break;
                    case ButtonStyle.Subtle: back = Color.FromArgb(242, 243, 245); fore = ThemeColors.TextPrimary; break;
                    // Primary, and any value not listed, uses the theme's primary colour with
                    // white text.
                    default: back = ThemeColors.Primary; break;
                }
                BackColor = back;
                ForeColor = fore;
                FlatAppearance.BorderSize = value == ButtonStyle.Outline ? 1 : 0;
                FlatAppearance.BorderColor = ThemeColors.Primary;
                FlatAppearance.MouseOverBackColor = Shade(back, 15);
                FlatAppearance.MouseDownBackColor = Shade(back, 35);
            }
        }

        /// <summary>
        /// Darkens each channel by d, clamped at zero, and always returns an opaque colour:
        /// (0,150,210) shaded by 15 gives (0,135,195).
        /// </summary>
        private static Color Shade(Color c, int d) => Color.FromArgb(System.Math.Max(c.R - d, 0), System.Math.Max(c.G - d, 0), System.Math.Max(c.B - d, 0));
    }
}
