/*
 * The main window. It loads the user's settings into its controls, keeps one Plc built on those
 * settings, and hands every log line of the program to the LogView pane at the bottom. The
 * connection bar at the top holds the CPU type, IP, port, rack, slot and timeout, the connect
 * button and the About button. Closing the window writes the controls back into the settings and
 * saves them. All controls are built in code by InitializeComponent.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using zenrelin.s7netplus;

namespace zenrelin.SiemensSearcher
{
    internal sealed class MainForm : Form
    {
        private readonly UserSettings _settings;
        private readonly Plc _plc;
        private FlowLayoutPanel _pnlConn;
        private ComboBox _cboCpu;
        private TextBox _txtIp;
        private NumericUpDown _numPort;
        private NumericUpDown _numRack;
        private NumericUpDown _numSlot;
        private NumericUpDown _numTimeout;
        private Button _btnConnect;
        private Button _btnAbout;
        private TabControl _tabs;
        private TabPage _pageSearch;
        private TabPage _pageComm;
        private Panel _pnlLog;
        private FlowLayoutPanel _pnlLogBar;
        private Button _btnClearLog;
        private LogView _log;

        public MainForm()
        {
            this.InitializeComponent();
            this._settings = SettingsStore.Load();
            // The Plc reads _settings at every connect, so the controls are copied into it first.
            this._plc = new Plc(this._settings);
            this.LoadSettings();
        }

        /// <summary>Adds one line to the log pane; safe from any thread.</summary>
        public void Log(string text)
        {
            if (!this._log.IsDisposed) this._log.Append(text);
        }

        private void LoadSettings()
        {
            UserSettings s = this._settings;
            this._cboCpu.SelectedItem = Enum.IsDefined(typeof(CpuType), s.Cpu ?? "") ? s.Cpu : CpuType.S71200.ToString();
            this._txtIp.Text = s.Ip;
            this._numPort.Value = Clamp(this._numPort, s.Port);
            this._numRack.Value = Clamp(this._numRack, s.Rack);
            this._numSlot.Value = Clamp(this._numSlot, s.Slot);
            this._numTimeout.Value = Clamp(this._numTimeout, s.Timeout);
        }

        private void SaveControls()
        {
            UserSettings s = this._settings;
            s.Cpu = (string)this._cboCpu.SelectedItem;
            s.Ip = this._txtIp.Text.Trim();
            s.Port = (int)this._numPort.Value;
            s.Rack = (int)this._numRack.Value;
            s.Slot = (int)this._numSlot.Value;
            s.Timeout = (int)this._numTimeout.Value;
        }

        private static decimal Clamp(NumericUpDown box, decimal value)
        {
            return Math.Max(box.Minimum, Math.Min(box.Maximum, value));
        }

        private void _btnConnect_Click(object sender, EventArgs e)
        {
            this.SaveControls();
            string endpoint = this._settings.Ip + ":" + this._settings.Port;
            this.Log("正在连接 " + endpoint + "（机架 " + this._settings.Rack + "，插槽 " + this._settings.Slot + "）…");
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error;
                if (this._plc.TryEnsureConnected(out error)) this.Log("连接成功：" + endpoint);
                else this.Log("连接失败：" + error);
            });
        }

        private void _btnAbout_Click(object sender, EventArgs e)
        {
            using (AboutDialog dialog = new AboutDialog())
            {
                dialog.ShowDialog(this);
            }
        }

        private void _btnClearLog_Click(object sender, EventArgs e)
        {
            this._log.ClearAll();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            this.SaveControls();
            SettingsStore.Save(this._settings);
            base.OnFormClosing(e);
        }

        private static Label NewLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(8, 9, 2, 0), ForeColor = UiStyle.Text };
        }

        private static NumericUpDown NewNumber(int min, int max, int width)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, Width = width, Margin = new Padding(0, 5, 0, 0) };
        }

        private static Button NewButton(string text, EventHandler click)
        {
            Button b = new Button
            {
                Text = text,
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = UiStyle.CardSoft,
                Margin = new Padding(8, 3, 0, 0)
            };
            b.FlatAppearance.BorderColor = UiStyle.Border;
            b.Click += click;
            return b;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // _pnlConn — 连接参数
            // 
            this._pnlConn = new FlowLayoutPanel();
            this._pnlConn.Dock = DockStyle.Top;
            this._pnlConn.Height = 40;
            this._pnlConn.BackColor = UiStyle.Toolbar;
            this._pnlConn.Padding = new Padding(4);
            this._pnlConn.Paint += new PaintEventHandler(UiStyle.DrawBottomBorder);
            this._cboCpu = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Margin = new Padding(0, 5, 0, 0) };
            this._cboCpu.Items.AddRange(Enum.GetNames(typeof(CpuType)));
            this._txtIp = new TextBox { Width = 120, Margin = new Padding(0, 5, 0, 0) };
            this._numPort = NewNumber(1, 65535, 70);
            this._numRack = NewNumber(0, 7, 45);
            this._numSlot = NewNumber(0, 31, 45);
            this._numTimeout = NewNumber(100, 60000, 70);
            this._btnConnect = NewButton("连接", this._btnConnect_Click);
            this._btnConnect.Name = "_btnConnect";
            this._btnAbout = NewButton("关于", this._btnAbout_Click);
            this._pnlConn.Controls.AddRange(new Control[]
            {
                NewLabel("CPU"), this._cboCpu, NewLabel("IP"), this._txtIp, NewLabel("端口"), this._numPort,
                NewLabel("机架"), this._numRack, NewLabel("插槽"), this._numSlot, NewLabel("超时(ms)"), this._numTimeout,
                this._btnConnect, this._btnAbout
            });
            // 
            // _tabs — 搜索页与通讯页
            // 
            this._tabs = new TabControl();
            this._tabs.Dock = DockStyle.Fill;
            this._pageSearch = new TabPage("搜索") { BackColor = UiStyle.Card };
            this._pageComm = new TabPage("通讯") { BackColor = UiStyle.Card };
            this._tabs.TabPages.Add(this._pageSearch);
            this._tabs.TabPages.Add(this._pageComm);
            // 
            // _pnlLog — 日志面板
            // 
            this._pnlLog = new Panel();
            this._pnlLog.Dock = DockStyle.Bottom;
            this._pnlLog.Height = 200;
            this._pnlLogBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32, BackColor = UiStyle.Toolbar };
            this._pnlLogBar.Paint += new PaintEventHandler(UiStyle.DrawTopBorder);
            this._btnClearLog = NewButton("清空日志", this._btnClearLog_Click);
            this._pnlLogBar.Controls.Add(NewLabel("日志（右键复制）"));
            this._pnlLogBar.Controls.Add(this._btnClearLog);
            this._log = new LogView();
            this._log.Dock = DockStyle.Fill;
            this._pnlLog.Controls.Add(this._log);
            this._pnlLog.Controls.Add(this._pnlLogBar);
            // 
            // MainForm
            // 
            this.BackColor = UiStyle.Page;
            this.Font = UiStyle.Normal;
            this.ClientSize = new Size(1180, 760);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Controls.Add(this._tabs);
            this.Controls.Add(this._pnlLog);
            this.Controls.Add(this._pnlConn);
            this.Name = "MainForm";
            this.Text = AppInfo.WindowTitle;
            this.ResumeLayout(false);
        }
    }
}
