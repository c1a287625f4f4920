/*
 * Part of ContractSystemForm: it holds the form's contract colour palette, a navigation-node
 * model, and two panel builders for generating or wiping sample contract data through
 * ContractDatabaseService.Instance. Each panel has a white rounded card with a 5-pixel coloured
 * stripe down its left edge, drawn by RoundedRect. Generation runs on a background thread and
 * sends its result back to the UI thread with BeginInvoke. Clearing runs on the UI thread after
 * two confirmations. Either action, on success, returns the form to the "dashboard" view through
 * ActivateNav.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using JXCSystem.ERPSystem.合同管理系统.Services;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Controls;

namespace JXCSystem.ERPSystem.合同管理系统.Forms
{
    public partial class ContractSystemForm : Form
    {
        /// <summary>
        /// ContractPrimary is the colour for the generate panel's title text and left stripe.
        /// </summary>
        private static readonly Color ContractPrimary = Color.FromArgb(26, 109, 181);
        private static readonly Color ContractPrimaryDark = Color.FromArgb(21, 89, 148);
        private static readonly Color ContractPrimaryLight = Color.FromArgb(245, 247, 250);
        private static readonly Color ContractAccent = Color.FromArgb(26, 109, 181);
        private static readonly Color ContractBgSidebar = Color.FromArgb(33, 48, 73);
        private static readonly Color ContractBgHeader = Color.FromArgb(255, 255, 255);
        private static readonly Color ContractTextLight = Color.FromArgb(180, 190, 200);

        /// <summary>
        /// One navigation entry: its text, a string tag, its kind, its expanded state, its child
        /// nodes and the controls tied to it.
        /// </summary>
        private class NavNode
        {
            public string Text { get; set; }
            public string Tag { get; set; }
            public NavItemType Type { get; set; }
            public bool Expanded { get; set; }
            public List<NavNode> Children { get; set; }
            public Control Control { get; set; }
            public Control HeaderControl { get; set; }
        }

        /// <summary>
        /// The three kinds of navigation entry a NavNode can have.
        /// </summary>
        private enum NavItemType
        {
            GroupHeader,
            Child,
            Action
        }

        #region 模拟数据功能

        /// <summary>
        /// 构建生成模拟数据面板
        /// </summary>
        private Panel BuildGenerateSimDataPanel()
        {
            // Outer container that fills its host; the 30-pixel padding keeps the top-docked card
            // away from the edges.
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeColors.BgMain,
                Padding = new Padding(30)
            };

            // The card has a fixed height of 420. Its children use absolute positions, so the
            // button's bottom edge (330 + 45 = 375) must stay under this height.
            Panel infoPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 420,
                BackColor = Color.White,
                Margin = new Padding(0, 15, 0, 0)
            };
            // The path uses Width-1 and Height-1 so the 1-pixel border stays inside the client
            // area. The stripe is painted after the rounded fill so it covers the card's left
            // edge.
            infoPanel.Paint += delegate (object s, PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Rectangle rect = new Rectangle(0, 0, infoPanel.Width - 1, infoPanel.Height - 1);
                // Radius 8; the using block disposes the GraphicsPath that RoundedRect returns.
                using (System.Drawing.Drawing2D.GraphicsPath path = RoundedRect(rect, 8))
                {
                    using (SolidBrush br = new SolidBrush(Color.White))
                    {
                        graphics.FillPath(br, path);
                        using (Pen pen = new Pen(ThemeColors.BorderLight))
                        {
                            graphics.DrawPath(pen, path);
                        }
                    }
                }
                using (SolidBrush accent = new SolidBrush(ContractPrimary))
                {
                    graphics.FillRectangle(accent, 0, 0, 5, infoPanel.Height);
                }
            };
            panel.Controls.Add(infoPanel);

            Label lblTitle = new Label
            {
                Text = "📊 模拟数据生成",
                Font = new Font("微软雅黑", 14F, FontStyle.Bold),
                ForeColor = ContractPrimary,
                Location = new Point(25, 20),
                AutoSize = true
            };
            infoPanel.Controls.Add(lblTitle);

            // AutoSize is off, so the text wraps inside a fixed 740x260 box. That box ends at
            // y=315, above the button at y=330.
            Label lblInfo = new Label
            {
                Text = "点击下方按钮将生成1000条合同模拟数据，覆盖所有功能模块：\n\n" +
                       "  📋 合作方管理：12个客户、供应商\n" +
                       "  📝 合同列表：1000条不同类型合同（采购、销售、服务、租赁、工程、合作）\n" +
                       "  📄 合同条款：每条合同3-5个条款明细\n" +
                       "  💰 收付款计划：每条合同2-4期收付款计划\n" +
                       "  💳 收付款记录：已完成计划的收付款记录\n" +
                       "  🧾 发票管理：约50%合同关联发票\n" +
                       "  ✅ 审批管理：非草稿合同的审批记录\n" +
                       "  📝 变更记录：约20%合同的变更记录\n" +
                       "  📦 合同归档：已完成/已终止合同的归档记录\n" +
                       "  📋 操作日志：所有合同的操作记录",
                Font = new Font("微软雅黑", 10F),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(25, 55),
                Size = new Size(740, 260),
                AutoSize = false
            };
            infoPanel.Controls.Add(lblInfo);

            // Placed by absolute Location inside the card, below the info label.
            ModernButton btnGenerate = new ModernButton
            {
                Text = "🚀 开始生成模拟数据",
                Style = ModernButton.ButtonStyle.Success,
                Size = new Size(220, 45),
                Font = new Font("微软雅黑", 11F, FontStyle.Bold),
                Location = new Point(25, 330)
            };
            // The button is disabled and relabelled before any work starts, so a second click
            // cannot start another run. DoEvents lets the new label paint before the thread is
            // created.
            btnGenerate.Click += delegate (object s, EventArgs e)
            {
                try
                {
                    btnGenerate.Enabled = false;
                    btnGenerate.Text = "⏳ 正在生成...";
                    Application.DoEvents();

                    // GenerateSimulatedData runs on a separate thread, so the form keeps handling
                    // messages during a long generation.
                    Thread thread = new Thread(delegate ()
                    {
                        try
                        {
                            ContractDatabaseService.Instance.GenerateSimulatedData();
                            try
                            {
                                // Control properties and MessageBox must be touched on the UI
                                // thread, so success handling goes through BeginInvoke. If
                                // BeginInvoke throws, for example because the form's handle is
                                // gone, the empty catch drops the notification.
                                this.BeginInvoke(new Action(delegate ()
                                {
                                    btnGenerate.Enabled = true;
                                    btnGenerate.Text = "🚀 开始生成模拟数据";
                                    MessageBox.Show("模拟数据生成成功！\n\n已生成1000条合同及相关数据，涵盖所有功能模块。", "生成成功", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                    ActivateNav("dashboard");
                                }));
                            }
                            catch
                            {
                            }
                        }
                        catch (Exception ex)
                        {
                            // Joins the outer and inner messages. For example, "A" with an inner
                            // "B" becomes "A\n\n详细：B".
                            string errMsg = ex.Message;
                            if (ex.InnerException != null)
                            {
                                errMsg += "\n\n详细：" + ex.InnerException.Message;
                            }
                            try
                            {
                                // The error path also restores the button and shows the message on
                                // the UI thread.
                                this.BeginInvoke(new Action(delegate ()
                                {
                                    btnGenerate.Enabled = true;
                                    btnGenerate.Text = "🚀 开始生成模拟数据";
                                    MessageBox.Show("生成失败：" + errMsg, "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                }));
                            }
                            catch
                            {
                                // This runs only when BeginInvoke failed. The message box is then
                                // shown from the worker thread, and the button is not reset.
                                MessageBox.Show("生成失败：" + errMsg, "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                        }
                    });
                    // As a background thread, it does not keep the process alive once the
                    // foreground threads end.
                    thread.IsBackground = true;
                    thread.Start();
                }
                catch (Exception ex)
                {
                    // Reached only if creating or starting the thread throws. Errors inside the
                    // worker are handled by its own catch blocks.
                    btnGenerate.Enabled = true;
                    btnGenerate.Text = "🚀 开始生成模拟数据";
                    MessageBox.Show("生成失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            };
            infoPanel.Controls.Add(btnGenerate);

            return panel;
        }

        /// <summary>
        /// 构建清除模拟数据面板
        /// </summary>
        private Panel BuildClearSimDataPanel()
        {
            // Built the same way as the generate panel, with a taller 480-pixel card and red in
            // place of ContractPrimary.
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeColors.BgMain,
                Padding = new Padding(30)
            };

            Panel infoPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 480,
                BackColor = Color.White,
                Margin = new Padding(0, 20, 0, 0)
            };
            infoPanel.Paint += delegate (object s, PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Rectangle rect = new Rectangle(0, 0, infoPanel.Width - 1, infoPanel.Height - 1);
                using (System.Drawing.Drawing2D.GraphicsPath path = RoundedRect(rect, 8))
                {
                    using (SolidBrush br = new SolidBrush(Color.White))
                    {
                        graphics.FillPath(br, path);
                        using (Pen pen = new Pen(ThemeColors.BorderLight))
                        {
                            graphics.DrawPath(pen, path);
                        }
                    }
                }
                // The stripe uses the same red as the title, so this card's accent differs from
                // the generate card's blue.
                using (SolidBrush accent = new SolidBrush(Color.FromArgb(239, 68, 68)))
                {
                    graphics.FillRectangle(accent, 0, 0, 5, infoPanel.Height);
                }
            };
            panel.Controls.Add(infoPanel);

            Label lblTitle = new Label
            {
                Text = "🗑 清除模拟数据",
                Font = new Font("微软雅黑", 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(239, 68, 68),
                Location = new Point(30, 25),
                AutoSize = true
            };
            infoPanel.Controls.Add(lblTitle);

            // Fixed 720x280 box with wrapping text. It ends at y=350, above the button at y=380.
            Label lblInfo = new Label
            {
                Text = "⚠ 警告：此操作将清除所有合同相关数据，包括：\n\n" +
                       "  📝 所有合同记录及条款明细\n" +
                       "  💰 所有收付款计划和记录\n" +
                       "  🧾 所有发票记录\n" +
                       "  ✅ 所有审批记录\n" +
                       "  📝 所有变更记录\n" +
                       "  📦 所有归档记录\n" +
                       "  📋 所有操作日志\n" +
                       "  🏢 所有合作方信息\n\n" +
                       "此操作不可恢复，请谨慎操作！\n" +
                       "建议在清除前先备份数据。",
                Font = new Font("微软雅黑", 10F),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(30, 70),
                Size = new Size(720, 280),
                AutoSize = false
            };
            infoPanel.Controls.Add(lblInfo);

            // The button's bottom edge is 380 + 50 = 430, inside the 480-pixel card.
            ModernButton btnClear = new ModernButton
            {
                Text = "🗑 确认清除所有数据",
                Style = ModernButton.ButtonStyle.Danger,
                Size = new Size(240, 50),
                Font = new Font("微软雅黑", 11F, FontStyle.Bold),
                Location = new Point(30, 380)
            };
            // Two nested Yes/No dialogs guard the delete. ClearSimulatedData is called only if
            // both are answered Yes; any No returns without changing anything.
            btnClear.Click += delegate (object s, EventArgs e)
            {
                if (MessageBox.Show("确定要清除所有模拟数据吗？\n\n此操作将删除所有合同、合作方、收付款、发票、审批、变更、归档等数据。\n操作不可恢复！",
                    "二次确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    if (MessageBox.Show("最后确认：真的要删除所有数据吗？",
                        "最终确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        try
                        {
                            // Runs on the UI thread, so the form does not respond until it
                            // returns. On an exception the failure message is shown and the
                            // current view is kept.
                            ContractDatabaseService.Instance.ClearSimulatedData();
                            MessageBox.Show("所有模拟数据已清除！\n\n系统已恢复到初始状态，仅保留了用户账号和合同分类。",
                                "清除成功", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            // Only reached after a successful clear, so the dashboard is reloaded
                            // against the emptied data.
                            ActivateNav("dashboard");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("清除失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                    }
                }
            };
            infoPanel.Controls.Add(btnClear);

            return panel;
        }

        #endregion
    }
}
