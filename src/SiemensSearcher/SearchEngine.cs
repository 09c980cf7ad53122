/*
 * Searches one controller memory area for the patterns from ValueCodec and keeps the found
 * addresses current. Run first finds how many bytes are readable using single-byte probe reads. It
 * then reads the area in blocks, slides each pattern over each block, and passes each new hit to
 * the callbacks, dropping duplicates by SearchKey. Probe only measures areas and writes
 * MaxReadLength back into them. Refresh and ReadSingle later reread each hit's bytes and decode
 * them again. All reads go through the one Plc given to the constructor, and cancellation is
 * checked between reads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using zenrelin.s7netplus;

// 暴力搜索引擎：探边界 -> 分块读整个 DB 区域 -> 扫匹配模式 -> 输出命中。

namespace zenrelin.SiemensSearcher
{
    public sealed class SearchEngine
    {
        private readonly Plc _plc;

        public SearchEngine(Plc plc)
        {
            // A missing controller is rejected here, so later methods read without a null check.
            _plc = plc ?? throw new ArgumentNullException(nameof(plc));
        }

        public void Run(SearchOptions opt, Action<SearchHit> onHit, Action<int, string> onProgress, Action<string> onLog, CancellationToken token, Action<AreaTarget, int> onAreaResolved = null)
        {
            if (opt == null) throw new ArgumentNullException(nameof(opt));
            Log(onLog, "开始探测 " + opt.Area.Title + " 区…");

            // The measured length is written back into opt.Area and bounds every block below. A
            // result of 0 means even offset 0 failed, and the run ends after a final 100% report.
            int maxLen = ProbeEnd(opt.Area, onLog, token);
            if (maxLen <= 0)
            {
                Log(onLog, "该区域没有读到任何字节（可能为空、权限不足、或控制器不支持）。");
                if (onProgress != null) onProgress(100, "没有可读字节");
                return;
            }
            opt.Area.MaxReadLength = maxLen;

            // For I, Q and M the length is also shown in bits: 16 bytes is 128 bits.
            string extentText = opt.Area.Type == SearchArea.DB ? "最大偏移约 " + (maxLen - 1) : maxLen * 8 + " 位";
            Log(onLog, "实际可读长度：" + maxLen + " 字节（" + extentText + "）。开始逐块读取并搜索…");
            if (onProgress != null) onProgress(0, "开始扫描…");

            int chunk = ResolveChunkSize(maxLen, out int pdu);
            // The block count rounds up: 25000 bytes at 10240 per read takes 3 reads.
            Log(onLog, "每次读 " + chunk + " 字节，共 " + ((maxLen + chunk - 1) / chunk) + " 块（底层探测 TPDU 约为 " + pdu + "）。");

            // Keys of hits already reported in this run; Emit skips any hit whose key is already
            // present.
            HashSet<string> reported = new HashSet<string>();
            int pos = 0;
            int hitCount = 0;
            while (pos < maxLen)
            {
                if (token.IsCancellationRequested)
                {
                    Log(onLog, "搜索已由用户取消。");
                    break;
                }
                // The last block is shortened to what remains, so no read goes past maxLen.
                int want = Math.Min(chunk, maxLen - pos);
                byte[] buf = SafeRead(opt.Area, pos, want, onLog, token);
                // Null means cancellation or a failed read; the loop stops, and the final 100%
                // report still follows.
                if (buf == null || buf.Length == 0)
                {
                    Log(onLog, "在偏移 " + pos + " 处读取中断，搜索提前结束。");
                    break;
                }
                // Only requested bytes may produce hits. Each buffer is scanned on its own, so a
                // window has to fit inside one block.
                int responsible = Math.Min(buf.Length, Math.Max(0, Math.Min(want, maxLen - pos)));
                ScanBuffer(opt.Area, pos, buf, responsible, opt, reported, onHit, ref hitCount);
                pos += buf.Length;
                // A buffer shorter than requested ends the loop after its bytes have been scanned.
                if (buf.Length < want) break;
                if (onProgress != null)
                {
                    // The multiplication is done in 64 bits: pos 5120 of 20480 gives 25%.
                    int percent = maxLen <= 0 ? 100 : Math.Min(100, (int)((long)pos * 100 / maxLen));
                    onProgress(percent, "已扫到字节 " + pos + " / " + maxLen + "   命中 " + hitCount + " 条");
                }
            }
            if (onProgress != null) onProgress(100, "搜索完成，共命中 " + hitCount + " 条记录。");
        }

        // 探测区域的可读长度
        public List<AreaTarget> Probe(SearchOptions opt, Action<int, string> onProgress, Action<string> onLog, CancellationToken token, Action<AreaTarget, int> onAreaResolved = null)
        {
            if (opt == null) throw new ArgumentNullException(nameof(opt));
            // A DB search widens the known length with whole-block ReadStruct calls instead of
            // byte probes. It returns null, reporting the result only through
            // opt.Area.MaxReadLength and onAreaResolved.
            if (opt.Type == SearchType.DB && opt.Area != null && opt.Area.Type == SearchArea.DB)
            {
                int inflated = 0;
                // First pass: up to 8 reads, each 128 bytes longer, while staying within Size.
                // With MaxReadLength 256 and Size 1000 it tries 384 up to 896. It stops at the
                // first failure and only logs how far it got, without changing MaxReadLength.
                if (opt.Area.MaxReadLength <= 320 && opt.Area.Size <= 8192)
                {
                    int tryLen = opt.Area.MaxReadLength;
                    for (int i = 0; i < 8 && tryLen + 128 <= opt.Area.Size; i++)
                    {
                        try
                        {
                            _plc.ReadStruct(opt.Area.Type, opt.Area.DbNumber, tryLen + 128);
                            tryLen += 128;
                        }
                        catch { break; }
                        if (onProgress != null)
                            onProgress(Math.Min(100, i * 12), "增量探边界…（" + tryLen + " 字节）");
                    }
                    inflated = Math.Max(0, tryLen - opt.Area.MaxReadLength);
                    if (inflated > 0)
                        Log(onLog, "ReadStruct 探测到 " + tryLen + " 字节（比 PDU 单请求高限大 " + inflated + "）—— 当前 " + opt.Area.Title + " MaxReadLength=" + opt.Area.MaxReadLength + "。");
                }
                Log(onLog, "S7NetPlus 按 offset+bytes 读取 DB，不依赖预先探测边界（" + opt.Area.Title + "：maxReadLength=" + opt.Area.MaxReadLength + "）");
                // Second pass, only when a progress callback is given and MaxReadLength is at most
                // 4096. It grows in 512-byte steps up to twice the starting length and within
                // Size, then stores the last length that read. Starting from 1024 with Size 4000
                // it reads 1536 and 2048 and stores 2048.
                if (onProgress != null && opt.Area.MaxReadLength <= 4096)
                {
                    int maxProbe = opt.Area.MaxReadLength;
                    int step = 512;
                    int pos = maxProbe;
                    while (pos + step <= maxProbe * 2 && pos + step <= opt.Area.Size)
                    {
                        try
                        {
                            _plc.ReadStruct(opt.Area.Type, opt.Area.DbNumber, pos + step);
                            pos += step;
                        }
                        catch { break; }
                        if (onProgress != null)
                            onProgress(Math.Min(100, (int)((long)(pos - maxProbe) * 100 / (maxProbe * 2 - step))), "幂探测可读边界…");
                    }
                    if (pos > maxProbe)
                        opt.Area.MaxReadLength = pos;
                }
                if (onAreaResolved != null) onAreaResolved(opt.Area, opt.Area.MaxReadLength);
                return null;
            }
            var areas = new List<AreaTarget>();
            // Other searches measure every entry of opt.Areas, or opt.Area alone when that list is
            // empty. Only areas with at least one readable byte are returned; cancellation returns
            // those measured so far.
            foreach (AreaTarget a in opt.Areas.Count > 0 ? opt.Areas : new List<AreaTarget> { opt.Area })
            {
                if (token.IsCancellationRequested) return areas;
                Log(onLog, "开始探测 " + a.Title + " 区…");
                int end = ProbeEnd(a, onLog, token);
                if (end <= 0)
                {
                    Log(onLog, a.Title + " 区没有读到任何字节。");
                    if (onProgress != null) onProgress(100, "没有可读字节");
                }
                else
                {
                    a.MaxReadLength = end;
                    if (onAreaResolved != null) onAreaResolved(a, end);
                    string extentText = a.Type == SearchArea.DB ? "最大偏移约 " + (end - 1) : end * 8 + " 位";
                    Log(onLog, a.Title + " 实际可读长度：" + end + " 字节（" + extentText + "）。");
                    if (onProgress != null) onProgress(0, a.Title + "：开始扫描…");
                    areas.Add(a);
                }
            }
            if (onProgress != null) onProgress(100, "共探测 " + areas.Count + " 个区域且可读");
            return areas;
        }

        /// <summary>
        /// Returns the number of readable bytes from offset 0, found by single-byte reads, or a
        /// partial value on cancellation.
        /// </summary>
        private int ProbeEnd(AreaTarget area, Action<string> onLog, CancellationToken token)
        {
            // 先试读 1 字节：连 0 字节都读不到的区域直接判空
            if (!TryReadByte(area, 0, token))
            {
                Log(onLog, "地址 0 即失败：可能是权限不足、该区域被保护，或控制器只允许读取非空 DB。");
                return 0;
            }
            // DBs start the upward walk at min(Size, 256) without reading that offset; other areas
            // start at 0. The walk reads hi+1 until a read fails or Size is reached.
            int hi = area.Type == SearchArea.DB ? Math.Min(area.Size, 256) : 0;
            while (hi + 1 <= area.Size)
            {
                if (token.IsCancellationRequested) return hi;
                if (!TryReadByte(area, hi + 1, token)) break;
                hi++;
            }
            // 二分定位精确保留边界
            int lo = 0;
            // Binary search between 0 and hi for the last readable offset; mid rounds up so lo =
            // mid always makes progress. A DB with 100 readable bytes fails at 257 at once, the
            // search narrows 0..256 down to 99, and 100 is returned. With 300 readable bytes the
            // walk stops at 299 and 300 is returned.
            while (lo < hi)
            {
                if (token.IsCancellationRequested) return lo;
                int mid = (lo + hi + 1) / 2;
                if (TryReadByte(area, mid, token)) lo = mid;
                else hi = mid - 1;
            }
            return hi + 1;
        }

        private bool TryReadByte(AreaTarget area, int offset, CancellationToken token)
        {
            // A dropped connection or a timeout (Plc's IOException) is passed on to the caller;
            // every other exception counts as an unreadable byte, whether IsBoundaryError
            // recognises it or not.
            try { _plc.ReadBytes(area.Type, area.DbNumber, offset, 1); return true; }
            catch (System.IO.IOException) { throw; }
            catch (Exception ex) { if (IsBoundaryError(ex)) return false; }
            return false;
        }

        private int ResolveChunkSize(int maxLen, out int pdu)
        {
            // pdu is always 0. The block size is maxLen capped at 10240 and at least 1, so a
            // 300-byte area is read in one go.
            pdu = 0;
            return Math.Max(1, Math.Min(maxLen, 10240));
        }

        // 从 buf 里滑动窗口随扫匹配模式
        private static void ScanBuffer(AreaTarget area, int baseOffset, byte[] buf, int responsible, SearchOptions opt, HashSet<string> reported, Action<SearchHit> onHit, ref int hitCount)
        {
            // Patterns are tried in order over the whole buffer. Reaching MaxResults returns from
            // the method and skips the remaining patterns.
            foreach (ValuePattern p in opt.Patterns)
            {
                if (p.AlignmentRequired > 1)
                {
                    // --- 对齐模式：只在对齐偏移上取窗口 ---
                    int alignment = p.AlignmentRequired;
                    // The window is the alignment or the S7 string size plus 2, whichever is
                    // larger, so a Real pattern with capacity 0 uses 4 bytes.
                    int keepSize = Math.Max(p.AlignmentRequired, p.SuggestedStringCapacity + 2);
                    // 只让主请求想要的字节（responsible）产生命中字节
                    for (int index = 0; index + keepSize <= responsible; index++)
                    {
                        // Windows start at every byte and are kept only where the absolute offset
                        // is a multiple of the alignment, so windows wider than the alignment may
                        // overlap. With alignment 4 this means 0, 4, 8 and so on.
                        if ((baseOffset + index) % alignment != 0) continue;
                        if (p.SuggestedS7Type == "X")
                        {
                            // For X-typed patterns all 8 bits are tested, so one window can give
                            // up to 8 hits, each carrying its bit number.
                            for (int b = 0; b < 8; b++)
                            {
                                if (hitCount >= opt.MaxResults) return;
                                if (!ValueCodec.Matches(p, Slice(buf, index, keepSize), b)) continue;
                                Emit(area, baseOffset, index, b, p, Slice(buf, index, keepSize), approx: false, reported, onHit, ref hitCount);
                            }
                        }
                        else
                        {
                            if (hitCount >= opt.MaxResults) return;
                            if (!ValueCodec.Matches(p, Slice(buf, index, keepSize), -1)) continue;
                            Emit(area, baseOffset, index, -1, p, Slice(buf, index, keepSize), approx: false, reported, onHit, ref hitCount);
                        }
                    }
                }
                else
                {
                    // --- 通用模式：滑动窗口逐字节偏移 ---
                    int keepSize = Math.Max(p.AlignmentRequired, p.SuggestedStringCapacity + 2);
                    // Byte-aligned patterns slide one byte at a time. A text pattern of 3 encoded
                    // bytes with capacity 3 uses a 5-byte window, and a window that would run past
                    // responsible is not tried.
                    if (keepSize != 0)
                    {
                        for (int index = 0; index + keepSize <= responsible; index++)
                        {
                            if (hitCount >= opt.MaxResults) return;
                            if (p.SuggestedS7Type == "X")
                            {
                                for (int b = 0; b < 8; b++)
                                {
                                    if (hitCount >= opt.MaxResults) return;
                                    if (!ValueCodec.Matches(p, Slice(buf, index, keepSize), b)) continue;
                                    Emit(area, baseOffset, index, b, p, Slice(buf, index, keepSize), approx: false, reported, onHit, ref hitCount);
                                }
                            }
                            else
                            {
                                if (!ValueCodec.Matches(p, Slice(buf, index, keepSize), -1)) continue;
                                Emit(area, baseOffset, index, -1, p, Slice(buf, index, keepSize), approx: false, reported, onHit, ref hitCount);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the hit at baseOffset + index. A hit whose SearchKey was already reported is
        /// dropped without counting; otherwise the counter rises and onHit receives it.
        /// </summary>
        private static void Emit(AreaTarget area, int baseOffset, int index, int bit, ValuePattern p, byte[] actual, bool approx, HashSet<string> reported, Action<SearchHit> onHit, ref int hitCount)
        {
            SearchHit hit = SearchHit.Create(area, baseOffset + index, bit, p, actual, approx);
            string key = hit.SearchKey;
            if (!reported.Add(key)) return;
            hitCount++;
            onHit?.Invoke(hit);
        }

        // 读 N 字节；读到的少于 N 字节时原样返回，多于 N 字节时截到请求长度。
        private byte[] SafeRead(AreaTarget area, int pos, int want, Action<string> onLog, CancellationToken token)
        {
            // Returns null on cancellation or on any read error, which Run treats as the end of
            // the area.
            if (token.IsCancellationRequested) return null;
            byte[] raw;
            try
            {
                switch (area.Type)
                {
                    // Inputs, outputs and markers use their own reads; everything else, DBs
                    // included, goes through ReadStruct with the DB number and offset.
                    case SearchArea.Input: raw = _plc.ReadInputs(pos, want); break;
                    case SearchArea.Output: raw = _plc.ReadOutputs(pos, want); break;
                    case SearchArea.Merker: raw = _plc.ReadMerkers(pos, want); break;
                    default: raw = _plc.ReadStruct(area.Type, area.DbNumber, pos, want); break;
                }
            }
            catch (Exception ex)
            {
                // 越界类错误视为区域到底，直接结束；其余错误记录日志后结束
                string msg = ex.Message ?? "";
                // Messages containing these words are taken as the end of the area and end
                // quietly; other errors are logged first. Either way the result is null.
                if (msg.IndexOf("不可用") >= 0 || msg.IndexOf("地址") >= 0 || msg.IndexOf("范围") >= 0 || msg.IndexOf("越界") >= 0)
                    return null;
                Log(onLog, "读取错误（" + (area.Type == SearchArea.DB ? "DB" + area.DbNumber : area.Type.ToString()) + " 偏移 " + pos + "）：" + ShortMessage(ex));
                return null;
            }
            // 截到请求长度
            if (raw.Length <= want) return raw;
            // A short reply is returned as it is, so Run scans only the bytes read and then stops;
            // a longer one is cut to the requested length.
            byte[] trimmed = new byte[want];
            Array.Copy(raw, trimmed, want);
            return trimmed;
        }

        private static bool IsBoundaryError(Exception ex)
        {
            // Classification looks only at the message text, so it depends on the wording of the
            // exceptions the library throws.
            string msg = ex.Message ?? "";
            return msg.IndexOf("不可用") >= 0 || msg.IndexOf("地址") >= 0 || msg.IndexOf("范围") >= 0 || msg.IndexOf("越界") >= 0;
        }

        // ---- 刷新当前值（两种模式）----
        public List<SearchHit> Refresh(IEnumerable<SearchHit> hits, RefreshMode mode, Action<string> onLog, CancellationToken token)
        {
            var result = new List<SearchHit>();
            // Each hit is updated in place and the same objects are returned; cancellation stops
            // early and returns the hits already done.
            foreach (SearchHit h in hits ?? new SearchHit[0])
            {
                if (token.IsCancellationRequested) break;
                h.Actual = h.Actual ?? new byte[0];
                var area = h.ToAreaTarget();
                byte[] buf;
                try
                {
                    switch (area.Type)
                    {
                        case SearchArea.Input: buf = _plc.ReadInputs(h.Offset, h.ByteLength); break;
                        case SearchArea.Output: buf = _plc.ReadOutputs(h.Offset, h.ByteLength); break;
                        case SearchArea.Merker: buf = _plc.ReadMerkers(h.Offset, h.ByteLength); break;
                        default: buf = _plc.ReadStruct(area.Type, area.DbNumber, h.Offset, h.ByteLength); break;
                    }
                }
                catch (Exception ex)
                {
                    Log(onLog, "刷新错误（" + (h.Area == "DB" ? "DB" + h.DbNumber : h.Area) + " 偏移 " + h.Offset + "）：" + ShortMessage(ex));
                    // On a failed read the previous bytes are reused, so decoding continues from
                    // the last known value.
                    buf = (h.Actual != null && h.Actual.Length > 0) ? (byte[])h.Actual.Clone() : new byte[0];
                }
                // UpdateOnly only replaces and decodes the bytes; the other modes also count
                // changes and then keep the matching, changed or unchanged hits.
                if (mode == RefreshMode.UpdateOnly)
                {
                    h.Actual = buf ?? new byte[0];
                    try
                    {
                        h.Display = ValueCodec.Decode(h.Pattern, h.Actual, h.BitNumber);
                        h.DecodedHex = AddressBook.ToHex(h.Actual) + " → " + h.Display;
                        h.MatchesPattern = ValueCodec.Matches(h.Pattern, h.Actual, h.BitNumber);
                    }
                    catch (Exception ex) { h.Display = "解码失败：" + ShortMessage(ex); h.DecodedHex = AddressBook.ToHex(h.Actual ?? new byte[0]); h.MatchesPattern = false; }
                    result.Add(h);
                    continue;
                }
                // Change detection compares with LastActual, or with Actual when LastActual is
                // null. Lengths must match, so a read of a different size counts as a change. Each
                // change records the time with milliseconds and increments ChangesCount.
                byte[] prev = h.LastActual ?? h.Actual ?? new byte[0];
                bool changed = !BytesEqual(buf, 0, prev);
                h.Actual = buf ?? new byte[0];
                if (changed)
                {
                    h.LastChangeTime = DateTime.Now.ToString("HH:mm:ss.fff");
                    h.ChangesCount++;
                }
                try
                {
                    h.Display = ValueCodec.Decode(h.Pattern, h.Actual, h.BitNumber);
                    h.DecodedHex = AddressBook.ToHex(h.Actual) + " → " + h.Display;
                    h.MatchesPattern = ValueCodec.Matches(h.Pattern, h.Actual, h.BitNumber);
                }
                catch (Exception ex) { h.Display = "解码失败：" + ShortMessage(ex); h.DecodedHex = AddressBook.ToHex(h.Actual); h.MatchesPattern = false; }
                if (mode == RefreshMode.KeepMatched && !h.MatchesPattern) continue;
                if (mode == RefreshMode.KeepChanged && !changed) continue;
                if (mode == RefreshMode.KeepUnchanged && changed) continue;
                result.Add(h);
            }
            return result;
        }

        // 读单个命中地址，返回解码文本
        public string ReadSingle(SearchHit h)
        {
            byte[] buf;
            var area = h.ToAreaTarget();
                try
                {
                    switch (area.Type)
                    {
                        case SearchArea.Input: buf = _plc.ReadInputs(h.Offset, h.ByteLength); break;
                        case SearchArea.Output: buf = _plc.ReadOutputs(h.Offset, h.ByteLength); break;
                        case SearchArea.Merker: buf = _plc.ReadMerkers(h.Offset, h.ByteLength); break;
                        default: buf = _plc.ReadStruct(area.Type, area.DbNumber, h.Offset, h.ByteLength); break;
                    }
                }
            catch (Exception ex) { return "读取错误：" + ShortMessage(ex); }
            // Unlike Refresh, only the read is guarded here, so an exception from Decode or
            // Matches reaches the caller.
            h.Actual = buf ?? new byte[0];
            h.Display = ValueCodec.Decode(h.Pattern, h.Actual, h.BitNumber);
            h.DecodedHex = AddressBook.ToHex(h.Actual) + " → " + h.Display;
            h.MatchesPattern = ValueCodec.Matches(h.Pattern, h.Actual, h.BitNumber);
            return h.Display;
        }

        private static bool BytesEqual(byte[] buf, int offset, byte[] pattern)
        {
            pattern = pattern ?? new byte[0];
            // A null buffer equals only an empty pattern. Otherwise the buffer must be exactly
            // pattern.Length + offset long before its bytes are compared.
            if (buf == null) return pattern.Length == 0;
            if (buf.Length != pattern.Length + offset) return false;
            for (int i = 0; i < pattern.Length; i++) if (buf[offset + i] != pattern[i]) return false;
            return true;
        }

        private static byte[] Slice(byte[] buf, int offset, int length)
        {
            // Copies length bytes into a new array, so Matches and the hit each get their own
            // window; Array.Copy throws if the range runs past buf.
            byte[] d = new byte[length];
            Array.Copy(buf, offset, d, 0, length);
            return d;
        }

        internal static string ShortMessage(Exception ex)
        {
            // Messages longer than 50 characters are cut to 50 plus an ellipsis for log lines.
            string message = ex.Message != null ? ex.Message.Trim() : ex.GetType().Name;
            if (message.Length > 50) message = message.Substring(0, 50) + "…";
            return message;
        }

        private static void Log(Action<string> onLog, string text)
        {
            if (onLog != null)
            {
                // Each log line is prefixed with the local time as HH:mm:ss.
                onLog(DateTime.Now.ToString("HH:mm:ss") + " " + text);
            }
        }
    }

    // 监控快照（供窗口显示）
    public sealed class MonitorSnapshot
    {
        public SearchHit Hit;
        public string Hex;
        public string CurrentValue;
        public int ChangeCount;
        public string LastChangeTime;
        public bool ChangedThisRound;
        public string Error;

        public MonitorSnapshot(SearchHit hit, string hex, string currentValue, string asciiText, string lastHex, string lastValue, string lastChangeTime, int changeCount, int byteCount, bool ok, string info)
        {
            // A failed read carries its message in info; a good one carries what was read.
            Hit = hit;
            Hex = hex;
            CurrentValue = currentValue;
            LastChangeTime = lastChangeTime;
            ChangeCount = changeCount;
            Error = ok ? null : info;
        }
    }
}
