/*
 * Shows the About window: a blue header panel with the program name above a white panel that holds
 * the version line, notices and buttons. The constructor builds all controls first, then turns on
 * double buffering for both panels and hooks their Paint events to UiStyle.DrawCardBorder. The
 * close button returns DialogResult.OK and is the accept button, so Enter also closes the dialog.
 * The update button runs UpdateService's check and install; the site button opens a web page, and
 * the change-log button only parses the version text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.SiemensSearcher
{
  /// <summary>应用程序信息 —— 标题栏 |（品牌 + 程序说明）在一块，标题栏下方白底呈现版本、更新、赞赏、研究学习声明。</summary>
  internal sealed class AboutDialog : Form
  {
    /// <summary>
    /// Backing field for RestartRequested.
    /// </summary>
    private bool _restartRequested;
    private IContainer components;
    private Panel _pnlTop;
    private Label _lblName;
    private Panel _pnlBody;
    private Label _lblBodyTitle;
    private Label _aboutStep1;
    private Label _aboutStep2;
    private Label _aboutStep3;
    private Label _aboutStep4;
    private Label _aboutStep5;
    private Label _aboutStep6;
    private Label _aboutStep7;
    private Label _aboutStep8;
    private Button _btnSite;
    private Button _btnClose;
    private Button _btnCheckUpdate;
        private Button _btnChangeLog;

    public AboutDialog()
    {
        // Must run first, because the panel fields stay null until it creates them.
        this.InitializeComponent();
        UiStyle.EnableDoubleBuffer(this._pnlTop, true);
      this._pnlTop.Paint += new PaintEventHandler(this._pnlTop_Paint);
        UiStyle.EnableDoubleBuffer(this._pnlBody, true);
      this._pnlBody.Paint += new PaintEventHandler(this._pnlBody_Paint);
    }

    private void _pnlTop_Paint(object sender, PaintEventArgs e)
    {
      UiStyle.DrawCardBorder(sender, e);
    }

    private void _pnlBody_Paint(object sender, PaintEventArgs e)
    {
      UiStyle.DrawCardBorder(sender, e);
    }

    private void _btnChangeLog_Click(object sender, EventArgs e)
    {
      string oldText = null;
      string localVersion = null;
      try
      {
        string text = this._lblBodyTitle.Text;
        // Null text becomes an empty string, so Split always has input.
        oldText = text == null ? "" : text.Trim();
        string[] source = oldText.Split('v');
        if (source.Length > 1)
        {
          // Takes the piece after the last lower-case 'v', so "Build v1.2" gives "1.2". The
          // current title starts with an upper-case V, so Split yields one piece and localVersion
          // stays null.
          localVersion = source[source.Length - 1];
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine("AboutDialog调用是否自动更新失败:" + oldText + "  " + localVersion + "  " + ex.Message);
      }
    }

    /// <summary>Checks for an update; on a newer package and the user's yes, installs it and closes with RestartRequested set.</summary>
    private void _btnCheckUpdate_Click(object sender, EventArgs e)
    {
      UpdateResult result = UpdateService.Check();
      if (result.Status == UpdateStatus.Failed) { MessageBox.Show(this, "检查更新失败：" + result.Error, this.Text); return; }
      if (result.Status == UpdateStatus.NoPackage) { MessageBox.Show(this, "暂无更新包。", this.Text); return; }
      if (result.Status == UpdateStatus.UpToDate) { MessageBox.Show(this, "已是最新版本 " + AppInfo.VersionText + "。", this.Text); return; }
      if (!result.HasDownload) { MessageBox.Show(this, "发现新版本 V" + result.OnlineVersion + "，但没有安装包。", this.Text); return; }
      if (MessageBox.Show(this, "发现新版本 V" + result.OnlineVersion + "，是否下载更新并重启？", this.Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
      try
      {
        UpdateService.Install(result);
      }
      catch (Exception ex)
      {
        MessageBox.Show(this, "更新失败：" + SearchEngine.ShortMessage(ex), this.Text);
        return;
      }
      this.RestartRequested = true;
      this.DialogResult = DialogResult.OK;
    }

    private void _btnSite_Click(object sender, EventArgs e)
    {
      Process.Start("https://shop.example/Sidemenushow/2");
    }

        public bool RestartRequested
        {
            get
            {
                return this._restartRequested;
            }
            private set
            {
                this._restartRequested = value;
            }
        }

    private void OpenInBrowser(string url, string caption)
    {
      // With the .NET Framework default of shell execute, a URL opens in the default browser.
      Process.Start(new ProcessStartInfo(url));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
          if (this.components != null)
            this.components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
            this._pnlTop = new Panel();
            this._lblName = new Label();
            this._pnlBody = new Panel();
            this._btnCheckUpdate = new Button();
            this._btnChangeLog = new Button();
            this._btnSite = new Button();
            this._btnClose = new Button();
            this._lblBodyTitle = new Label();
            this._aboutStep1 = new Label();
            this._aboutStep2 = new Label();
            this._aboutStep3 = new Label();
            this._aboutStep4 = new Label();
            this._aboutStep5 = new Label();
            this._aboutStep6 = new Label();
            this._aboutStep7 = new Label();
            this._aboutStep8 = new Label();
            this._pnlTop.SuspendLayout();
            this._pnlBody.SuspendLayout();
            this.SuspendLayout();
            // 
            // _pnlTop — 标题栏下方的程序说明块
            // 
            this._pnlTop.BackColor = Color.FromArgb(30, 108, 178);
            this._pnlTop.Controls.Add(this._lblName);
            this._pnlTop.Location = new Point(12, 12);
            this._pnlTop.Margin = new Padding(0);
            this._pnlTop.Name = "_pnlTop";
            this._pnlTop.Size = new Size(499, 64);
            this._pnlTop.TabIndex = 6;
            this._pnlTop.Paint += new PaintEventHandler(this._pnlTop_Paint);
            // 
            // _lblName — 安装名称在标题栏下方
            // 
            this._lblName.AutoSize = true;
            this._lblName.Font = new Font("微软雅黑", 24f, FontStyle.Bold, GraphicsUnit.Point, 0);
            this._lblName.ForeColor = Color.White;
            this._lblName.Location = new Point(34, 15);
            this._lblName.Name = "_lblName";
            this._lblName.Size = new Size(136, 40);
            this._lblName.TabIndex = 0;
            this._lblName.Text = "dordatia";
            // 
            // _pnlBody — 标题下方白底：版本信息、更新链接、赞赏提示与研究学习声明
            // 
            this._pnlBody.BackColor = Color.White;
            this._pnlBody.Controls.Add(this._btnCheckUpdate);
            this._pnlBody.Controls.Add(this._btnChangeLog);
            this._pnlBody.Controls.Add(this._btnSite);
            this._pnlBody.Controls.Add(this._btnClose);
            this._pnlBody.Controls.Add(this._lblBodyTitle);
            this._pnlBody.Controls.Add(this._aboutStep1);
            this._pnlBody.Controls.Add(this._aboutStep2);
            this._pnlBody.Controls.Add(this._aboutStep3);
            this._pnlBody.Controls.Add(this._aboutStep4);
            this._pnlBody.Controls.Add(this._aboutStep5);
            this._pnlBody.Controls.Add(this._aboutStep6);
            this._pnlBody.Controls.Add(this._aboutStep7);
            this._pnlBody.Controls.Add(this._aboutStep8);
            this._pnlBody.Location = new Point(12, 78);
            this._pnlBody.Margin = new Padding(0);
            this._pnlBody.Name = "_pnlBody";
            this._pnlBody.Size = new Size(499, 386);
            this._pnlBody.TabIndex = 0;
            this._pnlBody.Paint += new PaintEventHandler(this._pnlBody_Paint);
            // 
            // _btnSite
            // 
            this._btnSite.Anchor = AnchorStyles.Top;
            this._btnSite.BackColor = Color.FromArgb(247, 249, 252);
            this._btnSite.FlatAppearance.BorderColor = UiStyle.Border;
            this._btnSite.FlatStyle = FlatStyle.Flat;
            this._btnSite.Location = new Point(258, 344);
            this._btnSite.Margin = new Padding(4, 14, 4, 4);
            this._btnSite.Name = "_btnSite";
            this._btnSite.Size = new Size(110, 36);
            this._btnSite.TabIndex = 1;
            this._btnSite.Text = "访问官网";
            this._btnSite.UseVisualStyleBackColor = false;
            this._btnSite.Click += new EventHandler(this._btnSite_Click);
            // 
            // _btnClose
            // 
            this._btnClose.Anchor = AnchorStyles.Top;
            this._btnClose.BackColor = Color.FromArgb(247, 249, 252);
            this._btnClose.DialogResult = DialogResult.OK;
            this._btnClose.FlatAppearance.BorderColor = UiStyle.Border;
            this._btnClose.FlatStyle = FlatStyle.Flat;
            this._btnClose.Location = new Point(376, 344);
            this._btnClose.Margin = new Padding(4, 14, 4, 4);
            this._btnClose.Name = "_btnClose";
            this._btnClose.Size = new Size(110, 36);
            this._btnClose.TabIndex = 2;
            this._btnClose.Text = "关闭";
            this._btnClose.UseVisualStyleBackColor = false;
            // 
            // _lblBodyTitle
            // 
            this._lblBodyTitle.AutoSize = true;
            this._lblBodyTitle.Font = new Font("微软雅黑", 9f);
            this._lblBodyTitle.ForeColor = UiStyle.Text;
            this._lblBodyTitle.Location = new Point(34, 225);
            this._lblBodyTitle.Name = "_lblBodyTitle";
            this._lblBodyTitle.Size = new Size(115, 17);
            this._lblBodyTitle.TabIndex = 9;
            this._lblBodyTitle.Text = "V1.0.0        更新日志";
            // 
            // _aboutStep1
            // 
            this._aboutStep1.AutoSize = true;
            this._aboutStep1.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this._aboutStep1.ForeColor = UiStyle.Text;
            this._aboutStep1.Location = new Point(34, 299);
            this._aboutStep1.Name = "_aboutStep1";
            this._aboutStep1.Size = new Size(248, 17);
            this._aboutStep1.TabIndex = 3;
            this._aboutStep1.Text = "本程序仅用于调试研究和学习测试使用";
            // 
            // _aboutStep2
            // 
            this._aboutStep2.AutoSize = true;
            this._aboutStep2.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this._aboutStep2.ForeColor = UiStyle.Text;
            this._aboutStep2.Location = new Point(34, 295);
            this._aboutStep2.Name = "_aboutStep2";
            this._aboutStep2.Size = new Size(0, 0);
            this._aboutStep2.TabIndex = 4;
            // 
            // _aboutStep3
            // 
            this._aboutStep3.AutoSize = true;
            this._aboutStep3.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this._aboutStep3.ForeColor = UiStyle.Text;
            this._aboutStep3.Location = new Point(34, 295);
            this._aboutStep3.Name = "_aboutStep3";
            this._aboutStep3.Size = new Size(0, 0);
            this._aboutStep3.TabIndex = 5;
            // 
            // _aboutStep4
            // 
            this._aboutStep4.AutoSize = true;
            this._aboutStep4.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this._aboutStep4.ForeColor = UiStyle.Text;
            this._aboutStep4.Location = new Point(34, 295);
            this._aboutStep4.Name = "_aboutStep4";
            this._aboutStep4.Size = new Size(0, 0);
            this._aboutStep4.TabIndex = 6;
            // 
            // _aboutStep5
            // 
            this._aboutStep5.AutoSize = true;
            this._aboutStep5.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this._aboutStep5.ForeColor = UiStyle.Text;
            this._aboutStep5.Location = new Point(34, 295);
            this._aboutStep5.Name = "_aboutStep5";
            this._aboutStep5.Size = new Size(0, 0);
            this._aboutStep5.TabIndex = 7;
            // 
            // _aboutStep6
            // 
            this._aboutStep6.AutoSize = true;
            this._aboutStep6.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this._aboutStep6.ForeColor = UiStyle.Text;
            this._aboutStep6.Location = new Point(34, 321);
            this._aboutStep6.Name = "_aboutStep6";
            this._aboutStep6.Size = new Size(455, 17);
            this._aboutStep6.TabIndex = 8;
            this._aboutStep6.Text = "如软件或功能对您有帮助，欢迎扫描下象机(工单【机床物联捷径】、【机床物联捷径2群】、【机床物联捷径3群】)前往赞助，赠与新增捈通设备兼容(xview-cnc与cnc9000)";
            // 
            // _aboutStep7
            // 
            this._aboutStep7.AutoSize = true;
            this._aboutStep7.Location = new Point(0, 0);
            this._aboutStep7.Name = "_aboutStep7";
            this._aboutStep7.Size = new Size(0, 0);
            this._aboutStep7.TabIndex = 10;
            // 
            // _aboutStep8
            // 
            this._aboutStep8.AutoSize = true;
            this._aboutStep8.Location = new Point(0, 0);
            this._aboutStep8.Name = "_aboutStep8";
            this._aboutStep8.Size = new Size(0, 0);
            this._aboutStep8.TabIndex = 11;
            // 
            // _btnCheckUpdate
            // 
            this._btnCheckUpdate.Anchor = AnchorStyles.Top;
            this._btnCheckUpdate.BackColor = Color.FromArgb(247, 249, 252);
            this._btnCheckUpdate.FlatAppearance.BorderColor = UiStyle.Border;
            this._btnCheckUpdate.FlatStyle = FlatStyle.Flat;
            this._btnCheckUpdate.Location = new Point(22, 344);
            this._btnCheckUpdate.Margin = new Padding(4, 14, 4, 4);
            this._btnCheckUpdate.Name = "_btnCheckUpdate";
            this._btnCheckUpdate.Size = new Size(110, 36);
            this._btnCheckUpdate.TabIndex = 12;
            this._btnCheckUpdate.Text = "更新";
            this._btnCheckUpdate.UseVisualStyleBackColor = false;
            this._btnCheckUpdate.Click += new EventHandler(this._btnCheckUpdate_Click);
            // 
            // _btnChangeLog
            // 
            this._btnChangeLog.Anchor = AnchorStyles.Top;
            this._btnChangeLog.BackColor = Color.FromArgb(247, 249, 252);
            this._btnChangeLog.FlatAppearance.BorderColor = UiStyle.Border;
            this._btnChangeLog.FlatStyle = FlatStyle.Flat;
            this._btnChangeLog.Location = new Point(140, 344);
            this._btnChangeLog.Margin = new Padding(4, 14, 4, 4);
            this._btnChangeLog.Name = "_btnChangeLog";
            this._btnChangeLog.Size = new Size(110, 36);
            this._btnChangeLog.TabIndex = 13;
            this._btnChangeLog.Text = "更新日志";
            this._btnChangeLog.UseVisualStyleBackColor = false;
            this._btnChangeLog.Click += new EventHandler(this._btnChangeLog_Click);
            // 
            // AboutDialog
            // 
            this.AcceptButton = this._btnClose;
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(523, 476);
            this.Controls.Add(this._pnlTop);
            this.Controls.Add(this._pnlBody);
            this.Font = new Font("微软雅黑", 9f);
          this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "信必达信息搜寻工具";
            this._pnlTop.ResumeLayout(false);
            this._pnlTop.PerformLayout();
            this._pnlBody.ResumeLayout(false);
            this._pnlBody.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
