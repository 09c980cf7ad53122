/*
 * Turns address text typed by the user into a CommAddress (area, DB number, byte offset, bit and
 * suffix width). CommSpec.Build then combines that address with a value type and element count
 * into the byte range to read or write, plus a range label for display. After a read,
 * CommTestService.ReadItems slices the returned buffer into CommItem rows through ItemAddress and
 * DecodeElement; that buffer starts at the spec's start byte. Before a write, BuildWritePlan
 * encodes the entered text into bytes and flags single-bit writes whose target byte can be
 * combined with current contents by MergeBits. Numbers pass through UIntBytes and ReadUInt, whose
 * bigEndian flag reverses byte order, and BCD values pass through EncodeBcd and DecodeBcd, while
 * CommStats separately accumulates per-request counts and timings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using zenrelin.s7netplus;

namespace zenrelin.SiemensSearcher
{
    /// <summary>
    /// 通讯地址解析：兼容 %DB1.DBW0、M0.0、DB1.DBD0、DB1.X0.1、MB10、I0.0、Q1.1。
    /// </summary>
    public sealed class CommAddress
    {
        /// <summary>
        /// Area is the memory area and Db the block number. After parsing, ByteOffset lies in
        /// 0–65534 and Bit in 0–7.
        /// </summary>
        public DataType Area;
        public int Db;
        public int ByteOffset;
        public int Bit;
        /// <summary>
        /// Element width in bytes implied by the suffix letter: 1 for X or B, 2 for W, 4 for D; an
        /// address written without a letter counts as X.
        /// </summary>
        public int SuffixWidth;

        public static CommAddress Parse(string text)
        {
            // Whitespace anywhere in the text is removed and any number of leading '%' signs
            // dropped, so " %DB1.DBW 0" and "DB1.DBW0" parse alike; null is treated as empty and
            // rejected.
            string s = (text ?? "").Trim().Replace(" ", "").Replace("\t", "");
            while (s.StartsWith("%", StringComparison.Ordinal)) s = s.Substring(1);
            if (s.Length == 0) throw new ArgumentException("请输入地址");

            char kind = char.ToUpperInvariant(s[0]);
            CommAddress result;
            if (kind == 'D') result = ParseDb(s);
            else result = ParseArea(s);

            int width = result.SuffixWidth;
            if (width != 1 && width != 2 && width != 4)
                throw new ArgumentException("地址后缀必须是 .X/.B/.W/.D");
            // Width is a power of two, so masking with width-1 tests divisibility: DBW3 gives 3 &
            // 1 = 1 and is rejected, DBD8 gives 8 & 3 = 0 and passes; width 1 masks with 0 and
            // never fails.
            if ((result.ByteOffset & (width - 1)) != 0)
                throw new ArgumentException("起始偏移必须按 " + width + " 字节边界对齐");
            return result;
        }

        private static CommAddress ParseDb(string s)
        {
            // The DB number ends at the first dot, so DB1.DBD0 splits into "DB1" and the rest
            // "DBD0".
            int startDot = s.IndexOf('.');
            if (startDot < 0) throw new ArgumentException("DB 地址示例：DB1.DBD0、DB1.X0.1");
            string head = s.Substring(0, startDot);
            if (!head.StartsWith("DB", StringComparison.OrdinalIgnoreCase) || head.Length <= 2)
                throw new ArgumentException("非法 DB 编号");
            // The block number is parsed as decimal and must lie in 0–65535.
            int db = ParseIndex(head.Substring(2), "DB", s);
            if (db < 0 || db > 65535) throw new ArgumentException("DB 编号范围 0~65535");

            string rest = s.Substring(startDot + 1).ToUpperInvariant();
            // A repeated DB after the dot (the DB1.DBW0 form) is stripped; the offset digits below
            // are decimal either way, so DB1.DBW10 and DB1.W10 both give byte 10.
            if (rest.StartsWith("DB", StringComparison.Ordinal)) rest = rest.Substring(2);
            char kind = 'X';
            string offsetText = rest;
            // The width letter is optional; without it the offset is handled as an X (bit)
            // address.
            if (rest.Length > 0 && "XBWD".IndexOf(rest[0]) >= 0)
            {
                kind = rest[0];
                offsetText = rest.Substring(1);
            }
            if (offsetText.Length == 0) throw new ArgumentException("缺少起始偏移");

            int offset, bit = 0;
            // A leading # forces a decimal byte offset for any kind and leaves the bit at 0.
            if (offsetText.StartsWith("#", StringComparison.Ordinal))
            {
                offset = ParseIndex(offsetText.Substring(1), "起始偏移", s);
            }
            else if (kind == 'X')
            {
                int dot = offsetText.IndexOf('.');
                if (dot >= 0)
                {
                    offset = ParseIndex(offsetText.Substring(0, dot), "起始偏移", s);
                    if (!int.TryParse(offsetText.Substring(dot + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out bit))
                        throw new ArgumentException("X 地址位号必须是 0~7");
                }
                else
                {
                    // Without a dot an X offset counts bits: DB1.X13 and DB1.DBX13 are bit 13,
                    // i.e. byte 1 bit 5.
                    offset = ParseIndex(offsetText, "起始偏移", s);
                    bit = offset % 8;
                    offset /= 8;
                }
            }
            else
            {
                offset = ParseIndex(offsetText, "起始偏移", s);
            }
            if (offset < 0 || offset > 65534) throw new ArgumentException("起始偏移超出范围");
            // The bit number after a dot is parsed without limits, so values such as 9 are
            // rejected here, after all forms are handled.
            if (bit < 0 || bit > 7) throw new ArgumentException("位号范围 0~7");
            return new CommAddress
            {
                Area = DataType.DataBlock,
                Db = db,
                ByteOffset = offset,
                Bit = bit,
                SuffixWidth = SuffixWidthOf(kind)
            };
        }

        private static CommAddress ParseArea(string s)
        {
            // The letter test uses an uppercased copy, but body is cut from the original text; the
            // width letter below is uppercased separately.
            string u = s.ToUpperInvariant();
            DataType area;
            string body;
            if (u.StartsWith("M", StringComparison.Ordinal)) { area = DataType.Memory; body = s.Substring(1); }
            else if (u.StartsWith("E", StringComparison.Ordinal)) { area = DataType.Input; body = s.Substring(1); }
            else if (u.StartsWith("A", StringComparison.Ordinal)) { area = DataType.Output; body = s.Substring(1); }
            else if (u.StartsWith("I", StringComparison.Ordinal)) { area = DataType.Input; body = s.Substring(1); }
            else if (u.StartsWith("Q", StringComparison.Ordinal)) { area = DataType.Output; body = s.Substring(1); }
            else throw new ArgumentException("仅支持 DB/M/E/A/I/Q 地址");

            int i = 0;
            char kind = 'X';
            string offsetText;
            // After the area letter, # means a decimal offset with no width letter, so M#10 is
            // byte 10, bit 0.
            if (body.StartsWith("#", StringComparison.Ordinal))
            {
                offsetText = body.Substring(1);
            }
            else
            {
                // An optional X/B/W/D letter may follow the area letter: MB10 yields kind B with
                // offset text "10".
                if (i < body.Length && "XBWD".IndexOf(char.ToUpperInvariant(body[i])) >= 0) kind = char.ToUpperInvariant(body[i++]);
                offsetText = body.Substring(i);
            }
            int bit = 0, offset;
            if (kind == 'X')
            {
                int dot = offsetText.IndexOf('.');
                if (dot < 0)
                {
                    // A bare X offset with a 0x prefix is a hex bit index, so M0x13 gives 19, i.e.
                    // byte 2 bit 3; any other bare number is a decimal byte offset with bit 0, so
                    // M12 is byte 12.
                    if (!body.StartsWith("#", StringComparison.Ordinal) && offsetText.StartsWith("0X", StringComparison.OrdinalIgnoreCase))
                    {
                        offset = Convert.ToInt32(offsetText, 16);
                        bit = offset % 8;
                        offset /= 8;
                    }
                    else
                    {
                        offset = ParseIndex(offsetText, "字节偏移", s);
                    }
                }
                else
                {
                    // In byte.bit form both parts are decimal, so M10.3 and M#10.3 are byte 10
                    // bit 3 and I0.0 is byte 0 bit 0.
                    string left = offsetText.Substring(0, dot), right = offsetText.Substring(dot + 1);
                    if (left.StartsWith(".", StringComparison.Ordinal)) { left = offsetText.Substring(1, dot); right = offsetText.Substring(dot + 2); }
                    offset = ParseIndex(left, "字节偏移", s);
                    if (!int.TryParse(right, NumberStyles.Integer, CultureInfo.InvariantCulture, out bit))
                        throw new ArgumentException("位偏移必须是 0~7 的十进制数");
                }
            }
            else
            {
                // B, W and D offsets are likewise decimal, so MB10 is byte 10.
                offset = ParseIndex(offsetText, "字节偏移", s);
            }
            if (offset < 0 || offset > 65534) throw new ArgumentException("地址偏移超出范围");
            if (bit < 0 || bit > 7) throw new ArgumentException("位偏移范围 0~7");
            // Non-DB areas report Db = 0.
            return new CommAddress
            {
                Area = area,
                Db = 0,
                ByteOffset = offset,
                Bit = bit,
                SuffixWidth = SuffixWidthOf(kind)
            };
        }

        private static int SuffixWidthOf(char kind)
        {
            // Any letter other than X, B or W maps to 4; both parsers only pass X, B, W or D.
            switch (kind)
            {
                case 'X': return 1;
                case 'B': return 1;
                case 'W': return 2;
                default: return 4;
            }
        }

        private static int ParseIndex(string part, string label, string full)
        {
            int v;
            // A leading sign is accepted, so negative numbers reach the callers' range checks; any
            // parse failure becomes an ArgumentException naming the field and the full address.
            if (!int.TryParse((part ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                throw new ArgumentException(label + " 必须是十进制编号：" + full);
            return v;
        }
    }

    /// <summary>变量请求规格。Area/Db 取自地址中的请求位置。</summary>
    public sealed class CommSpec
    {
        /// <summary>
        /// ElementSize, BitOffset, ByteLength, TypeName and RangeText are filled by Build;
        /// BigEndian is left false for Bool specs.
        /// </summary>
        public CommAddress Address;
        public CommVarType Type;
        public int Count;
        public bool BigEndian;
        public int ElementSize;
        public int BitOffset;
        public int ByteLength;
        public string TypeName;
        public string RangeText;

        /// <summary>
        /// These are not stored separately; they always reflect the current Address.
        /// </summary>
        public DataType Area { get { return Address.Area; } }
        public int Db { get { return Address.Db; } }
        public int StartByte { get { return Address.ByteOffset; } }

        public static CommSpec Build(CommAddress addr, CommVarType type, int count, bool bigEndian)
        {
            if (addr == null) throw new ArgumentNullException("addr");
            if (count <= 0) throw new ArgumentException("请求数量必须大于 0");
            CommSpec spec = new CommSpec { Address = addr, Type = type, Count = count };
            // True for M/E/A/I/Q addresses with a 1-, 2- or 4-byte suffix and false for every DB
            // address, so DB addresses skip the suffix/type match below.
            bool fixedWidthSuffix =
                addr.SuffixWidth == 1 && addr.Area != DataType.DataBlock
                || addr.SuffixWidth == 2 && addr.Area != DataType.DataBlock
                || addr.SuffixWidth == 4 && addr.Area != DataType.DataBlock;
            if (type == CommVarType.Bool)
            {
                // For Bool, only a DB address with a W or D suffix is rejected here.
                if (!fixedWidthSuffix && addr.SuffixWidth != 1)
                    throw new ArgumentException(type.ToString() + " 地址字节偏移必须按单字节对齐");
                spec.ElementSize = 1;
                spec.BitOffset = addr.Bit;
                // Counts bytes touched from the start bit: bit 5 with count 6 gives (5+6+7)/8 = 2
                // bytes; at byte 10 the last bit is (11-1)%8 = 2, so RangeText reads "10.5-11.2".
                spec.ByteLength = (addr.Bit + count + 7) / 8;
                spec.TypeName = "位";
                int lastBitExclusive = addr.Bit + count;
                int lastByte = addr.ByteOffset + spec.ByteLength - 1;
                int lastBit = (lastBitExclusive - 1) % 8;
                spec.RangeText = addr.ByteOffset + "." + addr.Bit + "-" + lastByte + "." + lastBit;
                return spec;
            }

            // ElementBytes returns 0 for String, NumericArray, StringArray and any unlisted type,
            // so those are rejected here.
            spec.ElementSize = CommTestService.ElementBytes(type);
            if (spec.ElementSize <= 0) throw new ArgumentException("当前数据类型不支持按字节读写：" + type.ToString());
            if (fixedWidthSuffix)
            {
                // A non-DB address must carry a suffix exactly as wide as one element, e.g. MW4
                // fits Short or UShort but not Int, and its offset must be a multiple of the
                // element size.
                if (addr.SuffixWidth != spec.ElementSize)
                    throw new ArgumentException("地址后缀 ." + (addr.SuffixWidth == 1 ? 'B' : (addr.SuffixWidth == 2 ? 'W' : 'D')) + " 与类型不匹配：" + type.ToString());
                if ((addr.ByteOffset % spec.ElementSize) != 0)
                    throw new ArgumentException(type.ToString() + " 起始偏移必须按 " + spec.ElementSize + " 字节对齐");
            }
            spec.BigEndian = bigEndian;
            // checked makes an oversized count throw OverflowException instead of wrapping; 3
            // Shorts at byte 10 give 6 bytes and the range "10-15".
            spec.ByteLength = checked(count * spec.ElementSize);
            spec.TypeName = Description(type);
            int lastByteExclusive = addr.ByteOffset + spec.ByteLength;
            spec.RangeText = addr.ByteOffset + "-" + (lastByteExclusive - 1) + "（共 " + spec.ByteLength + " 字节）";
            return spec;
        }

        private static string Description(CommVarType type)
        {
            // Types without a label fall back to their enum name.
            switch (type)
            {
                case CommVarType.SByte: return "有符号字节";
                case CommVarType.Byte: return "字节";
                case CommVarType.Short: return "有符号16位";
                case CommVarType.UShort: return "无符号16位";
                case CommVarType.Int: return "有符号32位";
                case CommVarType.UInt: return "无符号32位";
                case CommVarType.Float: return "单精度浮点";
                case CommVarType.Long: return "有符号64位";
                case CommVarType.ULong: return "无符号64位";
                case CommVarType.Double: return "双精度浮点";
                case CommVarType.String: return "原始 ASCII 字符串";
                case CommVarType.NumericArray: return "数字化字符串数组";
                case CommVarType.StringArray: return "字符串数组";
                case CommVarType.Bcd16: return "BCD 16位";
                case CommVarType.Bcd32: return "BCD 32位";
                case CommVarType.Bcd64: return "BCD 64位";
                default: return type.ToString();
            }
        }
    }

    /// <summary>单个变量批量读写结果行。</summary>
    public sealed class CommItem
    {
        /// <summary>
        /// All four fields are display text; Bytes is hex, dash-separated for decoded slices and
        /// space-separated for register pairs.
        /// </summary>
        public string Address;
        public string Type;
        public string Value;
        public string Bytes;
    }

    /// <summary>写前计划：把请求文本编码成底层字节和需要写入的真实区域/长度。</summary>
    public sealed class CommWritePlan
    {
        public List<CommItem> Items;
        /// <summary>
        /// Bytes is the encoded payload. For Bool it is a single byte holding 0 or 1, not a packed
        /// bit pattern.
        /// </summary>
        public byte[] Bytes;
        public bool NeedsReadModifyWrite;
        public string ValueText;
    }

    /// <summary>通讯任务统计。按界面请求统计。</summary>
    public sealed class CommStats
    {
        /// <summary>
        /// Counters cover every call to Add since the last Reset; MinMs and MaxMs stay 0 until the
        /// first sample.
        /// </summary>
        public int Total { get; private set; }
        public int Ok { get; private set; }
        public int Fail { get; private set; }
        public int Reads { get; private set; }
        public int Writes { get; private set; }
        public int FailStreak { get; private set; }
        public double LastMs { get; private set; }
        public double MinMs { get; private set; }
        public double MaxMs { get; private set; }
        /// <summary>
        /// Divides the running sum by Total and reports 0 before any sample instead of dividing by
        /// zero.
        /// </summary>
        public double AverageMs { get { return Total == 0 ? 0 : _sumMs / Total; } }
        private double _sumMs;

        public void Reset()
        {
            // Zeroing Total also makes the next Add re-seed MinMs and MaxMs.
            Total = Ok = Fail = Reads = Writes = FailStreak = 0;
            LastMs = MinMs = MaxMs = _sumMs = 0;
        }

        public void Add(bool success, double ms, bool write)
        {
            // The unchecked block lets the int counters wrap past int.MaxValue instead of
            // throwing, even in a checked build.
            unchecked
            {
                Total++;
                // FailStreak counts consecutive failures and drops to 0 on any success.
                if (success) { Ok++; FailStreak = 0; } else { Fail++; FailStreak++; }
                if (write) Writes++; else Reads++;
                LastMs = ms;
                // The first sample seeds both extremes, since an initial MinMs of 0 would never be
                // beaten; Add(true, 5, false) then Add(false, 9, true) gives Min 5, Max 9, average
                // 7 and FailStreak 1.
                if (Total == 1) { MinMs = MaxMs = ms; } else { if (ms < MinMs) MinMs = ms; if (ms > MaxMs) MaxMs = ms; }
                _sumMs += ms;
            }
        }
    }

    /// <summary>
    /// 通讯页共用的纯逻辑：地址解析、数据编码/解码、批量读写与报文格式化。
    /// 该类不操作界面控件。
    /// </summary>
    public static class CommTestService
    {
        public static string ShortName(CommVarType t)
        {
            // Compact type tags for result rows; unlisted types fall back to the enum name.
            switch (t)
            {
                case CommVarType.SByte: return "S8";
                case CommVarType.Byte: return "U8";
                case CommVarType.Short: return "I16";
                case CommVarType.UShort: return "U16";
                case CommVarType.Int: return "I32";
                case CommVarType.UInt: return "U32";
                case CommVarType.Float: return "F32";
                case CommVarType.Long: return "I64";
                case CommVarType.ULong: return "U64";
                case CommVarType.Double: return "F64";
                case CommVarType.String: return "STR";
                case CommVarType.NumericArray: return "NARR";
                case CommVarType.StringArray: return "SARR";
                case CommVarType.Bcd16: return "BCD16";
                case CommVarType.Bcd32: return "BCD32";
                case CommVarType.Bcd64: return "BCD64";
                default: return t.ToString();
            }
        }

        /// <summary>按 1 个元素计算占用字节数（不含数组展开）。</summary>
        public static int ElementBytes(CommVarType t)
        {
            // Bool, String and the array types have no fixed per-element byte size and return 0,
            // which CommSpec.Build treats as unsupported.
            switch (t)
            {
                case CommVarType.SByte: case CommVarType.Byte: return 1;
                case CommVarType.Short: case CommVarType.UShort: case CommVarType.Bcd16: return 2;
                case CommVarType.Int: case CommVarType.UInt: case CommVarType.Float: case CommVarType.Bcd32: return 4;
                case CommVarType.Long: case CommVarType.ULong: case CommVarType.Double: case CommVarType.Bcd64: return 8;
                default: return 0;
            }
        }

        /// <summary>按 16 字节一行展示原始内存（调试面板）。</summary>
        public static string HexDump(byte[] bytes, int startByte)
        {
            // Each line shows the absolute address (startByte plus offset) as five decimal digits,
            // up to 16 hex bytes, then the same bytes as text; an empty array yields an empty
            // string.
            StringBuilder result = new StringBuilder(Math.Max(64, bytes.Length * 4));
            int offset = 0;
            while (offset < bytes.Length)
            {
                int count = Math.Min(16, bytes.Length - offset);
                result.Append((startByte + offset).ToString("D5")).Append(": ");
                for (int i = 0; i < count; i++) result.Append(bytes[offset + i].ToString("X2")).Append(' ');
                // A short last row is padded three spaces per missing byte so its text column
                // lines up: 20 bytes from startByte 100 give rows 00100 and 00116, the second with
                // 12 blanks.
                for (int i = count; i < 16; i++) result.Append("   ");
                result.Append(" ; ");
                for (int i = 0; i < count; i++)
                {
                    byte b = bytes[offset + i];
                    // Only bytes 32–126 print as characters; control bytes and values from 127 up
                    // become '.'.
                    result.Append(b >= 32 && b < 127 ? (char)b : '.');
                }
                result.AppendLine();
                offset += 16;
            }
            return result.ToString();
        }

        /// <summary>生成某个批量项的地址文本。Bool 数组按实际位索引显示，而不是按渲染字节下标显示。</summary>
        public static string ItemAddress(CommSpec spec, int index)
        {
            if (spec.Type == CommVarType.Bool)
            {
                // The bit index is absolute from the start byte, so it carries into later bytes:
                // StartByte 10, BitOffset 6, index 3 gives bit 9, shown as 11.1.
                int absoluteBit = spec.BitOffset + index;
                int byteIndex = spec.StartByte + absoluteBit / 8;
                int bitIndex = absoluteBit % 8;
                return byteIndex + "." + bitIndex;
            }
            // Other types step by whole elements: an Int at StartByte 20, index 2, is shown as 28.
            return (spec.StartByte + (index * spec.ElementSize)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 读入后批量解码。Bool 读取的是请求地址里指定的位区域，不再渲染为独立字节。
        /// 数字化字符串数组：每个寄存器两个 ASCII 字节。
        /// </summary>
        public static List<CommItem> ReadItems(CommSpec spec, byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            // The buffer is indexed from 0 at the spec's start byte, matching the offsets
            // ItemAddress adds.
            List<CommItem> items = new List<CommItem>();
            switch (spec.Type)
            {
                case CommVarType.Bool:
                    for (int i = 0; i < spec.Count; i++)
                    {
                        int absoluteBit = spec.BitOffset + i;
                        int byteIndex = absoluteBit / 8, bitIndex = absoluteBit % 8;
                        // Bits past the end of the buffer read as 0 rather than throwing.
                        bool value = byteIndex < bytes.Length && ((bytes[byteIndex] >> bitIndex) & 1) != 0;
                        items.Add(new CommItem { Address = ItemAddress(spec, i), Type = "BOOL", Value = value ? "1" : "0", Bytes = value ? "01" : "00" });
                    }
                    break;
                case CommVarType.Byte:
                case CommVarType.Bcd16:
                case CommVarType.Bcd32:
                case CommVarType.Bcd64:
                    for (int i = 0; i < spec.Count; i++)
                    {
                        int o = i * spec.ElementSize;
                        // Skip/Take yields a shorter or empty slice when the buffer ends early,
                        // and DecodeElement then puts a failure text (or fewer BCD digits) in
                        // Value instead of throwing; Byte and BCD share the same slicing as the
                        // default branch.
                        byte[] slice = bytes.Skip(o).Take(spec.ElementSize).ToArray();
                        items.Add(new CommItem { Address = ItemAddress(spec, i), Type = ShortName(spec.Type), Value = DecodeElement(spec.Type, slice, spec.BigEndian), Bytes = BitConverter.ToString(slice) });
                    }
                    break;
                case CommVarType.String:
                    // String produces one row for the whole buffer; Encoding.ASCII turns bytes
                    // above 127 into '?'.
                    items.Add(new CommItem { Address = ItemAddress(spec, 0), Type = "STR", Value = "\"" + Encoding.ASCII.GetString(bytes) + "\"", Bytes = BitConverter.ToString(bytes) });
                    break;
                case CommVarType.NumericArray:
                    for (int i = 0; i < spec.Count; i++)
                    {
                        // Each register is two bytes with the first as the low byte: 0x41 0x42
                        // gives 16961 and shows "AB". Here indexing past the buffer throws, since
                        // nothing catches it.
                        int o = i * 2, v = bytes[o] | (bytes[o + 1] << 8);
                        items.Add(new CommItem { Address = ItemAddress(spec, i), Type = "REG", Value = v + " (\"" + (char)bytes[o] + (char)bytes[o + 1] + "\")", Bytes = bytes[o].ToString("X2") + " " + bytes[o + 1].ToString("X2") });
                    }
                    break;
                case CommVarType.StringArray:
                    for (int i = 0; i < spec.Count; i++)
                    {
                        // Same byte pairs as above, shown only as two characters.
                        items.Add(new CommItem { Address = ItemAddress(spec, i), Type = "REG", Value = "\"" + (char)bytes[i * 2] + (char)bytes[i * 2 + 1] + "\"", Bytes = bytes[i * 2].ToString("X2") + " " + bytes[i * 2 + 1].ToString("X2") });
                    }
                    break;
                default:
                    for (int i = 0; i < spec.Count; i++)
                    {
                        int o = i * spec.ElementSize;
                        byte[] slice = bytes.Skip(o).Take(spec.ElementSize).ToArray();
                        items.Add(new CommItem { Address = ItemAddress(spec, i), Type = ShortName(spec.Type), Value = DecodeElement(spec.Type, slice, spec.BigEndian), Bytes = BitConverter.ToString(slice) });
                    }
                    break;
            }
            return items;
        }

        /// <summary>生成写入计划。布尔接受 1/0、true/false、on/off；整数可带 0x 前缀按十六进制输入。</summary>
        public static CommWritePlan BuildWritePlan(CommSpec spec, string valueText)
        {
            // Null text counts as empty; a null separator array splits on any whitespace, and
            // empty entries are removed.
            string text = valueText ?? "";
            string[] tokens = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (spec.Type == CommVarType.String)
            {
                // Raw strings are written byte for byte, so the ASCII length must equal Count
                // exactly with no padding; characters above 127 become '?'.
                byte[] raw = Encoding.ASCII.GetBytes(text);
                if (raw.Length != spec.Count) throw new ArgumentException("原始 ASCII 字符串按字节数写入，当前需要 " + spec.Count + " 字节，实际 " + raw.Length + " 字节");
                return new CommWritePlan { Bytes = raw, ValueText = text };
            }
            if (spec.Type == CommVarType.NumericArray || spec.Type == CommVarType.StringArray)
            {
                byte[] raw = new byte[spec.Count * 2];
                if (spec.Type == CommVarType.NumericArray)
                {
                    // Each token is a decimal register value written low byte first: 16961 becomes
                    // 41 42.
                    if (tokens.Length != spec.Count) throw new ArgumentException("数字化字符串数组需要写入 " + spec.Count + " 个寄存器值");
                    for (int i = 0; i < spec.Count; i++)
                    {
                        int v = int.Parse(tokens[i], NumberStyles.Integer, CultureInfo.InvariantCulture);
                        if (v < 0 || v > 65535) throw new ArgumentException("数字化寄存器存在超出 0~65535 的值：" + v);
                        raw[i * 2] = (byte)v;
                        raw[i * 2 + 1] = (byte)(v >> 8);
                    }
                }
                else
                {
                    // The whole text, spaces included, is cut into character pairs, one pair per
                    // register: Count 2 with text "ABCD" yields 41 42 43 44.
                    if (text.Length % 2 != 0) throw new ArgumentException("字符串数组需要一个偶数长度字符串，每个字符写入 1 个寄存器");
                    int chars = text.Length / 2;
                    if (chars != spec.Count) throw new ArgumentException("字符串数组需要写入 " + spec.Count + " 个字符，实际 " + chars + " 个");
                    for (int i = 0; i < chars; i++)
                    {
                        // Characters from 256 up do not fit a byte and are rejected; lower ones
                        // are stored as their code.
                        if (text[i * 2] >= 256 || text[i * 2 + 1] >= 256) throw new ArgumentException("每个寄存器只能保存最高 8 位 ASCII；第 " + (i + 1) + " 项含有非 ASCII 字符");
                        raw[i * 2] = (byte)text[i * 2];
                        raw[i * 2 + 1] = (byte)text[i * 2 + 1];
                    }
                }
                return new CommWritePlan { Bytes = raw, ValueText = text };
            }
            if (spec.Type == CommVarType.Bool)
            {
                // Only one Bool is encoded per plan, whatever Count is.
                if (tokens.Length != 1) throw new ArgumentException("写单个 Bool 需要输入 1 个元素");
                bool b = ParseBool(tokens[0]);
                // Every Bool address names one bit, so its byte is always read and the bit merged
                // in: M0.3 and M0.0 alike.
                return new CommWritePlan
                {
                    Bytes = new[] { b ? (byte)1 : (byte)0 },
                    NeedsReadModifyWrite = true,
                    ValueText = b ? "1" : "0"
                };
            }
            // Other types also take exactly one token, so a multi-element spec still yields only
            // one element's bytes.
            if (tokens.Length != 1) throw new ArgumentException("写单个地址需要且只能输入 1 个数据元素");
            byte[] encoded = EncodeElement(spec.Type, tokens[0], spec.BigEndian);
            return new CommWritePlan { Bytes = encoded, ValueText = tokens[0] };
        }

        /// <summary>把已读取的区域字节和目标位组合起来。startBit/count 是绝对位范围，可跨字节连续。</summary>
        public static byte[] MergeBits(byte[] current, byte[] bitValues, int startBit, int count)
        {
            if (current == null) throw new ArgumentNullException("current");
            if (bitValues == null) throw new ArgumentNullException("bitValues");
            // Works on a copy, so current is left unchanged.
            byte[] bytes = (byte[])current.Clone();
            for (int i = 0; i < count; i++)
            {
                // startBit counts from bit 0 of current[0] and bitValues needs at least count
                // entries; current {0x00}, bitValues {1}, startBit 3, count 1 sets mask 0x08 and
                // returns {0x08}.
                int absoluteBit = startBit + i, byteIndex = absoluteBit / 8, bitIndex = absoluteBit % 8;
                // Bits that fall past the end of the buffer stop the loop instead of throwing.
                if (byteIndex >= bytes.Length) break;
                byte mask = (byte)(1 << bitIndex);
                bytes[byteIndex] = bitValues[i] != 0 ? (byte)(bytes[byteIndex] | mask) : (byte)(bytes[byteIndex] & ~mask);
            }
            return bytes;
        }

        public static string DecodeElement(CommVarType type, byte[] bytes, bool bigEndian)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            // Every failure, including too-short input and unknown types, is caught and returned
            // as a "<…>" text with the byte count and exception, so ReadItems always gets a
            // string.
            try
            {
                switch (type) {
                case CommVarType.Bool: return (bytes.Length > 0 && (bytes[0] & 1) != 0) ? "1" : "0";
                case CommVarType.Byte: return bytes[0].ToString(CultureInfo.InvariantCulture);
                case CommVarType.SByte: return ((sbyte)bytes[0]).ToString(CultureInfo.InvariantCulture);
                // ReadUInt returns the value zero-extended to 64 bits; the casts keep the low bits
                // and reinterpret the sign, so bytes FF FF give Short -1 and UShort 65535.
                case CommVarType.Short: return ((short)ReadUInt(bytes, 0, 2, bigEndian)).ToString(CultureInfo.InvariantCulture);
                case CommVarType.UShort: return ((ushort)ReadUInt(bytes, 0, 2, bigEndian)).ToString(CultureInfo.InvariantCulture);
                case CommVarType.Int: return ((int)ReadUInt(bytes, 0, 4, bigEndian)).ToString(CultureInfo.InvariantCulture);
                case CommVarType.UInt: return ((uint)ReadUInt(bytes, 0, 4, bigEndian)).ToString(CultureInfo.InvariantCulture);
                case CommVarType.Long: return ((long)ReadUInt(bytes, 0, 8, bigEndian)).ToString(CultureInfo.InvariantCulture);
                case CommVarType.ULong: return ReadUInt(bytes, 0, 8, bigEndian).ToString(CultureInfo.InvariantCulture);
                // Float and Double reinterpret the assembled bit pattern rather than converting
                // the integer value.
                case CommVarType.Float: return BitConverter.ToSingle(BitConverter.GetBytes((uint)ReadUInt(bytes, 0, 4, bigEndian)), 0).ToString(CultureInfo.InvariantCulture);
                case CommVarType.Double: return BitConverter.Int64BitsToDouble((long)ReadUInt(bytes, 0, 8, bigEndian)).ToString(CultureInfo.InvariantCulture);
                case CommVarType.String: return Encoding.ASCII.GetString(bytes);
                // For a two-byte input the first byte is taken as the low byte on either host byte
                // order; bigEndian is not consulted.
                case CommVarType.NumericArray: return BitConverter.ToUInt16(BitConverter.IsLittleEndian ? (byte[])bytes.Clone() : bytes.Reverse().ToArray(), 0).ToString(CultureInfo.InvariantCulture);
                case CommVarType.StringArray: return "\"" + (char)bytes[0] + (char)bytes[1] + "\"";
                // All three BCD widths share DecodeBcd, which decodes however many bytes it is
                // given.
                case CommVarType.Bcd16: return DecodeBcd(bytes, bigEndian);
                case CommVarType.Bcd32: return DecodeBcd(bytes, bigEndian);
                case CommVarType.Bcd64: return DecodeBcd(bytes, bigEndian);
                default: throw new InvalidOperationException("未知变量类型：" + type);
                }
            }
            catch (Exception ex)
            {
                return "<解码失败：" + bytes.Length + " 字节；" + ex.GetType().Name + ": " + ex.Message + ">";
            }
        }

        public static string DescribeError(Exception ex)
        {
            // Null yields an empty string; otherwise the exception type name and message.
            if (ex == null) return "";
            return ex.GetType().Name + ": " + ex.Message;
        }

        private static byte[] EncodeElement(CommVarType type, string token, bool bigEndian)
        {
            switch (type)
            {
                // Integer tokens are parsed as long and narrowed unchecked, so out-of-range input
                // wraps instead of failing: Byte "300" becomes 44, Short "-1" becomes FF FF.
                case CommVarType.Bool: return new[] { ParseBool(token) ? (byte)1 : (byte)0 };
                case CommVarType.Byte: return new[] { (byte)ParseInteger(token) };
                case CommVarType.SByte: return new[] { unchecked((byte)(sbyte)ParseInteger(token)) };
                case CommVarType.Short: return UIntBytes(unchecked((ushort)(short)ParseInteger(token)), 2, bigEndian);
                case CommVarType.UShort: return UIntBytes(unchecked((ushort)ParseInteger(token)), 2, bigEndian);
                case CommVarType.Int: return UIntBytes(unchecked((uint)(int)ParseInteger(token)), 4, bigEndian);
                case CommVarType.UInt: return UIntBytes(unchecked((uint)ParseInteger(token)), 4, bigEndian);
                // Negative longs keep their two's-complement bits through the ulong cast.
                case CommVarType.Long: return UIntBytes(unchecked((ulong)ParseInteger(token)), 8, bigEndian);
                case CommVarType.ULong: return UIntBytes(unchecked((ulong)ParseInteger(token)), 8, bigEndian);
                // The token is parsed as double and narrowed, so a value beyond float range such
                // as 1e40 becomes Infinity and is rejected here.
                case CommVarType.Float: { float v = (float)ParseFloat(token); if (float.IsNaN(v) || float.IsInfinity(v)) throw new ArgumentException("Float 不能为 NaN/Infinity"); return UIntBytes(BitConverter.ToUInt32(BitConverter.GetBytes(v), 0), 4, bigEndian); }
                case CommVarType.Double: { double v = ParseFloat(token); if (double.IsNaN(v) || double.IsInfinity(v)) throw new ArgumentException("Double 不能为 NaN/Infinity"); return UIntBytes(BitConverter.ToUInt64(BitConverter.GetBytes(v), 0), 8, bigEndian); }
                // The digit count is twice the element size: 4, 8 or 16 digits for 2, 4 or 8
                // bytes.
                case CommVarType.Bcd16: return EncodeBcd(token, 4, bigEndian);
                case CommVarType.Bcd32: return EncodeBcd(token, 8, bigEndian);
                case CommVarType.Bcd64: return EncodeBcd(token, 16, bigEndian);
                // String and the array types have no single-element encoding here.
                default: throw new ArgumentException("单地址写入不支持 " + type + "；请使用父数据块字符串/数组元素模式");
            }
        }

        private static bool ParseBool(string token)
        {
            // Inner spaces are removed first. A 0x prefix with at least one digit is read as hex
            // and is true when nonzero ("0x10" true, "0x0" false); other text must match one of
            // the listed words in any letter case.
            string s = token.Trim().Replace(" ", "");
            bool hexNumber = s.Length >= 3 && s[0] == '0' && char.ToUpperInvariant(s[1]) == 'X';
            if (hexNumber) return Convert.ToInt64(s.Substring(2), 16) != 0;
            if (s == "1" || s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || s.Equals("ON", StringComparison.OrdinalIgnoreCase)) return true;
            if (s == "0" || s.Equals("FALSE", StringComparison.OrdinalIgnoreCase) || s.Equals("OFF", StringComparison.OrdinalIgnoreCase)) return false;
            throw new ArgumentException("Bool 值请输入 1/0、true/false 或 on/off");
        }

        private static long ParseInteger(string token)
        {
            string s = token.Trim().Replace(" ", "");
            // A 0x prefix selects hex via Convert.ToInt64, which reads 16 hex digits as two's
            // complement, so 0xFFFFFFFFFFFFFFFF gives -1; otherwise a decimal long with optional
            // sign. Bad text throws FormatException or OverflowException.
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return Convert.ToInt64(s.Substring(2), 16);
            return long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        private static double ParseFloat(string token)
        {
            // Invariant culture fixes '.' as the decimal point; NumberStyles.Float allows a sign
            // and an exponent but no thousands separators.
            double value = double.Parse(token.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("浮点数不能为 NaN/Infinity");
            return value;
        }

        // BCD：每半字节是一位十进制数字；5793 → 0x57 0x93（bigEndian 时为 93 57）。
        private static byte[] EncodeBcd(string token, int digits, bool bigEndian)
        {
            string s = token.Trim();
            // The token must have exactly as many digits as the width, so Bcd16 needs "0012", not
            // "12".
            if (s.Length != digits || s.Any(c => !char.IsDigit(c))) throw new ArgumentException("BCD 需要 " + digits + " 位十进制数字");
            byte[] pairs = new byte[digits / 2];
            // Digits are packed two per byte, the earlier digit in the high nibble.
            for (int i = 0; i < pairs.Length; i++) pairs[i] = (byte)(((s[i * 2] - '0') << 4) | (s[i * 2 + 1] - '0'));
            if (bigEndian) Array.Reverse(pairs);
            return pairs;
        }

        private static string DecodeBcd(byte[] bytes, bool bigEndian)
        {
            List<byte> pairs = new List<byte>();
            // Any nibble above 9 makes the whole value invalid and returns a marker with the raw
            // bytes instead of a number.
            foreach (byte b in bytes) { if ((b & 0x0F) > 9 || ((b >> 4) & 0x0F) > 9) return "<非法BCD:" + BitConverter.ToString(bytes) + ">"; pairs.Add(b); }
            // Reversing under the same flag undoes EncodeBcd: {0x93, 0x57} with bigEndian gives
            // "5793".
            if (bigEndian) pairs.Reverse();
            string result = "";
            foreach (byte b in pairs) result += ((b >> 4) & 0x0F).ToString() + (b & 0x0F);
            // Leading zeros are dropped and all zeros become "0": {0x00, 0x12} without bigEndian
            // decodes to "12".
            return result.TrimStart('0').Length == 0 ? "0" : result.TrimStart('0');
        }

        private static byte[] UIntBytes(ulong value, int size, bool bigEndian)
        {
            // BitConverter.GetBytes uses host order, so on a little-endian host the first size
            // bytes are the low-order ones: 4660 with size 2 gives 34 12, or 12 34 when bigEndian.
            byte[] all = BitConverter.GetBytes(value);
            byte[] result = new byte[size];
            Array.Copy(all, result, size);
            return bigEndian ? result.Reverse().ToArray() : result;
        }

        private static ulong ReadUInt(byte[] bytes, int offset, int size, bool bigEndian)
        {
            // Mirrors UIntBytes: the bytes fill an 8-byte buffer low byte first, reversed within
            // size when bigEndian, with the rest left 0; on a little-endian host {0x12, 0x34}
            // gives 4660 big-endian or 13330 otherwise. Too few bytes throw
            // IndexOutOfRangeException.
            byte[] part = new byte[8];
            for (int i = 0; i < size; i++) part[bigEndian ? size - 1 - i : i] = bytes[offset + i];
            return BitConverter.ToUInt64(part, 0);
        }
    }
}
