/*
 * Draws a scrolling, severity-coloured log list itself, keeping each entry's time, body, level and
 * measured pixel heights in a list. Append can be called from any thread and hops to the UI thread
 * when needed. It splits an optional leading "HH:mm:ss | " prefix from the body, classifies the
 * level by keyword, then relays out and repaints. Layout re-measures every entry against a wrap
 * width derived from the client width and then sizes the scroll bar; _scrollY is the pixel offset
 * shared by painting, hit testing and scrolling. Painting anchors the last entry at the bottom of
 * the content and walks upward. Clicks and navigation keys move a single selection, and the
 * context menu copies all entries or the selected one to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;

namespace zenrelin.SiemensSearcher
{
    /// <summary>
    /// 日志查看器。
    ///
    /// 为什么"自绘"而不是直接用 RichTextBox / ListView：
    ///   1) 左右两列（时间/日志）需要真正的双列布局；单条日志的正文可能很长、
    ///      时间需要在另一列展示，用自绘才能兼顾；
    ///   2) 正文按成功、警告、错误等类别区分颜色，自绘颜色最可控。
    /// </summary>
    sealed class LogView : Control
    {
        /// <summary>
        /// One log line: its display time, body, level and the pixel heights last measured for the
        /// current wrap width.
        /// </summary>
        sealed class Entry
        {
            public string Time;          // 纯时间串，如 "20:32:33"
            public string Text;          // 多行正文
            public LogLevel Level;
            public int TextHeight;       // 多行正文的像素高度（按 wrapWidth 重算）
            public int Height;           // 行高 = max(timeH, textH) + 行距
        }

        /// <summary>
        /// Entries in arrival order; _selected, HitTest and the keyboard handlers all index into
        /// this list.
        /// </summary>
        readonly List<Entry> _entries = new List<Entry>();
        readonly VScrollBar _vbar;
        readonly ContextMenuStrip _menu;
        readonly ToolStripMenuItem _miCopyOne;
        readonly ToolStripMenuItem _miCopyAll;
        readonly Font _timeFont;
        /// <summary>
        /// Measured glyph height plus 6; it is also added to every entry's height as spacing and is
        /// the unit of the wheel step.
        /// </summary>
        int _lineHeight = 18;
        /// <summary>
        /// Width in pixels that entry bodies wrap to; RelayoutAll recomputes it from the client
        /// width.
        /// </summary>
        int _wrapWidth = 300;
        /// <summary>
        /// Sum of entry heights from the last RelayoutAll, each with its 3-pixel gap; OnPaint uses
        /// it as the bottom anchor.
        /// </summary>
        int _contentHeight;
        /// <summary>
        /// Pixel offset of the viewport's top within the content, starting at 0.
        /// </summary>
        int _scrollY;
        /// <summary>
        /// Index of the selected entry, or -1 for none.
        /// </summary>
        int _selected = -1;
        /// <summary>
        /// Whether the last layout decided a scroll bar is needed; comparing against it detects
        /// when that need changes.
        /// </summary>
        bool _barShown;
        /// <summary>
        /// Set while RelayoutAll runs, so the resize and font handlers don't start a nested
        /// relayout.
        /// </summary>
        bool _relayouting;
        /// <summary>
        /// Set while this code writes _vbar.Value itself, so Vbar_ValueChanged does not copy the
        /// bar's value back into _scrollY.
        /// </summary>
        bool _syncing;

        public LogView()
        {
            Text = "日志";
            // UserPaint and AllPaintingInWmPaint hand all drawing to OnPaint, ResizeRedraw
            // repaints on every size change, and Selectable lets Focus() in OnMouseDown take
            // keyboard focus for the navigation keys.
            SetStyle(ControlStyles.OptimizedDoubleBuffer
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.UserPaint
                   | ControlStyles.ResizeRedraw
                   | ControlStyles.Selectable, true);
            DoubleBuffered = true;
            BackColor = Color.FromArgb(32, 32, 32);

            _vbar = new VScrollBar();
            // Docked at the right; ComputeWrapWidth subtracts its 14-pixel width from the wrap
            // width when it is visible.
            _vbar.Dock = DockStyle.Right;
            _vbar.Width = 14;
            _vbar.SmallChange = 1;
            // Dragging or clicking the bar updates _scrollY through this handler.
            _vbar.ValueChanged += Vbar_ValueChanged;
            Controls.Add(_vbar);

            // 右键菜单
            _menu = new ContextMenuStrip();
            _miCopyAll = new ToolStripMenuItem("复制全部…");
            _miCopyOne = new ToolStripMenuItem("复制选中…");
            _menu.Items.Add(_miCopyAll);
            _menu.Items.Add(_miCopyOne);
            _miCopyAll.Click += delegate { CopyAll(); };
            _miCopyOne.Click += delegate { CopySelected(); };

            // Assigning Font raises OnFontChanged, which measures the line height and relays out
            // the still empty list before the explicit measurement below.
            Font = new Font("Microsoft YaHei UI", 10.0f);
            // Separate font for the time column; this control creates and disposes it.
            _timeFont = new Font("Microsoft YaHei UI", 10.0f);
            MeasureLineHeight();
        }

        public bool IsEmpty { get { return _entries.Count == 0; } }
        public int Count { get { return _entries.Count; } }

        /// <summary>
        /// Adds one entry and keeps the view pinned to the bottom only if it was already there.
        /// </summary>
        public void Append(string raw)
        {
            // Off the UI thread, re-invoke synchronously on it so the list and child controls are
            // only touched there.
            if (_vbar.InvokeRequired)
            {
                _vbar.Invoke(new Action<string>(Append), raw);
                return;
            }
            // Checked before adding, because the new entry would otherwise push the viewport away
            // from the bottom.
            bool atBottom = IsAtBottom();

            // 解析 "HH:mm:ss | 正文"
            string time = DateTime.Now.ToString("HH:mm:ss");
            // Null input becomes an empty body stamped with the current time.
            string body = raw ?? "";
            int first = body.IndexOf(" | ", StringComparison.Ordinal);
            // The split needs " | " after at least one character and a left part shaped like
            // HH:mm:ss; "20:32:33 | PLC found" gives time 20:32:33 and body "PLC found", while
            // "abc | x" keeps the whole string as the body with the current time.
            if (first > 0)
            {
                string left = body.Substring(0, first);
                // Only the shape is checked, so 99:99:99 is accepted as a time.
                if (left.Length == 8 && left[2] == ':' && left[5] == ':'
                    && char.IsDigit(left[0]) && char.IsDigit(left[1])
                    && char.IsDigit(left[3]) && char.IsDigit(left[4])
                    && char.IsDigit(left[6]) && char.IsDigit(left[7]))
                {
                    time = left;
                    // Skips the three characters of the separator.
                    body = body.Substring(first + 3);
                }
            }

            Entry e = new Entry();
            e.Time = time;
            e.Text = body;
            e.Level = DetectLevel(body);
            MeasureEntry(e, _wrapWidth);
            _entries.Add(e);
            // Recomputes wrap width, content height and scroll bar for the grown list.
            RelayoutAll();
            if (atBottom) ScrollToEnd();
            Invalidate();
        }

        public void ClearAll()
        {
            if (_vbar.InvokeRequired)
            {
                _vbar.Invoke(new Action(ClearAll));
                return;
            }
            // Dropping the selection keeps _selected from pointing past the emptied list.
            _entries.Clear();
            _selected = -1;
            RelayoutAll();
            Invalidate();
        }

        public void ScrollToEnd()
        {
            if (_vbar.InvokeRequired)
            {
                _vbar.Invoke(new Action(ScrollToEnd));
                return;
            }
            // _syncing stops the bar's ValueChanged from overwriting _scrollY with the bar's
            // clamped value when Value is set below.
            _syncing = true;
            try
            {
                int total = MeasureAll(_wrapWidth);
                if (_wrapWidth <= 0)
                {
                    _scrollY = 0;
                    _vbar.Value = 0;
                    _barShown = false;
                    _vbar.Enabled = false;
                    return;
                }
                bool need = total > Height;
                int denom = Math.Max(1, total - Height);
                // With total 1000 and Height 400, denom is 600 and pad is 600/40+4 = 19, so
                // _scrollY becomes 619 while the bar value stops at 600.
                int pad = denom / 40 + 4;
                if (Height > 0 && need)
                {
                    // 让右下角对齐视口底部，并额外留 pad 像素，保证最后一行完整显示
                    _scrollY = Math.Max(0, total - Height + pad);
                    int barMax = Math.Max(0, total - Height);
                    _vbar.Minimum = 0;
                    // A page click on the bar moves by the view height minus 80 pixels, and never
                    // less than 1. The bar's highest value is Maximum - LargeChange + 1, so the
                    // range is widened until that is barMax.
                    int large = Math.Max(1, Height - 80);
                    _vbar.LargeChange = large;
                    _vbar.Maximum = barMax + large - 1;
                    _vbar.Value = Math.Min(_scrollY, barMax);
                    if (!_barShown)
                    {
                        _barShown = true;
                        // 宽度变窄不会触发 OnResize，需主动再量一次、再刷一次
                        RelayoutAll();
                        _vbar.Enabled = true;
                    }
                }
                else if (_barShown)
                {
                    // Content now fits, so the view returns to the top and the bar is disabled.
                    _scrollY = 0;
                    _barShown = false;
                    _vbar.Enabled = false;
                }
                Invalidate();
            }
            finally
            {
                _syncing = false;
            }
        }

        public string GetAllText()
        {
            // One newline-terminated "time body" line per entry; an empty list gives an empty
            // string.
            StringBuilder sb = new StringBuilder();
            foreach (Entry entry in _entries)
            {
                sb.AppendLine(entry.Time + " " + (entry.Text ?? ""));
            }
            return sb.ToString();
        }

        public string GetSelectedText()
        {
            // Anything other than a valid selection yields "", which CopySelected reports as
            // nothing to copy.
            if (_selected >= 0 && _selected < _entries.Count)
                return _entries[_selected].Time + " " + (_entries[_selected].Text ?? "");
            return "";
        }

        // ---- 右键操作 ----

        public bool CopyAll()
        {
            // Returns true only when text reached the clipboard; an empty log shows an information
            // box without touching the clipboard.
            string text = GetAllText() ?? "";
            if (string.IsNullOrEmpty(text))
            {
                MessageBox.Show(this, "当前没有可复制的日志。", "复制", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            try
            {
                // Clipboard errors, such as another process holding it, are caught and shown
                // instead of escaping from the menu click.
                Clipboard.SetText(text);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "复制失败: " + ex.Message, "复制失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        public bool CopySelected()
        {
            // Same flow as CopyAll, but for the single selected line.
            string text = GetSelectedText() ?? "";
            if (string.IsNullOrEmpty(text))
            {
                MessageBox.Show(this, "当前没有可复制的日志。", "复制", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "复制失败: " + ex.Message, "复制失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        // ---- 内部方法 ----

        bool IsAtBottom()
        {
            // Counts as at the bottom when everything fits or the viewport's bottom is within one
            // line height of the end; with total 1000, Height 400 and line height 26, any _scrollY
            // of 574 or more qualifies.
            int total = MeasureAll(_wrapWidth);
            return total <= Height || _scrollY + Height >= total - _lineHeight;
        }

        /// <summary>
        /// Measures one CJK glyph in the control font and adds 6 pixels, so a 19.4-pixel glyph
        /// gives 26.
        /// </summary>
        int MeasureLineHeight()
        {
            using (Graphics g = CreateGraphics())
            {
                SizeF s = g.MeasureString("测", Font);
                _lineHeight = (int)Math.Ceiling(s.Height) + 6;
            }
            return _lineHeight;
        }

        int ComputeWrapWidth(bool barVisible)
        {
            // Subtracts the bar width when visible, 12 pixels of margin and 140 reserved pixels
            // from the client width, with a floor of 40; width 600 with the bar gives
            // 600-14-12-140 = 434.
            int w = ClientSize.Width - (barVisible ? _vbar.Width : 0) - 12 - 140;
            return w < 40 ? 40 : w;
        }

        /// <summary>
        /// Stores the wrapped body height and the row height, which is the taller of time and body
        /// plus _lineHeight; time 20, body 60 and line height 26 give 86.
        /// </summary>
        void MeasureEntry(Entry e, int wrapWidth)
        {
            string text = e.Text ?? "";
            using (Graphics g = CreateGraphics())
            using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic))
            {
                sf.FormatFlags = sf.FormatFlags | StringFormatFlags.NoClip;
                sf.Alignment = StringAlignment.Near;
                sf.Trimming = StringTrimming.None;
                SizeF szT = g.MeasureString(e.Time ?? "", _timeFont);
                SizeF szX = g.MeasureString(text, Font, wrapWidth, sf);
                // A zero measured width, as for an empty body, falls back to one line's height.
                if (szX.Width <= 0)
                {
                    szX = new SizeF(wrapWidth, _lineHeight);
                }
                e.TextHeight = (int)Math.Ceiling(szX.Height);
                e.Height = Math.Max((int)Math.Ceiling(szT.Height), e.TextHeight) + _lineHeight;
            }
        }

        /// <summary>
        /// Re-measures every entry at the given wrap width, rewriting their heights as a side
        /// effect, and returns the sum with the 3-pixel gap after each row, as OnPaint and HitTest
        /// lay them out; it creates one Graphics per
        /// entry, so each call costs time in proportion to the log length.
        /// </summary>
        int MeasureAll(int wrapWidth)
        {
            int total = 0;
            foreach (Entry e in _entries)
            {
                string text = e.Text ?? "";
                using (Graphics g = CreateGraphics())
                using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic))
                {
                    sf.FormatFlags = sf.FormatFlags | StringFormatFlags.NoClip;
                    sf.Alignment = StringAlignment.Near;
                    sf.Trimming = StringTrimming.None;
                    SizeF szT = g.MeasureString(e.Time ?? "", _timeFont);
                    e.TextHeight = (int)Math.Ceiling(g.MeasureString(text, Font, wrapWidth, sf).Height);
                    e.Height = Math.Max((int)Math.Ceiling(szT.Height), e.TextHeight) + _lineHeight;
                }
                total += e.Height + 3;
            }
            return total;
        }

        void RelayoutAll()
        {
            _relayouting = true;
            try
            {
                // Wrap width follows the bar's current visibility; heights are then re-measured
                // and the bar range is reapplied.
                _wrapWidth = ComputeWrapWidth(_vbar.Visible);
                int total = MeasureAll(_wrapWidth);
                _contentHeight = total;
                // Only the lower bound of the offset is enforced here.
                _scrollY = Math.Max(0, _scrollY);
                // The bar is needed when the content is taller than the client area.
                ApplyBar(total > ClientSize.Height, total);
            }
            finally
            {
                _relayouting = false;
            }
        }

        void ApplyBar(bool need, int total)
        {
            // The bar's values run from 0 to total minus Height (its Maximum less LargeChange plus
            // 1), and its value is the offset capped there.
            if (need)
            {
                int large = Math.Max(1, Height - 80);
                _vbar.Minimum = 0;
                _vbar.Maximum = total - Height + large - 1;
                _vbar.Value = Math.Min(_scrollY, total - Height);
                _vbar.LargeChange = large;
                _vbar.SmallChange = 1;
                if (!_barShown)
                {
                    _barShown = true;
                    // 与 ScrollToEnd 一致：需要条再量一次宽度、再刷一次，否则换行宽度不变就 delta=0
                    if (!_relayouting)
                    {
                        RelayoutAll();
                    }
                    _vbar.Enabled = true;
                }
            }
            else
            {
                // When everything fits, the view returns to the top and the bar range collapses to
                // zero.
                _scrollY = 0;
                _vbar.Maximum = 0;
                _vbar.Value = 0;
                if (_barShown)
                {
                    _barShown = false;
                    // 从「需要滚动条」→「不需要」：必须在这里再量一次换行宽度、再刷一次
                    if (!_relayouting)
                    {
                        RelayoutAll();
                    }
                    _vbar.Enabled = false;
                }
            }
        }

        void Vbar_ValueChanged(object sender, EventArgs e)
        {
            // User scrolling through the bar becomes the new pixel offset; writes made by ScrollBy
            // and ScrollToEnd are skipped through _syncing.
            if (!_syncing)
            {
                _scrollY = _vbar.Value;
                Invalidate();
            }
        }

        void ScrollBy(int delta)
        {
            _syncing = true;
            try
            {
                int total = MeasureAll(_wrapWidth);
                int max = Math.Max(0, total - Height);
                // Clamps to 0..total-Height: with total 1000, Height 400 and _scrollY 580, a delta
                // of 78 stops at 600.
                _scrollY = Math.Max(0, Math.Min(max, _scrollY + delta));
                // The bar gets the same value so both stay in step.
                _vbar.Value = _scrollY;
                Invalidate();
            }
            finally
            {
                _syncing = false;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Width changes alter wrapping, so every resize relays out unless a layout is already
            // running.
            if (!_relayouting)
            {
                RelayoutAll();
            }
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // A new font changes glyph and line heights, so the line height is re-measured before
            // layout.
            MeasureLineHeight();
            if (!_relayouting)
            {
                RelayoutAll();
            }
        }

        // ================= 绘制 =================

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);

            const int padderY = 3;
            int contentW = ClientSize.Width - (_vbar.Visible ? _vbar.Width : 0);

            // yNow is the bottom of the last entry in client coordinates; content height 1000 and
            // _scrollY 600 put it at 400.
            int yNow = _contentHeight - _scrollY;
            // 从底部往上找第一条可见的
            int i = _entries.Count - 1;
            // Walks from the newest entry upward, drawing each with its bottom at yNow and leaving
            // a 3-pixel gap above it, until yNow reaches the top edge.
            while (i >= 0 && yNow > 0)
            {
                Entry en = _entries[i];
                int top = yNow - en.Height;
                if (top + en.Height > 0)
                {
                    DrawEntry(g, en, i, top, contentW);
                }
                yNow = top - padderY;
                i--;
            }

            // 画滚动条
            if (_vbar.Visible)
            {
                int by = _vbar.Value;
                int bmax = Math.Max(0, _vbar.Maximum - _vbar.LargeChange);
                int visibleH = ClientSize.Height - by;
                if (bmax > 0 && visibleH > 0)
                {
                    const int thumbW = 3;
                    int rectW = by * (this.Width - (_vbar.Visible ? _vbar.Width : 0)) / (bmax + visibleH);
                    int rectW2 = rectW <= thumbW ? thumbW : rectW;
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(60, 100, 100, 100)))
                    {
                        g.FillRectangle(br, rectW2, by, (rectW2 - thumbW) * 2, ClientSize.Height - by);
                    }
                }
            }
            else
            {
                // Without the bar, a dark 1-pixel frame outlines the content area.
                using (Pen pen = new Pen(Color.FromArgb(45, 45, 45), 1))
                {
                    g.DrawRectangle(pen, 0, 0, contentW, ClientSize.Height);
                }
            }
        }

        void DrawEntry(Graphics g, Entry en, int index, int top, int contentW)
        {
            const int timeX = 10;
            // The body column starts after the 140 pixels that ComputeWrapWidth reserves.
            const int textX = 140;
            const int padderY = 3;

            // The selected row gets a lighter background across the content width.
            if (index == _selected)
            {
                using (SolidBrush sel = new SolidBrush(Color.FromArgb(60, 70, 90)))
                    g.FillRectangle(sel, 0, top, contentW, en.Height);
            }

            // 时间列（较淡）
            using (SolidBrush tb = new SolidBrush(Color.FromArgb(150, 170, 170)))
            using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic))
            {
                sf.Alignment = StringAlignment.Near;
                sf.FormatFlags = sf.FormatFlags | StringFormatFlags.NoWrap;
                // Time is drawn unwrapped in the time-column font, 3 pixels below the row's top.
                g.DrawString(en.Time, _timeFont, tb, timeX, top + padderY, sf);
            }

            string text = en.Text ?? "";
            int w = _wrapWidth;

            // Success, warning and error rows get a 3-pixel coloured stripe at the left and a
            // background gradient fading from faint level colour to transparent across the wrap
            // width; other levels draw plain text.
            if (en.Level == LogLevel.Success || en.Level == LogLevel.Warning || en.Level == LogLevel.Error)
            {
                // 左侧颜色竖条 + 淡底色
                using (SolidBrush bar = new SolidBrush(LevelColor(en.Level)))
                using (SolidBrush tb = new SolidBrush(TextColor(en.Level)))
                using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic))
                {
                    sf.Alignment = StringAlignment.Near;
                    sf.Trimming = StringTrimming.None;
                    g.FillRectangle(bar, 0, top, 3, en.Height);
                    using (LinearGradientBrush lg = new LinearGradientBrush(
                        new Point(0, 0), new Point(w, 0),
                        Color.FromArgb(24, LevelColor(en.Level)),
                        Color.FromArgb(0, LevelColor(en.Level))))
                    {
                        g.FillRectangle(lg, 0, top, w, en.Height);
                    }
                    // The body wraps inside the wrap width and the row height minus the top
                    // padding.
                    RectangleF r = new RectangleF(textX, top + padderY, w, en.Height - padderY);
                    g.DrawString(text, Font, tb, r, sf);
                }
            }
            else
            {
                Color tc = TextColor(en.Level);
                using (SolidBrush tb = new SolidBrush(tc))
                using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic))
                {
                    sf.Alignment = StringAlignment.Near;
                    sf.Trimming = StringTrimming.None;
                    RectangleF r = new RectangleF(textX, top + padderY, w, en.Height - padderY);
                    g.DrawString(text, Font, tb, r, sf);
                }
            }
        }

        static Color LevelColor(LogLevel level)
        {
            // Only called for the three flagged levels; anything other than success or warning
            // gets the error red.
            if (level == LogLevel.Success) return Color.FromArgb(80, 200, 120);
            if (level == LogLevel.Warning) return Color.FromArgb(240, 180, 60);
            return Color.FromArgb(230, 110, 110);
        }

        static Color TextColor(LogLevel level)
        {
            if (level == LogLevel.Success) return Color.FromArgb(130, 220, 170);
            if (level == LogLevel.Warning) return Color.FromArgb(240, 200, 120);
            if (level == LogLevel.Error) return Color.FromArgb(230, 130, 130);
            // Info and any other level use light grey text on the dark background.
            return Color.FromArgb(210, 210, 210);
        }

        static bool HasAny(string text, params string[] words)
        {
            // Case-insensitive ordinal substring search; returns true on the first word found and
            // false for null text.
            if (text == null) return false;
            foreach (string w in words)
            {
                if (text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        static LogLevel DetectLevel(string text)
        {
            // Order decides overlaps: success keywords are checked first, then the two failures
            // that are only warnings (IGMP失败, listen失败), then error, then warning, so a line
            // containing both 成功 and 失败 counts as success and any other 失败 as error.
            if (HasAny(text, "已注册", "成功", "完成状态已就绪", "收到服务端 TCP 注册",
                    "收到客户端 TCP FIN", "IGMP成功", "开始监听"))
                return LogLevel.Success;
            if (HasAny(text, "IGMP失败", "listen失败"))
                return LogLevel.Warning;
            if (HasAny(text, "失败", "错误", "异常", "SQL 错误", "SQL_ERROR"))
                return LogLevel.Error;
            if (HasAny(text, "超时", "重连", "断开", "警告"))
                return LogLevel.Warning;
            return LogLevel.Info;
        }

        // ================= 鼠标/键盘 =================

        int HitTest(int contentY)
        {
            // Adds each row's height plus the 3-pixel gap from the top and returns the first row
            // whose bottom passes contentY; heights 50 and 40 with contentY 60 give 53 and then
            // 96, so row 1. Past the last row it returns -1.
            int cum = 0;
            for (int i = 0; i < _entries.Count; i++)
            {
                cum += _entries[i].Height + 3;
                if (cum > contentY)
                    return i;
            }
            return -1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Taking focus lets the navigation keys reach OnKeyDown.
            Focus();
            if (e.Button == MouseButtons.Left)
            {
                // Client Y plus the scroll offset gives the content Y; a click past the last row
                // returns -1 and clears the selection.
                int idx = HitTest(e.Y + _scrollY);
                if (idx != _selected)
                {
                    _selected = idx;
                    Invalidate();
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                // Right click opens the copy menu at the cursor without changing the selection.
                _menu.Show(this, e.Location);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Scrolls by the system's wheel line count times the line height, for example 3 × 26 =
            // 78 pixels; wheel up (positive delta) moves toward the top.
            int step = SystemInformation.MouseWheelScrollLines * _lineHeight;
            ScrollBy(e.Delta > 0 ? -step : step);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Arrows, page keys, Home and End count as input, so they reach OnKeyDown instead of
            // being used for focus navigation.
            switch (keyData)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.PageUp:
                case Keys.PageDown:
                case Keys.Home:
                case Keys.End:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Keys move the selection, not the scroll position: arrows step one row and page keys
            // step 20 rows, clamped to the ends; from no selection, Down and PageUp select row 0
            // while Up leaves nothing selected.
            int idx = _selected;
            switch (e.KeyCode)
            {
                case Keys.Up: if (idx > 0) idx--; break;
                case Keys.Down: if (idx < _entries.Count - 1) idx++; break;
                case Keys.PageUp: idx = Math.Max(0, idx - 20); break;
                case Keys.PageDown: idx = Math.Min(_entries.Count - 1, idx + 20); break;
                case Keys.Home: idx = _entries.Count > 0 ? 0 : -1; break;
                case Keys.End: idx = _entries.Count - 1; break;
                // Other keys return without being marked as handled.
                default: return;
            }
            // Results outside the list, such as End on an empty log, leave the selection
            // unchanged.
            if (idx >= 0 && idx < _entries.Count)
            {
                _selected = idx;
                Invalidate();
            }
            e.Handled = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // _timeFont and the context menu were created by this control and are released
                // with it.
                _timeFont.Dispose();
                _menu.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
