/*
 * Holds the light-theme colours and fonts the program shares, as static read-only fields, plus
 * helpers that turn on double buffering and paint one-pixel borders. The three Draw helpers have
 * the PaintEventHandler shape, so they can be attached directly to a control's Paint event. Each
 * casts the sender to Control and draws with its own light grey pen rather than the Border field.
 * The colours and fonts are built once, when the class is first used, and every caller then shares
 * them.
 */
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.SiemensSearcher
{
    /// <summary>
    /// Win11 / WinUI 3 的视觉常量。所有页面和服务都引用这里的颜色和字体，
    /// 确保整体风格一致。
    /// </summary>
    internal static class UiStyle
    {
        // ---------------------------------------------------------------
        //  颜色（Windows 11 浅色主题）
        // ---------------------------------------------------------------
        // 页面底色——近白灰
        public static readonly Color Page = Color.FromArgb(245, 246, 248);
        // 卡片底色
        public static readonly Color Card = Color.White;
        // 带背景的面板底色
        public static readonly Color CardSoft = Color.FromArgb(247, 249, 252);
        // 主色——蓝
        public static readonly Color Primary = Color.FromArgb(42, 108, 178);
        public static readonly Color PrimaryLight = Color.FromArgb(232, 241, 252);
        // 成功——绿
        public static readonly Color Success = Color.FromArgb(38, 145, 100);
        // 危险——红
        public static readonly Color Danger = Color.FromArgb(190, 55, 50);
        // 警告——黄
        public static readonly Color Warning = Color.FromArgb(196, 138, 30);
        // 工具栏底色
        public static readonly Color Toolbar = Color.FromArgb(247, 249, 252);
        // 网格表头底色
        public static readonly Color GridHeader = Color.FromArgb(240, 244, 249);
        public static readonly Color GridAlt = Color.FromArgb(251, 252, 254);
        public static readonly Color GridLine = Color.FromArgb(232, 236, 242);

        // ---------------------------------------------------------------
        //  字体
        // ---------------------------------------------------------------
        public static readonly Font Normal = new Font("微软雅黑", 9F);
        /// <summary>
        /// Font objects are disposable but are shared here by every caller, so no control or form
        /// should dispose them.
        /// </summary>
        public static readonly Font Bold = new Font("微软雅黑", 9F, FontStyle.Bold);
        public static readonly Font Small = new Font("微软雅黑", 8.5F);

        // ---------------------------------------------------------------
        //  文字颜色
        // ---------------------------------------------------------------
        public static readonly Color Text = Color.FromArgb(38, 46, 58);
        public static readonly Color Muted = Color.FromArgb(110, 120, 135);
        /// <summary>
        /// The About dialog's flat buttons use it as their border colour.
        /// </summary>
        public static readonly Color Border = Color.FromArgb(220, 226, 234);

        // ---------------------------------------------------------------
        //  工具方法
        // ---------------------------------------------------------------
        public static void EnableDoubleBuffer(Control control, bool enable)
        {
            // WinForms 双缓冲
            typeof(Control)
                .GetProperty("DoubleBuffered",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)
                .SetValue(control, enable, null);
        }

        /// <summary>
        /// 给卡片内侧画一条柔和的边框线。
        /// </summary>
        public static void DrawCardBorder(object sender, PaintEventArgs e)
        {
            // The cast throws if sender is not a Control, so this should only be attached to a
            // control's Paint event.
            Control ctrl = (Control)sender;
            using (Pen pen = new Pen(Color.FromArgb(230, 233, 240), 1F))
            {
                // Width and height are reduced by one because a one-pixel pen draws the right and
                // bottom edges at x+width and y+height. For a 499 by 64 panel the outline covers
                // columns 0 to 498 and rows 0 to 63, which keeps it inside the client area.
                Rectangle r = new Rectangle(0, 0, ctrl.Width - 1, ctrl.Height - 1);
                e.Graphics.DrawRectangle(pen, r);
            }
        }

        /// <summary>
        /// 给控件底部画一条柔和的分隔线。
        /// </summary>
        public static void DrawBottomBorder(object sender, PaintEventArgs e)
        {
            Control ctrl = (Control)sender;
            using (Pen pen = new Pen(Color.FromArgb(230, 233, 240), 1F))
            {
                // Row Height - 1 is the last visible pixel row, and the line runs across the full
                // width.
                e.Graphics.DrawLine(pen, 0, ctrl.Height - 1, ctrl.Width, ctrl.Height - 1);
            }
        }

        public static void DrawTopBorder(object sender, PaintEventArgs e)
        {
            Control ctrl = (Control)sender;
            using (Pen pen = new Pen(Color.FromArgb(230, 233, 240), 1F))
            {
                // Row 0 is the top edge, mirroring DrawBottomBorder.
                e.Graphics.DrawLine(pen, 0, 0, ctrl.Width, 0);
            }
        }
    }
}
