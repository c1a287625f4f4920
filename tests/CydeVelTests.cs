/*
 * Tests ScreenHelper on a live Form: one checks that Adapt and MaximizeNoTaskbar give DPI scaling,
 * the font and, once shown, a maximised window filling the working area; the other checks the
 * scaling helpers against a DPI factor.
 */
using System.Drawing;
using System.Windows.Forms;
using CydeVel;
using Xunit;

public class CydeVelTests
{
    [Fact]
    public void Adapt_sets_dpi_scaling_and_font_and_maximises_to_working_area_on_load()
    {
        using (var form = new Form())
        {
            ScreenHelper.Adapt(form);
            ScreenHelper.MaximizeNoTaskbar(form);
            Assert.Equal(AutoScaleMode.Dpi, form.AutoScaleMode);
            Assert.Equal("微软雅黑", form.Font.OriginalFontName);
            Assert.Equal(9f, form.Font.Size);
            // Before the form is shown, WindowState is still expected to be Normal.
            Assert.Equal(FormWindowState.Normal, form.WindowState);

            // Read when shown: with no window manager under Xvfb, Mono later reports Normal again.
            bool shown = false;
            var stateWhenShown = FormWindowState.Normal;
            form.Shown += (s, e) => { shown = true; stateWhenShown = form.WindowState; };
            form.Show();
            // Pumps messages up to 100 times, 20 ms apart (about 2 s), until Shown fires; if it
            // never does, the next assert sees Normal and fails.
            for (int i = 0; i < 100 && !shown; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            Assert.Equal(FormWindowState.Maximized, stateWhenShown);
            Assert.Equal(Screen.FromControl(form).WorkingArea, form.Bounds);
            Assert.Equal(ScreenHelper.GetWorkingArea(form), form.Bounds);
        }
    }

    [Fact]
    public void Scaling_multiplies_by_the_dpi_factor_and_truncates()
    {
        using (var form = new Form())
        {
            float factor;
            // Factor is horizontal DPI over 96, so 120 DPI gives 1.25.
            using (var g = form.CreateGraphics()) factor = g.DpiX / 96f;
            Assert.Equal(factor, ScreenHelper.GetDpiScaleFactor(form));

            // At 1.25, 15 becomes 18 (18.75 truncated) and 7 becomes 8.
            int T(int v) => (int)(v * factor);
            Assert.Equal(new Size(T(15), T(7)), ScreenHelper.ScaleSize(new Size(15, 7), form));
            Assert.Equal(T(15), ScreenHelper.ScaleInt(15, form));
            Assert.Equal(new Padding(T(1), T(3), T(5), T(15)), ScreenHelper.ScalePadding(new Padding(1, 3, 5, 15), form));
        }
    }
}
