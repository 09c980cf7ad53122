/*
 * Drives MainForm through its private controls, reached by reflection. It types an address, clicks
 * connect against a StandIn PLC and waits for the log line. It then checks that a new MainForm
 * shows the same IP, port and area row count.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using zenrelin.SiemensSearcher;
using Xunit;

namespace SiemensSearcher.Tests
{
    public class MainFormTests
    {
        internal static T Field<T>(MainForm form, string name)
        {
            // GetField returns null for a wrong name, so a misspelt field fails here with a
            // NullReferenceException rather than a clear message.
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>Pumps the window's messages until the log pane holds the text or five seconds pass.</summary>
        internal static string WaitForLog(MainForm form, string text)
        {
            LogView log = Field<LogView>(form, "_log");
            DateTime until = DateTime.Now.AddSeconds(5);
            while (!log.GetAllText().Contains(text) && DateTime.Now < until) Application.DoEvents();
            // The text is returned even on timeout, so the caller's Contains assertion shows what
            // was logged.
            return log.GetAllText();
        }

        [Fact]
        public void ConnectButtonLogsSuccessAndTypedSettingsComeBackAfterRestart()
        {
            var standIn = StandIn.Start();
            int port = standIn.Port, rows;
            using (var form = new MainForm())
            {
                form.Show();
                Field<TextBox>(form, "_txtIp").Text = "127.0.0.1";
                Field<NumericUpDown>(form, "_numPort").Value = port;
                Field<Button>(form, "_btnConnect").PerformClick();
                Assert.Contains("连接成功", WaitForLog(form, "连接成功"));
                // The row count is taken after connecting, so whatever the form holds at that
                // point is what the second instance must reproduce.
                rows = ((IList)Field<DataGridView>(form, "_gridAreas").DataSource).Count;
                form.Close();
            }
            standIn.Stop();
            // This instance is never shown or connected; its fields must already hold the values
            // typed into the first form.
            using (var again = new MainForm())
            {
                Assert.Equal("127.0.0.1", Field<TextBox>(again, "_txtIp").Text);
                Assert.Equal(port, (int)Field<NumericUpDown>(again, "_numPort").Value);
                // The saved area rows come back instead of being added to the three defaults.
                Assert.Equal(rows, ((IList)Field<DataGridView>(again, "_gridAreas").DataSource).Count);
            }
        }
    }
}
