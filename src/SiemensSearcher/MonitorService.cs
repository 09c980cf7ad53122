/*
 * Polls a set of PLC addresses on one background thread and reports each read as a snapshot. Start
 * adds an address and, if no loop is running, connects and launches the loop. Stop and StopAll
 * remove addresses and cancel the loop once the set is empty. The address set, per-address change
 * state, callbacks and running flag are shared between callers and the loop under one lock. Each
 * pass copies the set, reads every address, compares its hex text with the last one seen, then
 * waits out the rest of the interval.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using zenrelin.s7netplus;

namespace zenrelin.SiemensSearcher
{
    public sealed class MonitorService
    {
        private readonly Plc _plc;
        /// <summary>
        /// Guards _members, _states, the callbacks and _running; PLC reads run outside it.
        /// </summary>
        private readonly object _gate = new object();
        private readonly HashSet<SearchHit> _members = new HashSet<SearchHit>();
        /// <summary>
        /// Entries are added in Start and never removed, so an address that is stopped and added
        /// again keeps its baseline and change count.
        /// </summary>
        private readonly Dictionary<SearchHit, MonitorState> _states = new Dictionary<SearchHit, MonitorState>();
        private Action<MonitorSnapshot> _onUpdate;
        private Action<string> _onLog;
        private Action _onStopped;
        /// <summary>
        /// Set only when a new loop starts; an interval passed to Start while the loop is already
        /// running is ignored.
        /// </summary>
        private int _intervalMs = 500;
        /// <summary>
        /// Each loop keeps the source it was started with, so cancelling ends that loop even after
        /// a later Start creates a new source.
        /// </summary>
        private CancellationTokenSource _cts;
        private bool _running;

        public bool IsRunning
        {
            get { return _running; }
        }

        public MonitorService(Plc plc)
        {
            // A null argument falls back to a default-constructed Plc.
            _plc = plc == null ? new Plc() : plc;
        }

        /// <summary>
        /// 将 hit 加入监控集合（不会替换集合中其它项）。
        /// 若当前没有监控任务，会自动按 intervalMs 启动。
        /// </summary>
        public void Start(SearchHit hit, int intervalMs, Action<MonitorSnapshot> onUpdate, Action<string> onLog, Action onStopped)
        {
            if (hit == null) return;

            CancellationTokenSource cts;
            lock (_gate)
            {
                _members.Add(hit);
                if (!_states.ContainsKey(hit)) _states[hit] = new MonitorState();
                // 用本次调用传入的回调覆盖之前的（在前面返回 else 之前）
                _onUpdate = onUpdate;
                _onLog = onLog;
                _onStopped = onStopped;

                // Joining a running loop only logs; the loop picks up the new member at its next
                // pass.
                if (_running)
                {
                    Log(_onLog, "已加入监控（共 " + _members.Count + " 项）：" + hit.FullAddress);
                    return;
                }

                _running = true;
                _cts = new CancellationTokenSource();
                cts = _cts;
            }

            // 启动任务前确保 PLC 已连接（线程安全封装）
            string err;
            // The connection attempt happens outside the lock, so other calls are not blocked
            // while it waits.
            if (!_plc.TryEnsureConnected(out err))
            {
                // Only this hit is removed. No loop was started, so the running flag is cleared
                // even when others joined meanwhile; the next Start connects and polls them too.
                lock (_gate) { _members.Remove(hit); _running = false; }
                Log(onLog, "启动监控失败：" + (err ?? "无法连接到 PLC"));
                if (onStopped != null) onStopped();
                return;
            }

            // Values below 50 are raised to 50, e.g. 20 becomes 50.
            _intervalMs = (intervalMs < 50) ? 50 : intervalMs;
            Log(onLog, "监控已启动：" + hit.FullAddress + "，间隔 " + _intervalMs + " ms");
            // Callbacks run on this background thread, not on the thread that called Start.
            var t = new Thread(() => Loop(cts)) { IsBackground = true, Name = "MonitorService" };
            t.Start();
        }

        /// <summary>仅将地址从监控集合中移除，继续监控其余项。</summary>
        public void Stop(SearchHit hit)
        {
            Action stopped = null;
            lock (_gate)
            {
                if (hit != null) _members.Remove(hit);
                // Removing one of several members, or any Stop while no loop runs, returns here
                // without cancelling or logging.
                if (_members.Count > 0 || !_running)
                {
                    // 仍有其它监控项在运行
                    return;
                }
                _running = false;
                if (_cts != null) { _cts.Cancel(); }
                stopped = _onStopped;
            }
            // The stopped callback and the log run after the lock is released.
            if (stopped != null) stopped();
            Log(_onLog, "监控结束");
        }

        /// <summary>停止所有监控项。</summary>
        public void StopAll()
        {
            Action stopped = null;
            lock (_gate)
            {
                // Returns when the set is empty and no loop runs, so a StopAll after Stop does not
                // raise onStopped a second time.
                if (_members.Count == 0 && !_running) return;
                _members.Clear();
                _running = false;
                if (_cts != null) { _cts.Cancel(); }
                stopped = _onStopped;
            }
            if (stopped != null) stopped();
            Log(_onLog, "监控结束");
        }

        /// <summary>判断某地址是否在监控集合中。</summary>
        public bool IsMonitoring(SearchHit hit)
        {
            lock (_gate)
            {
                return _running && hit != null && _members.Contains(hit);
            }
        }

        private void Loop(CancellationTokenSource cts)
        {
            while (!cts.IsCancellationRequested)
            {
                var start = DateTime.Now;
                // 复制一份成员列表，避免在读取时修改集合
                SearchHit[] snapshotMembers;
                // The copy lets Start and Stop change the set while this pass reads the PLC.
                lock (_gate) { snapshotMembers = new List<SearchHit>(_members).ToArray(); }

                foreach (var item in snapshotMembers)
                {
                    // Cancellation is checked between reads, so after Stop a pass ends once the
                    // current read finishes.
                    if (cts.IsCancellationRequested) break;
                    if (item == null) continue;
                    MonitorState state;
                    lock (_gate) state = _states.ContainsKey(item) ? _states[item] : null;
                    if (state == null) continue;
                    try
                    {
                        // The read happens outside the lock; the state object is changed only by
                        // this thread.
                        var res = _plc.ReadRawBytes(item);
                        var raw = res.Raw;

                        // The first successful read becomes the baseline with ChangeCount 0; after
                        // that, ChangeCount grows only when the hex text differs. For example,
                        // baseline 01 followed by reads 01, 02, 02, 03 gives a count of 2.
                        if (!state.HasBaseline)
                        {
                            state.HasBaseline = true;
                            state.LastHex = res.Hex;
                            state.LastKey = res.ValueKeyText;
                            state.LastValue = res.ValueText;
                            state.LastChangeTime = start.ToString("HH:mm:ss.fff");
                            state.ChangeCount = 0;
                        }
                        else if (res.Hex != state.LastHex)
                        {
                            state.LastHex = res.Hex;
                            state.LastKey = res.ValueKeyText;
                            state.LastValue = res.ValueText;
                            state.LastChangeTime = start.ToString("HH:mm:ss.fff");
                            state.ChangeCount++;
                        }

                        // A snapshot is published on every successful read, whether the value
                        // changed or not.
                        Publish(_onUpdate, new MonitorSnapshot(item, res.Hex, res.ValueText, res.AsciiText,
                            state.LastHex, state.LastValue, state.LastChangeTime, state.ChangeCount, raw.Length, true, res.LastResourceInfo));
                        // Any success resets the failure streak.
                        state.FailStreak = 0;
                    }
                    catch (Exception ex)
                    {
                        state.FailStreak++;
                        // Failed reads still publish; they keep the last change time and count but
                        // leave the last hex and value empty.
                        Publish(_onUpdate, new MonitorSnapshot(item, "读取失败", "读取失败", "读取失败",
                            null, null, state.LastChangeTime, state.ChangeCount, 0, false, ShortMessage(ex)));
                        // Logs once at the third consecutive failure; later failures stay silent
                        // until a success resets the streak and three more fail.
                        if (state.FailStreak == 3) Log(_onLog, "监控失败：" + ShortMessage(ex));
                    }
                }

                var elapsed = (int)(DateTime.Now - start).TotalMilliseconds;
                // The sleep fills the rest of the interval. With 500 ms and a 120 ms pass it waits
                // 380 ms; a 700 ms pass gives 0, and the next pass starts at once.
                var sleepMs = _intervalMs - elapsed;
                if (sleepMs < 0) sleepMs = 0;
                // Waits on the cancellation handle, so Stop wakes the loop before the interval
                // ends.
                cts.Token.WaitHandle.WaitOne(sleepMs);
            }
        }

        /// <summary>
        /// Per-address change tracking, created in Start and updated by the loop.
        /// </summary>
        private sealed class MonitorState
        {
            public bool HasBaseline;
            public string LastHex;
            public string LastKey;
            public string LastValue;
            public int ChangeCount;
            public string LastChangeTime;
            public int FailStreak;
        }

        private static void Publish(Action<MonitorSnapshot> onUpdate, MonitorSnapshot s)
        {
            if (onUpdate == null) return;
            if (s.Hit == null) return;
            // Handler exceptions are swallowed so a faulty handler cannot end the polling loop.
            try { onUpdate(s); } catch { }
        }

        private static void Log(Action<string> onLog, string text)
        {
            if (onLog == null) return;
            // Log handlers get the same swallowing as Publish.
            try { onLog(text); } catch { }
        }

        private static string ShortMessage(Exception ex)
        {
            return SearchEngine.ShortMessage(ex);
        }
    }
}
