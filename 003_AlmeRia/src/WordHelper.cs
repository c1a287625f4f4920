/*
 * Static helpers give the add-in access to Word and to small modal prompts. Properties read the
 * active document, selection and window handle from Ribbon.WordApp and turn any exception into
 * null. Info and Error parent their message boxes to Word's active window through a small
 * IWin32Window wrapper, falling back to the process main window. The remaining methods wrap
 * standard file, folder and text-input dialogs that return null on cancel, plus COM release and
 * lookup of the table under the selection.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using Word = Microsoft.Office.Interop.Word;

namespace AlmeRia
{
    /// <summary>Word操作辅助类</summary>
    internal static class WordHelper
    {
        /// <summary>获取当前活动文档</summary>
        public static Word.Document ActiveDoc
        {
            get
            {
                // Any COM failure, such as no document being open, comes back as null, so callers
                // must check before use.
                try { return Ribbon.WordApp.ActiveDocument; }
                catch { return null; }
            }
        }

        /// <summary>获取当前选区</summary>
        public static Word.Selection Selection
        {
            get
            {
                try { return Ribbon.WordApp.Selection; }
                catch { return null; }
            }
        }

        /// <summary>
        /// 以 Word 主窗口句柄作为消息框的所有者窗体。
        /// </summary>
        private sealed class WordOwnerWindow : IWin32Window
        {
            /// <summary>
            /// Holds a raw window handle so a handle taken from Word can be passed where WinForms
            /// expects an IWin32Window.
            /// </summary>
            private readonly IntPtr _h;
            public WordOwnerWindow(IntPtr h) { _h = h; }
            public IntPtr Handle { get { return _h; } }
        }

        private static IWin32Window WordOwner
        {
            get
            {
                // Hwnd arrives as an int from the COM window and is wrapped in an IntPtr. If that
                // throws, the process main window is tried; if both fail the owner is null and the
                // box is shown unowned.
                try { return new WordOwnerWindow(new IntPtr(Ribbon.WordApp.ActiveWindow.Hwnd)); }
                catch
                {
                    // 回退 MainWindowHandle，失败则返回 null
                    try { return new WordOwnerWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle); }
                    catch { return null; }
                }
            }
        }

        public static void Info(string msg)
        {
            // MessageBox.Show(IWin32Window,...) 重载需 IWin32Window 类型所有者窗体
            try { InputSynth.EnsureHostForeground(); } catch { /* 失败不阻塞弹窗 */ }
            // EnsureHostForeground runs first with its errors ignored, so a failure there never
            // stops the message from appearing.
            MessageBox.Show(WordOwner, msg, "DZY办公方舟", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Error(string msg)
        {
            // MessageBox.Show(IWin32Window,...) 需 IWin32Window 类型所有者窗体，Word.Window 是 COM 对象不满足
            try { InputSynth.EnsureHostForeground(); } catch { /* 失败不阻塞弹窗 */ }
            MessageBox.Show(WordOwner, msg, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static bool Confirm(string msg)
        {
            // Unlike Info and Error, no owner window is passed here; only a Yes answer returns
            // true.
            return MessageBox.Show(msg, "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>输入框</summary>
        public static string Input(string prompt, string title = "DZY办公方舟", string defaultValue = "")
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.ClientSize = new Size(360, 120);
                f.Font = new Font("Microsoft YaHei UI", 9F);

                Label lbl = new Label { Text = prompt, Left = 15, Top = 15, Width = 330 };
                TextBox txt = new TextBox { Left = 15, Top = 42, Width = 330, Text = defaultValue };
                Button btnOK = new Button { Text = "确定", Left = 155, Top = 75, Width = 80, DialogResult = DialogResult.OK };
                Button btnCancel = new Button { Text = "取消", Left = 245, Top = 75, Width = 80, DialogResult = DialogResult.Cancel };

                f.Controls.AddRange(new Control[] { lbl, txt, btnOK, btnCancel });
                f.AcceptButton = btnOK;
                f.CancelButton = btnCancel;

                // OK returns the text even when empty, while cancel or closing returns null, so
                // callers can tell an empty entry from a cancel.
                return f.ShowDialog() == DialogResult.OK ? txt.Text : null;
            }
        }

        /// <summary>选择文件夹</summary>
        public static string SelectFolder(string description = "选择文件夹")
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = description, ShowNewFolderButton = true })
                return dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedPath : null;
        }

        /// <summary>选择文件</summary>
        public static string SelectFile(string filter = "所有文件|*.*", string title = "选择文件")
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = filter, Title = title })
                return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
        }

        /// <summary>多选文件</summary>
        public static string[] SelectFiles(string filter = "所有文件|*.*", string title = "选择文件")
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = filter, Title = title, Multiselect = true })
                return dlg.ShowDialog() == DialogResult.OK ? dlg.FileNames : null;
        }

        /// <summary>保存文件</summary>
        public static string SaveFile(string filter = "所有文件|*.*", string title = "保存为", string fileName = "")
        {
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = filter, Title = title, FileName = fileName })
                return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
        }

        /// <summary>释放COM对象</summary>
        public static void ReleaseCom(object obj)
        {
            // Null and non-COM objects are ignored, and release errors are swallowed so cleanup
            // never throws.
            if (obj != null && Marshal.IsComObject(obj))
            {
                try { Marshal.ReleaseComObject(obj); }
                catch { }
            }
        }

        /// <summary>获取选区所在表格</summary>
        public static Word.Table GetSelectedTable()
        {
            Word.Selection sel = Selection;
            if (sel == null) return null;

            try
            {
                // Word collections are 1-based, so index 1 is the first table touching the
                // selection.
                if (sel.Tables.Count > 0)
                    return sel.Tables[1];
            }
            catch { }

            // Null covers no selection, no table, and a COM error while reading the tables.
            return null;
        }
    }
}
