/*
 * The main window. It loads the user's settings into its controls, keeps one Plc built on those
 * settings, and hands every log line of the program to the LogView pane at the bottom. The
 * connection bar at the top holds the CPU type, IP, port, rack, slot and timeout, the connect
 * button and the About button. The search page probes the chosen areas, searches them for the
 * value's patterns, refreshes the hits by mode and reads one hit again; its work runs on a pool
 * thread through SearchEngine, one operation at a time, and can be cancelled. The communication
 * page reads one address as a type (once or every interval) and writes a value to it through
 * CommTestService, counting each request in CommStats. Closing the window
 * writes the controls back into the settings and saves them. All controls are built in code by
 * InitializeComponent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using zenrelin.s7netplus;

namespace zenrelin.SiemensSearcher
{
    /// <summary>
    /// Pool threads and the UI thread share this window's state. _cts marks the single running
    /// background operation. _hits mirrors the rows of _gridHits. _settings is the bridge through
    /// which handlers hand control values to the Plc and the services.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor and kept for the window's lifetime. Each handler
        /// refreshes it from the controls through SaveControls before acting, and OnFormClosing
        /// saves it.
        /// </summary>
        private readonly UserSettings _settings;
        /// <summary>
        /// A single Plc shared by SearchEngine, MonitorService and the communication page. Each of
        /// them calls it from pool threads.
        /// </summary>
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
        private FlowLayoutPanel _pnlSearchInput;
        private TextBox _txtValue;
        private ComboBox _cboEncoding;
        private CheckBox _chkBigEndian;
        private NumericUpDown _numTolerance;
        private NumericUpDown _numCapacity;
        private NumericUpDown _numMaxResults;
        private ComboBox _cboRefreshMode;
        private FlowLayoutPanel _pnlSearchBar;
        private Button _btnProbe;
        private Button _btnSearch;
        private Button _btnCancel;
        private Button _btnRefresh;
        private Button _btnReadOne;
        private NumericUpDown _numMonitorInterval;
        private Button _btnMonitor;
        private Button _btnMonitorStop;
        private Button _btnMonitorStopAll;
        private ProgressBar _progress;
        private Label _lblProgress;
        private DataGridView _gridAreas;
        private DataGridView _gridHits;
        private readonly SearchEngine _engine;
        private readonly MonitorService _monitor;
        /// <summary>
        /// Holds the hits in the order their rows were added to _gridHits. It is only changed on
        /// the UI thread, through AddHit or the clearing in the search and refresh handlers.
        /// </summary>
        private readonly List<SearchHit> _hits = new List<SearchHit>();
        /// <summary>
        /// Non-null while a RunInBackground operation runs. It is set on the UI thread, read by the
        /// cancel button and cleared by the worker thread when its work ends.
        /// </summary>
        private CancellationTokenSource _cts;
        private FlowLayoutPanel _pnlCommInput;
        private TextBox _txtCommAddress;
        private ComboBox _cboCommType;
        private NumericUpDown _numCommCount;
        private CheckBox _chkCommBigEndian;
        private TextBox _txtCommValue;
        private NumericUpDown _numCommInterval;
        private FlowLayoutPanel _pnlCommBar;
        private Button _btnCommRead;
        private Button _btnCommCycle;
        private Button _btnCommWrite;
        private Button _btnCommResetStats;
        private Label _lblCommRange;
        private Label _lblCommStats;
        private DataGridView _gridComm;
        private TextBox _txtCommHex;
        /// <summary>
        /// Each tick calls _btnCommRead_Click, so cyclic reading rebuilds the spec from the
        /// controls and queues a new read every interval.
        /// </summary>
        private System.Windows.Forms.Timer _timerComm;
        /// <summary>
        /// Counted only inside RunComm's UI-thread callback, so two requests finishing together do
        /// not update it at once.
        /// </summary>
        private readonly CommStats _commStats = new CommStats();
        /// <summary>The CommVarType members that CommTestService reads and writes.</summary>
        private static readonly CommVarType[] CommTypes =
        {
            CommVarType.Bool, CommVarType.Byte, CommVarType.SByte, CommVarType.Short, CommVarType.UShort, CommVarType.Int,
            CommVarType.UInt, CommVarType.Float, CommVarType.Long, CommVarType.ULong, CommVarType.Double,
            CommVarType.Bcd16, CommVarType.Bcd32, CommVarType.Bcd64
        };

        public MainForm()
        {
            // Must come first, because LoadSettings writes into the controls that
            // InitializeComponent creates.
            this.InitializeComponent();
            this._settings = SettingsStore.Load();
            // The Plc reads _settings at every connect, so the controls are copied into it first.
            this._plc = new Plc(this._settings);
            // The engine and the monitor wrap the same Plc built above, so they all connect with
            // the same settings.
            this._engine = new SearchEngine(this._plc);
            this._monitor = new MonitorService(this._plc);
            this.LoadSettings();
        }

        /// <summary>Adds one line to the log pane; safe from any thread.</summary>
        public void Log(string text)
        {
            // Lines logged by pool threads after the window has closed are dropped here instead of
            // reaching a disposed control.
            if (!this._log.IsDisposed) this._log.Append(text);
        }

        /// <summary>
        /// Copies the settings into the controls and replaces unusable values with defaults. An
        /// unknown Cpu name becomes S71200, an unknown RefreshMode becomes UpdateOnly, and an
        /// unknown or unlisted CommType becomes Byte. Numbers outside a box's range are pulled to
        /// its nearest bound.
        /// </summary>
        private void LoadSettings()
        {
            UserSettings s = this._settings;
            // A null Cpu is turned into a string first, because Enum.IsDefined does not accept
            // null.
            this._cboCpu.SelectedItem = Enum.IsDefined(typeof(CpuType), s.Cpu ?? "") ? s.Cpu : CpuType.S71200.ToString();
            this._txtIp.Text = s.Ip;
            // A NumericUpDown throws when Value is set outside Minimum..Maximum, so every stored
            // number passes through Clamp. For example, a stored Timeout of 50 becomes 100, the
            // box's minimum.
            this._numPort.Value = Clamp(this._numPort, s.Port);
            this._numRack.Value = Clamp(this._numRack, s.Rack);
            this._numSlot.Value = Clamp(this._numSlot, s.Slot);
            this._numTimeout.Value = Clamp(this._numTimeout, s.Timeout);
            this._txtValue.Text = s.TargetValue;
            // Selecting index 0 first leaves a valid encoding chosen when no entry's Code name
            // equals the stored Encoding text.
            this._cboEncoding.SelectedIndex = 0;
            foreach (EncodingChoice c in this._cboEncoding.Items) if (c.Code.ToString() == s.Encoding) this._cboEncoding.SelectedItem = c;
            this._numTolerance.Value = Clamp(this._numTolerance, s.Tolerance);
            this._cboRefreshMode.SelectedItem = Enum.IsDefined(typeof(RefreshMode), s.RefreshMode ?? "") ? s.RefreshMode : RefreshMode.UpdateOnly.ToString();
            this._numMonitorInterval.Value = Clamp(this._numMonitorInterval, s.MonitorInterval);
            // The grid edits the settings' own rows, so they are saved with the rest.
            this._gridAreas.DataSource = new BindingList<AreaRow>(s.Areas);
            this._txtCommAddress.Text = s.CommAddress;
            CommVarType type;
            // CommType is parsed ignoring case and is accepted only if it appears in CommTypes,
            // the list the combo box was filled from. Otherwise SelectedItem would match no item.
            this._cboCommType.SelectedItem = Enum.TryParse(s.CommType, true, out type) && Array.IndexOf(CommTypes, type) >= 0 ? type : CommVarType.Byte;
            this._numCommCount.Value = Clamp(this._numCommCount, s.CommCount);
            this._chkCommBigEndian.Checked = s.CommBigEndian;
            this._txtCommValue.Text = s.CommValue;
            this._numCommInterval.Value = Clamp(this._numCommInterval, s.CommInterval);
        }

        /// <summary>
        /// The inverse of LoadSettings. Ip, TargetValue and CommAddress are trimmed, but CommValue
        /// is kept as typed.
        /// </summary>
        private void SaveControls()
        {
            UserSettings s = this._settings;
            s.Cpu = (string)this._cboCpu.SelectedItem;
            s.Ip = this._txtIp.Text.Trim();
            s.Port = (int)this._numPort.Value;
            s.Rack = (int)this._numRack.Value;
            s.Slot = (int)this._numSlot.Value;
            s.Timeout = (int)this._numTimeout.Value;
            s.TargetValue = this._txtValue.Text.Trim();
            s.Encoding = ((EncodingChoice)this._cboEncoding.SelectedItem).Code.ToString();
            s.Tolerance = this._numTolerance.Value;
            s.RefreshMode = (string)this._cboRefreshMode.SelectedItem;
            s.MonitorInterval = (int)this._numMonitorInterval.Value;
            // Commits the cell being edited, so a half-typed Db or End value reaches its bound
            // AreaRow before targets are built or the settings are saved.
            this._gridAreas.EndEdit();
            s.CommAddress = this._txtCommAddress.Text.Trim();
            s.CommType = this._cboCommType.SelectedItem.ToString();
            s.CommCount = (int)this._numCommCount.Value;
            s.CommBigEndian = this._chkCommBigEndian.Checked;
            s.CommValue = this._txtCommValue.Text;
            s.CommInterval = (int)this._numCommInterval.Value;
        }

        /// <summary>
        /// Returns value limited to the box's range. For a box from 0 to 7, 9 gives 7 and -1 gives
        /// 0.
        /// </summary>
        private static decimal Clamp(NumericUpDown box, decimal value)
        {
            return Math.Max(box.Minimum, Math.Min(box.Maximum, value));
        }

        /// <summary>
        /// Saves the controls first so the Plc connects with the values on screen. The connection
        /// attempt runs on a pool thread, so the window stays responsive during the timeout. This
        /// bypasses RunInBackground, so it is neither blocked by _cts nor cancellable.
        /// </summary>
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

        /// <summary>
        /// Turns the area rows into search targets: a DB row gives one target per DB number of its
        /// list, an I, Q or M row one target; an empty End bounds the area at 65536 bytes. DB rows
        /// with no numbers are skipped; a bad list or End is logged and yields false.
        /// </summary>
        private bool TryBuildTargets(out List<AreaTarget> targets)
        {
            targets = new List<AreaTarget>();
            foreach (AreaRow row in this._settings.Areas)
            {
                // When End is blank the && short-circuits and size stays 65536. Otherwise TryParse
                // overwrites size with the parsed value.
                int size = 65536;
                if (!string.IsNullOrWhiteSpace(row.End) && !int.TryParse(row.End.Trim(), out size))
                {
                    this.Log("区域结束字节无效：" + row.End);
                    // One bad row aborts the whole build; targets gathered from earlier rows are
                    // discarded by the caller.
                    return false;
                }
                // Every Kind other than I, Q or M, including DB and a blank cell, is handled as a
                // DB row.
                switch (row.Kind)
                {
                    case "I": targets.Add(new AreaTarget { Type = SearchArea.Input, Size = size }); break;
                    case "Q": targets.Add(new AreaTarget { Type = SearchArea.Output, Size = size }); break;
                    case "M": targets.Add(new AreaTarget { Type = SearchArea.Merker, Size = size }); break;
                    default:
                        if (string.IsNullOrWhiteSpace(row.Db)) break;
                        List<int> dbs;
                        string error;
                        if (!AddressBook.TryParseDbList(row.Db, out dbs, out error))
                        {
                            this.Log(error);
                            return false;
                        }
                        // Every DB number in the parsed list becomes its own target with the row's
                        // End as its size.
                        foreach (int db in dbs) targets.Add(new AreaTarget { Type = SearchArea.DB, DbNumber = db, Size = size });
                        break;
                }
            }
            // Reached with zero targets when every row is a DB row with a blank Db list, or when
            // there are no rows at all.
            if (targets.Count == 0) this.Log("请在区域表中填写至少一个区域（DB 号，或 I / Q / M）。");
            return targets.Count > 0;
        }

        /// <summary>
        /// Runs work on a pool thread after connecting, one operation at a time; _btnCancel
        /// cancels its token. Errors end up in the log.
        /// </summary>
        private void RunInBackground(Action<CancellationToken> work)
        {
            // Checked on the UI thread. A second operation requested while one runs is refused
            // with a log line, not queued.
            if (this._cts != null)
            {
                this.Log("上一个操作尚未结束，请等待或先取消。");
                return;
            }
            // The worker keeps its own reference, so it still holds its token after _cts is
            // cleared.
            CancellationTokenSource cts = this._cts = new CancellationTokenSource();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string error;
                    // The connect attempt happens on the worker thread before work starts.
                    // Cancelling during the connect only affects work that checks the token
                    // afterwards.
                    if (this._plc.TryEnsureConnected(out error)) work(cts.Token);
                    else this.Log("连接失败：" + error);
                }
                catch (Exception ex) { this.Log("操作失败：" + SearchEngine.ShortMessage(ex)); }
                // Clearing _cts here allows the next operation. UI updates that work posted
                // through OnUi may still be queued at this point.
                this._cts = null;
            });
        }

        /// <summary>Runs action on the UI thread unless the window is already gone.</summary>
        private void OnUi(Action action)
        {
            // BeginInvoke posts the action without waiting, so worker threads never block on the
            // UI. The InvalidOperationException raised when the window's handle is gone between
            // the check and the call is swallowed.
            try { if (!this.IsDisposed) this.BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Passed to the engine as its progress callback. The percent is limited to the
        /// ProgressBar's default 0..100, so 120 shows as 100 and -5 as 0.
        /// </summary>
        private void ShowProgress(int percent, string text)
        {
            this.OnUi(delegate
            {
                this._progress.Value = Math.Max(0, Math.Min(100, percent));
                this._lblProgress.Text = text;
            });
        }

        /// <summary>
        /// Must run on the UI thread. It keeps _hits and the grid rows in step and stores the hit
        /// in row.Tag, so the read, monitor and snapshot code can map a row back to its hit.
        /// </summary>
        private void AddHit(SearchHit hit)
        {
            this._hits.Add(hit);
            // Rows.Add() returns the index of the new empty row, which is then filled by ShowHit.
            DataGridViewRow row = this._gridHits.Rows[this._gridHits.Rows.Add()];
            row.Tag = hit;
            ShowHit(row);
        }

        /// <summary>
        /// Writes the cells in the order of the _gridHits headers. ShowSnapshot relies on that
        /// order for columns 3, 4, 6 and 7.
        /// </summary>
        private static void ShowHit(DataGridViewRow row)
        {
            SearchHit h = (SearchHit)row.Tag;
            row.SetValues(h.FullAddress, AddressBook.SuggestedType((DataType)h.ToAreaTarget().Type, h.Pattern), AddressBook.AlignmentText(h.Offset),
                h.Display, h.DecodedHex, h.Pattern.Name, h.ChangesCount, h.LastChangeTime);
        }

        private void _btnProbe_Click(object sender, EventArgs e)
        {
            this.SaveControls();
            List<AreaTarget> targets;
            if (!this.TryBuildTargets(out targets)) return;
            // Probe gets all targets in one SearchOptions, along with the progress and log
            // callbacks and the token.
            this.RunInBackground(token => this._engine.Probe(new SearchOptions { Areas = targets }, this.ShowProgress, this.Log, token));
        }

        /// <summary>
        /// Patterns and targets are built on the UI thread, so an unparsable value or a bad area
        /// row is logged before anything is queued. Previous results are cleared, then each area is
        /// searched in turn on a pool thread.
        /// </summary>
        private void _btnSearch_Click(object sender, EventArgs e)
        {
            this.SaveControls();
            UserSettings s = this._settings;
            // SaveControls has trimmed TargetValue, so a value of only spaces counts as empty
            // here.
            if (s.TargetValue.Length == 0)
            {
                this.Log("请输入要查找的值。");
                return;
            }
            List<ValuePattern> patterns;
            try
            {
                // The tolerance is converted from the box's decimal to double, and the capacity
                // box's 0 is passed on unchanged.
                patterns = ValueCodec.Build(s.TargetValue, ((EncodingChoice)this._cboEncoding.SelectedItem).Code, this._chkBigEndian.Checked,
                    (double)this._numTolerance.Value, (int)this._numCapacity.Value);
            }
            catch (Exception ex)
            {
                this.Log("无法按所选编码解析「" + s.TargetValue + "」：" + SearchEngine.ShortMessage(ex));
                return;
            }
            List<AreaTarget> targets;
            if (!this.TryBuildTargets(out targets)) return;
            this.Log("搜索模式：" + Environment.NewLine + ValueCodec.ToPreview(patterns));
            this._hits.Clear();
            this._gridHits.Rows.Clear();
            // Read here because the worker does not touch controls. The same limit goes into each
            // area's SearchOptions.
            int max = (int)this._numMaxResults.Value;
            this.RunInBackground(delegate (CancellationToken token)
            {
                foreach (AreaTarget area in targets)
                {
                    // Cancellation is checked between areas. Within an area, the engine receives
                    // the token.
                    if (token.IsCancellationRequested) break;
                    SearchOptions opt = new SearchOptions { Area = area, Patterns = patterns, MaxResults = max };
                    // Hits arrive on the worker thread and are posted to the UI thread, because
                    // AddHit changes both the grid and _hits.
                    this._engine.Run(opt, hit => this.OnUi(() => this.AddHit(hit)), this.ShowProgress, this.Log, token);
                }
            });
        }

        private void _btnCancel_Click(object sender, EventArgs e)
        {
            // Read once into a local, because the worker thread may set _cts to null between the
            // check and the call. Cancel only requests a stop; the operation ends when its work
            // notices the token.
            CancellationTokenSource cts = this._cts;
            if (cts != null) cts.Cancel();
        }

        private void _btnRefresh_Click(object sender, EventArgs e)
        {
            this.SaveControls();
            // The saved RefreshMode comes from a combo box filled with RefreshMode names, and
            // LoadSettings always selects one of them, so Parse finds a match.
            RefreshMode mode = (RefreshMode)Enum.Parse(typeof(RefreshMode), this._settings.RefreshMode);
            // The worker gets a copy, so it never enumerates the list that the UI thread clears
            // and refills.
            List<SearchHit> hits = new List<SearchHit>(this._hits);
            this.RunInBackground(delegate (CancellationToken token)
            {
                List<SearchHit> kept = this._engine.Refresh(hits, mode, this.Log, token);
                this.OnUi(delegate
                {
                    this._hits.Clear();
                    this._gridHits.Rows.Clear();
                    foreach (SearchHit h in kept) this.AddHit(h);
                });
                // OnUi does not wait, so this line can be logged before the grid has been rebuilt
                // with the kept hits.
                this.Log("刷新完成（" + mode + "）：保留 " + kept.Count + " / " + hits.Count + " 条。");
            });
        }

        /// <summary>
        /// Uses the grid's current row, not the whole selection, and does not call SaveControls.
        /// </summary>
        private void _btnReadOne_Click(object sender, EventArgs e)
        {
            DataGridViewRow row = this._gridHits.CurrentRow;
            if (row == null)
            {
                this.Log("请先在结果表中选中一行。");
                return;
            }
            SearchHit hit = (SearchHit)row.Tag;
            // An anonymous method without a parameter list matches Action<CancellationToken> and
            // ignores the token, so cancelling does not interrupt ReadSingle.
            this.RunInBackground(delegate
            {
                string value = this._engine.ReadSingle(hit);
                this.Log(hit.FullAddress + " = " + value);
                // ShowHit redraws the row from the hit object, so the row shows whatever state
                // ReadSingle left in that hit.
                this.OnUi(() => ShowHit(row));
            });
        }

        /// <summary>
        /// Monitors every selected row at the saved interval. Each read is passed to ShowSnapshot
        /// on the UI thread.
        /// </summary>
        private void _btnMonitor_Click(object sender, EventArgs e)
        {
            this.SaveControls();
            if (this._gridHits.SelectedRows.Count == 0)
            {
                this.Log("请先在结果表中选中一行。");
                return;
            }
            List<SearchHit> hits = new List<SearchHit>();
            foreach (DataGridViewRow row in this._gridHits.SelectedRows) hits.Add((SearchHit)row.Tag);
            int interval = this._settings.MonitorInterval;
            // Start connects first when no loop runs, so it is called off the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Hits are started one after another on a single pool thread. This path bypasses
                // RunInBackground, so monitoring can run alongside a search or refresh.
                foreach (SearchHit hit in hits) this._monitor.Start(hit, interval, snap => this.OnUi(() => this.ShowSnapshot(snap)), this.Log, null);
            });
        }

        private void _btnMonitorStop_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in this._gridHits.SelectedRows) this._monitor.Stop((SearchHit)row.Tag);
        }

        private void _btnMonitorStopAll_Click(object sender, EventArgs e)
        {
            this._monitor.StopAll();
        }

        /// <summary>Shows one monitor read in its hit's row; a failed read shows its message as the value.</summary>
        private void ShowSnapshot(MonitorSnapshot snap)
        {
            // The comparison is on object references, because Tag is typed object. Once a refresh
            // or a new search has removed the hit's row, no row matches and the snapshot is not
            // shown.
            foreach (DataGridViewRow row in this._gridHits.Rows)
            {
                if (row.Tag != snap.Hit) continue;
                row.Cells[3].Value = snap.Error == null ? snap.CurrentValue : snap.CurrentValue + "：" + snap.Error;
                row.Cells[4].Value = snap.Hex;
                row.Cells[6].Value = snap.ChangeCount;
                row.Cells[7].Value = snap.LastChangeTime;
            }
        }

        /// <summary>Builds the spec of the communication page's address, type and count; a bad input is logged and gives null.</summary>
        private CommSpec BuildCommSpec()
        {
            // Called on the UI thread, by the buttons and by each timer tick, so the spec always
            // follows the current controls.
            this.SaveControls();
            UserSettings s = this._settings;
            try
            {
                // Any exception from parsing the address or building the spec is logged in the
                // service's wording and gives null, which stops the caller.
                return CommSpec.Build(CommAddress.Parse(s.CommAddress), (CommVarType)this._cboCommType.SelectedItem, s.CommCount, s.CommBigEndian);
            }
            catch (Exception ex)
            {
                this.Log(CommTestService.DescribeError(ex));
                return null;
            }
        }

        /// <summary>Runs one request of the communication page on a pool thread, timing it into the stats.</summary>
        private void RunComm(bool write, Action request)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The time covers the whole request on the worker thread, including a
                // read-modify-write's extra read, and also covers requests that fail.
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                bool ok = false;
                try
                {
                    request();
                    ok = true;
                }
                catch (Exception ex)
                {
                    this.Log(CommTestService.DescribeError(ex));
                }
                this.OnUi(delegate
                {
                    // Recorded on the UI thread, whether the request succeeded or failed, together
                    // with whether it was a write.
                    this._commStats.Add(ok, watch.Elapsed.TotalMilliseconds, write);
                    this.ShowCommStats();
                });
            });
        }

        private void ShowCommStats()
        {
            CommStats st = this._commStats;
            // Shows the counts and the last, minimum, maximum and average times, each to one
            // decimal place.
            this._lblCommStats.Text = string.Format("请求 {0}（成功 {1}，失败 {2}；读 {3}，写 {4}）  耗时 上次 {5:0.0} / 最小 {6:0.0} / 最大 {7:0.0} / 平均 {8:0.0} ms",
                st.Total, st.Ok, st.Fail, st.Reads, st.Writes, st.LastMs, st.MinMs, st.MaxMs, st.AverageMs);
        }

        /// <summary>
        /// Also the _timerComm tick handler. Each call queues its own read without waiting for the
        /// previous one, so a read slower than the interval overlaps the next.
        /// </summary>
        private void _btnCommRead_Click(object sender, EventArgs e)
        {
            CommSpec spec = this.BuildCommSpec();
            if (spec == null) return;
            this._lblCommRange.Text = spec.TypeName + "  " + spec.RangeText;
            this.RunComm(false, delegate
            {
                // One block of ByteLength bytes is read from StartByte. CommTestService turns it
                // into the grid rows, and the grid and hex dump are replaced on the UI thread.
                byte[] bytes = this._plc.ReadBytes((SearchArea)spec.Area, spec.Db, spec.StartByte, spec.ByteLength);
                List<CommItem> items = CommTestService.ReadItems(spec, bytes);
                this.OnUi(delegate
                {
                    this._gridComm.Rows.Clear();
                    foreach (CommItem item in items) this._gridComm.Rows.Add(item.Address, item.Type, item.Value, item.Bytes);
                    // Offsets in the dump count from StartByte, not from zero.
                    this._txtCommHex.Text = CommTestService.HexDump(bytes, spec.StartByte);
                });
            });
        }

        private void _btnCommCycle_Click(object sender, EventArgs e)
        {
            // Each click flips the timer. The interval is taken from the box each time, and its
            // minimum of 50 keeps it above the zero a Timer rejects.
            this._timerComm.Enabled = !this._timerComm.Enabled;
            this._timerComm.Interval = (int)this._numCommInterval.Value;
            this._btnCommCycle.Text = this._timerComm.Enabled ? "停止循环" : "循环读取";
        }

        /// <summary>
        /// The write plan is built on the UI thread, so a value that does not fit the type is
        /// logged before any request is made or counted.
        /// </summary>
        private void _btnCommWrite_Click(object sender, EventArgs e)
        {
            CommSpec spec = this.BuildCommSpec();
            if (spec == null) return;
            CommWritePlan plan;
            try
            {
                plan = CommTestService.BuildWritePlan(spec, this._settings.CommValue);
            }
            catch (Exception ex)
            {
                this.Log(CommTestService.DescribeError(ex));
                return;
            }
            this.RunComm(true, delegate
            {
                SearchArea area = (SearchArea)spec.Area;
                byte[] bytes = plan.Bytes;
                // A bit is set inside the byte that holds it, leaving its other bits as they are.
                if (plan.NeedsReadModifyWrite)
                    bytes = CommTestService.MergeBits(this._plc.ReadBytes(area, spec.Db, spec.StartByte, 1), plan.Bytes, spec.BitOffset, 1);
                // Writes either the plan's bytes or the merged single byte, starting at StartByte.
                // Both the read and the write of a bit write fall within one timed request.
                this._plc.WriteBytes(area, spec.Db, spec.StartByte, bytes);
                // Logs the bytes actually sent, which for a bit write is the merged byte.
                this.Log("写入成功：" + this._settings.CommAddress + " = " + plan.ValueText + "（" + AddressBook.ToHex(bytes) + "）");
            });
        }

        private void _btnCommResetStats_Click(object sender, EventArgs e)
        {
            // Clears the counters and redraws the label at once, without waiting for the next
            // request.
            this._commStats.Reset();
            this.ShowCommStats();
        }

        private void _btnAbout_Click(object sender, EventArgs e)
        {
            using (AboutDialog dialog = new AboutDialog())
            {
                dialog.ShowDialog(this);
                // Restarting only happens after the dialog has closed and only if the dialog asked
                // for it.
                if (dialog.RestartRequested) Application.Restart();
            }
        }

        private void _btnClearLog_Click(object sender, EventArgs e)
        {
            this._log.ClearAll();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only requests cancellation; the worker may still log or post UI updates afterwards,
            // which the IsDisposed checks absorb.
            this._btnCancel_Click(this, e);
            this._timerComm.Stop();
            this._monitor.StopAll();
            // Controls are copied into the settings before saving, so edits since the last button
            // click are kept.
            this.SaveControls();
            SettingsStore.Save(this._settings);
            base.OnFormClosing(e);
        }

        private static Label NewLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(8, 9, 2, 0), ForeColor = UiStyle.Text };
        }

        /// <summary>
        /// Ints become the box's range. LoadSettings then places stored values inside it through
        /// Clamp.
        /// </summary>
        private static NumericUpDown NewNumber(int min, int max, int width)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, Width = width, Margin = new Padding(0, 5, 0, 0) };
        }

        /// <summary>
        /// Every button gets the shared flat look and its handler attached here.
        /// </summary>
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

        /// <summary>
        /// Grids come out read-only, with full-row selection and no add or delete rows. The areas
        /// grid reverses these settings afterwards.
        /// </summary>
        private static DataGridView NewGrid(params string[] headers)
        {
            DataGridView g = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = UiStyle.Card,
                GridColor = UiStyle.GridLine,
                BorderStyle = BorderStyle.None
            };
            g.AlternatingRowsDefaultCellStyle.BackColor = UiStyle.GridAlt;
            // Each header text is also used as the column name.
            foreach (string h in headers) g.Columns.Add(h, h);
            return g;
        }

        /// <summary>
        /// Builds every control in code. Docked controls are laid out in reverse order of adding,
        /// so the last added claims its edge first. That puts _pnlConn on top, _pnlLog at the
        /// bottom and _tabs in between. Inside the search page, the input panel sits above the
        /// button bar, the areas grid on the left and the hits grid fills the rest.
        /// </summary>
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
            // 
            // _pnlSearchInput — 搜索条件
            // 
            this._pnlSearchInput = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 66, BackColor = UiStyle.Toolbar, Padding = new Padding(4) };
            this._pnlSearchInput.Paint += new PaintEventHandler(UiStyle.DrawBottomBorder);
            this._txtValue = new TextBox { Width = 160, Margin = new Padding(0, 5, 0, 0) };
            this._cboEncoding = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230, Margin = new Padding(0, 5, 0, 0), DisplayMember = "Label" };
            this._cboEncoding.Items.AddRange(ValueCodec.GetSelectableEncodings().ToArray());
            this._chkBigEndian = new CheckBox { Text = "大端", Checked = true, AutoSize = true, Margin = new Padding(8, 7, 0, 0) };
            this._numTolerance = NewNumber(0, 1000, 80);
            this._numTolerance.DecimalPlaces = 4;
            this._numTolerance.Increment = 0.001m;
            this._numCapacity = NewNumber(0, 254, 55);
            this._numMaxResults = NewNumber(1, 100000, 75);
            this._numMaxResults.Value = 1000;
            this._cboRefreshMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Margin = new Padding(0, 5, 0, 0) };
            this._cboRefreshMode.Items.AddRange(Enum.GetNames(typeof(RefreshMode)));
            this._pnlSearchInput.Controls.AddRange(new Control[]
            {
                NewLabel("查找值"), this._txtValue, NewLabel("编码"), this._cboEncoding, this._chkBigEndian,
                NewLabel("浮点容差"), this._numTolerance, NewLabel("S7字符串容量(0=自动)"), this._numCapacity,
                NewLabel("最多结果"), this._numMaxResults, NewLabel("刷新方式"), this._cboRefreshMode
            });
            // 
            // _pnlSearchBar — 搜索操作与进度
            // 
            this._pnlSearchBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, BackColor = UiStyle.Card, Padding = new Padding(4, 0, 4, 0) };
            this._btnProbe = NewButton("探测区域", this._btnProbe_Click);
            this._btnSearch = NewButton("搜索", this._btnSearch_Click);
            this._btnCancel = NewButton("取消", this._btnCancel_Click);
            this._btnRefresh = NewButton("刷新", this._btnRefresh_Click);
            this._btnReadOne = NewButton("读取选中", this._btnReadOne_Click);
            this._progress = new ProgressBar { Width = 200, Height = 18, Margin = new Padding(12, 9, 0, 0) };
            this._numMonitorInterval = NewNumber(50, 60000, 70);
            this._btnMonitor = NewButton("监控选中", this._btnMonitor_Click);
            this._btnMonitorStop = NewButton("停止选中", this._btnMonitorStop_Click);
            this._btnMonitorStopAll = NewButton("全部停止", this._btnMonitorStopAll_Click);
            this._lblProgress = NewLabel("");
            this._pnlSearchBar.Controls.AddRange(new Control[]
            {
                this._btnProbe, this._btnSearch, this._btnCancel, this._btnRefresh, this._btnReadOne, NewLabel("监控间隔(ms)"), this._numMonitorInterval,
                this._btnMonitor, this._btnMonitorStop, this._btnMonitorStopAll, this._progress, this._lblProgress
            });
            // 
            // _gridAreas — 搜索区域：类型、DB 号列表、结束字节
            // 
            this._gridAreas = NewGrid();
            this._gridAreas.Dock = DockStyle.Left;
            this._gridAreas.Width = 300;
            this._gridAreas.ReadOnly = false;
            this._gridAreas.AllowUserToAddRows = true;
            this._gridAreas.AllowUserToDeleteRows = true;
            this._gridAreas.AutoGenerateColumns = false;
            DataGridViewComboBoxColumn kind = new DataGridViewComboBoxColumn { HeaderText = "区域", DataPropertyName = "Kind", FlatStyle = FlatStyle.Flat };
            kind.Items.AddRange("DB", "I", "Q", "M");
            this._gridAreas.Columns.Add(kind);
            this._gridAreas.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "DB 号（如 1-3; 7）", DataPropertyName = "Db" });
            this._gridAreas.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "结束字节", DataPropertyName = "End" });
            // 
            // _gridHits — 命中结果
            // 
            this._gridHits = NewGrid("地址", "建议类型", "对齐", "当前值", "十六进制", "编码", "变化次数", "变化时间");
            this._pageSearch.Controls.Add(this._gridHits);
            this._pageSearch.Controls.Add(this._gridAreas);
            this._pageSearch.Controls.Add(this._pnlSearchBar);
            this._pageSearch.Controls.Add(this._pnlSearchInput);
            // 
            // _pnlCommInput — 通讯地址、类型与写入值
            // 
            this._pnlCommInput = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, BackColor = UiStyle.Toolbar, Padding = new Padding(4) };
            this._pnlCommInput.Paint += new PaintEventHandler(UiStyle.DrawBottomBorder);
            this._txtCommAddress = new TextBox { Width = 140, Margin = new Padding(0, 5, 0, 0) };
            this._cboCommType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100, Margin = new Padding(0, 5, 0, 0) };
            foreach (CommVarType t in CommTypes) this._cboCommType.Items.Add(t);
            this._numCommCount = NewNumber(1, 1000, 60);
            this._chkCommBigEndian = new CheckBox { Text = "大端", AutoSize = true, Margin = new Padding(8, 7, 0, 0) };
            this._txtCommValue = new TextBox { Width = 140, Margin = new Padding(0, 5, 0, 0) };
            this._numCommInterval = NewNumber(50, 60000, 70);
            this._pnlCommInput.Controls.AddRange(new Control[]
            {
                NewLabel("地址"), this._txtCommAddress, NewLabel("类型"), this._cboCommType, NewLabel("数量"), this._numCommCount,
                this._chkCommBigEndian, NewLabel("写入值"), this._txtCommValue, NewLabel("周期(ms)"), this._numCommInterval
            });
            // 
            // _pnlCommBar — 读写操作与统计
            // 
            this._pnlCommBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, BackColor = UiStyle.Card, Padding = new Padding(4, 0, 4, 0) };
            this._btnCommRead = NewButton("读取", this._btnCommRead_Click);
            this._btnCommCycle = NewButton("循环读取", this._btnCommCycle_Click);
            this._btnCommWrite = NewButton("写入", this._btnCommWrite_Click);
            this._btnCommResetStats = NewButton("清零统计", this._btnCommResetStats_Click);
            this._lblCommRange = NewLabel("");
            this._lblCommStats = NewLabel("");
            this._pnlCommBar.Controls.AddRange(new Control[]
            {
                this._btnCommRead, this._btnCommCycle, this._btnCommWrite, this._btnCommResetStats, this._lblCommRange, this._lblCommStats
            });
            this._gridComm = NewGrid("地址", "类型", "值", "字节");
            this._txtCommHex = new TextBox { Dock = DockStyle.Right, Width = 460, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9f) };
            this._timerComm = new System.Windows.Forms.Timer();
            this._timerComm.Tick += new EventHandler(this._btnCommRead_Click);
            this._pageComm.Controls.Add(this._gridComm);
            this._pageComm.Controls.Add(this._txtCommHex);
            this._pageComm.Controls.Add(this._pnlCommBar);
            this._pageComm.Controls.Add(this._pnlCommInput);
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
