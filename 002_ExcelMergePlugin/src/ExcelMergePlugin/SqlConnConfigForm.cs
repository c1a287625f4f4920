/*
 * Dialog for managing stored database connections. A list shows each entry from SqlConnStore, and
 * buttons create, edit, delete or mark one as default. Every change goes through SqlConnStore and
 * is followed by Reload, which rebuilds the list from a fresh Load so the shown entries follow the
 * store. Editing happens in a modal SqlConnEditForm whose Result is saved only when that dialog
 * returns OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ExcelMergePlugin
{
    internal class SqlConnConfigForm : Form
    {
        private ListBox _list;
        private Button _btnAdd, _btnEdit, _btnDelete, _btnSetDefault;

        public SqlConnConfigForm()
        {
            Initialize();
            Reload();
        }

        private void Initialize()
        {
            Text = "数据库连接配置"; StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(560, 420); Font = new Font("微软雅黑", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;

            _list = new ListBox { Location = new Point(12, 12), Size = new Size(430, 330) };

            _btnAdd = new Button { Text = "新建", Location = new Point(450, 12), Width = 90, Height = 28 };
            _btnEdit = new Button { Text = "编辑", Location = new Point(450, 44), Width = 90, Height = 28 };
            _btnDelete = new Button { Text = "删除", Location = new Point(450, 76), Width = 90, Height = 28 };
            _btnSetDefault = new Button { Text = "设为默认", Location = new Point(450, 108), Width = 90, Height = 28 };

            var btnClose = new Button { Text = "关闭", Location = new Point(450, 320), Width = 90, Height = 28, DialogResult = DialogResult.OK };

            _btnAdd.Click += (s, e) => { EditNew(); };
            _btnEdit.Click += (s, e) => { EditExisting(); };
            _btnDelete.Click += (s, e) => { DeleteSelected(); };
            _btnSetDefault.Click += (s, e) => { SetDefault(); };
            _list.DoubleClick += (s, e) => EditExisting();

            Controls.AddRange(new Control[] { _list, _btnAdd, _btnEdit, _btnDelete, _btnSetDefault, btnClose });
            AcceptButton = btnClose; CancelButton = btnClose;
            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Clears and refills the list on every call, wrapping each stored connection in a
        /// ConnItem, so any current selection is lost after each change.
        /// </summary>
        private void Reload()
        {
            _list.Items.Clear();
            var conns = SqlConnStore.Load();
            foreach (var c in conns)
                _list.Items.Add(new ConnItem { Info = c });
            _list.DisplayMember = "Display";
        }

        /// <summary>
        /// List entry that keeps the stored SqlConnInfo for the edit, delete and default actions,
        /// and shows the name, the database type label and a marker when IsDefault is set.
        /// </summary>
        private class ConnItem { public SqlConnInfo Info; public string Display => Info.Name + "  [" + SqlDbFactory.DisplayName(Info.DbType) + "]" + (Info.IsDefault ? "  (默认)" : ""); }

        private void EditNew()
        {
            using (var f = new SqlConnEditForm())
            {
                if (f.ShowDialog() == DialogResult.OK)
                {
                    SqlConnStore.AddOrUpdate(f.Result);
                    Reload();
                }
            }
        }

        /// <summary>
        /// Does nothing when no entry is selected, which also covers a double-click that lands on
        /// empty list space.
        /// </summary>
        private void EditExisting()
        {
            if (_list.SelectedItem is ConnItem item)
            {
                using (var f = new SqlConnEditForm(item.Info))
                {
                    if (f.ShowDialog() == DialogResult.OK)
                    {
                        SqlConnStore.AddOrUpdate(f.Result);
                        Reload();
                    }
                }
            }
        }

        private void DeleteSelected()
        {
            if (!(_list.SelectedItem is ConnItem item)) return;
            // Deletion goes ahead only after a Yes answer, and it removes the entry by Id rather
            // than by name.
            if (MessageBox.Show("确定删除连接 '" + item.Info.Name + "'？", "确认", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            SqlConnStore.Remove(item.Info.Id);
            Reload();
        }

        private void SetDefault()
        {
            var selected = _list.SelectedItem as ConnItem;
            if (selected == null) return;
            // Load all, clear defaults, mark selected
            var all = SqlConnStore.Load();
            // Sets IsDefault to true on the entry whose Id matches the selection and false on
            // every other loaded entry, before Save and the list rebuild.
            all.ForEach(x => x.IsDefault = x.Id == selected.Info.Id);
            SqlConnStore.Save();
            Reload();
        }
    }
}
