/*
 * Checks that LogView paints the selected row where the user can see it. The test reaches the
 * non-public key handler and the private scroll bar by reflection, then renders the control to a
 * bitmap and tests one pixel's colour.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using zenrelin.SiemensSearcher;
using Xunit;

namespace SiemensSearcher.Tests
{
    public class LogViewTests
    {
        /// <summary>
        /// Compared through ToArgb, so only the channel values count.
        /// </summary>
        private static readonly Color Selected = Color.FromArgb(60, 70, 90);

        private static void Key(LogView log, Keys key)
        {
            // OnKeyDown is not public, so it is called by reflection with a plain KeyEventArgs.
            typeof(LogView).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(log, new object[] { new KeyEventArgs(key) });
        }

        /// <summary>The colour painted at x = 120, between the time and the text column.</summary>
        private static Color PixelAt(LogView log, int y)
        {
            using (var bmp = new Bitmap(log.Width, log.Height))
            {
                log.DrawToBitmap(bmp, new Rectangle(0, 0, log.Width, log.Height));
                return bmp.GetPixel(120, y);
            }
        }

        [Fact]
        public void SelectedRowShowsAtTheTopAndTheBarReachesTheLastRow()
        {
            using (var form = new Form { ClientSize = new Size(600, 200) })
            {
                var log = new LogView { Dock = DockStyle.Fill };
                form.Controls.Add(log);
                form.Show();
                // Thirty rows overflow the 200-pixel client height, which gives the scroll bar a
                // range to move through.
                for (int i = 0; i < 30; i++) log.Append("12:00:00 | 第 " + i + " 行");
                var bar = (VScrollBar)typeof(LogView).GetField("_vbar", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(log);

                bar.Value = 0;
                Key(log, Keys.Home);
                // With the bar at the top, Home selects the first row, which must be painted near
                // y = 10.
                Assert.Equal(Selected.ToArgb(), PixelAt(log, 10).ToArgb());

                // The furthest a user can drag the bar.
                bar.Value = bar.Maximum - bar.LargeChange + 1;
                Key(log, Keys.End);
                // End selects the last row, which must be painted near the bottom edge, so the
                // bar's range reaches it.
                Assert.Equal(Selected.ToArgb(), PixelAt(log, log.Height - 10).ToArgb());
            }
        }
    }
}
