/*
 * Turns a user-entered value into byte patterns to look for in controller memory, and turns bytes
 * read back into text. Build either expands one encoding in the chosen byte order or, for Auto,
 * tries every entry of AutoEncodings in both orders and keeps only those whose parsing succeeds;
 * Make does the per-encoding work. A search then tests memory windows with Matches (exact bytes,
 * float tolerance, or S7 string header plus data). Refreshing runs Decode and Matches again on
 * newly read bytes. The number and hex helpers here are shared with the address formatting and
 * search code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// 值编解码：把"要找的值"展开成所有可能的字节组合。这是整个工具的核心 ——
//   1) Text：按 ASCII / UTF-8 / GBK / UTF-16BE 编码输出字节；
//   2) Numeric：按 Byte/Word/Int/DWord/DInt/Real/LReal/BCD16/BCD32 输出字节，
//      同时自动生成大端 / 小端 两种顺序；Real/LReal 还附带容差匹配；
//      另外自动生成 S7String / S7WString 格式（按指定容量生成 2 字节头 + 数据）。

namespace zenrelin.SiemensSearcher
{
    public static class ValueCodec
    {
        /// <summary>
        /// Order matters: GetSelectableEncodings lists these right after Auto, and Build in Auto
        /// mode tries them in this order, twice each.
        /// </summary>
        private static readonly ValueEncoding[] AutoEncodings =
        {
            ValueEncoding.Byte, ValueEncoding.Word, ValueEncoding.Int, ValueEncoding.DWord,
            ValueEncoding.DInt, ValueEncoding.Real, ValueEncoding.LReal, ValueEncoding.Bcd16,
            ValueEncoding.Bcd32, ValueEncoding.StringAscii, ValueEncoding.StringUtf8,
            ValueEncoding.StringGbk, ValueEncoding.StringUtf16Be, ValueEncoding.S7String,
            ValueEncoding.S7WString
        };

        // 给界面下拉框用：自动枚举 + 所有具体编码，并附带中文标签
        public static List<EncodingChoice> GetSelectableEncodings()
        {
            List<EncodingChoice> list = new List<EncodingChoice>();
            // Auto is always entry 0, so the dropdown's first item means "try every encoding".
            list.Add(new EncodingChoice { Code = ValueEncoding.Auto, Label = "自动枚举全部编码" });
            foreach (ValueEncoding e in AutoEncodings)
            {
                list.Add(new EncodingChoice { Code = e, Label = GetDisplayName(e) });
            }
            return list;
        }

        public static string GetDisplayName(ValueEncoding e)
        {
            // Labels shown to the user; a value not listed falls back to its enum name.
            switch (e)
            {
                case ValueEncoding.Auto: return "自动枚举全部编码";
                case ValueEncoding.Byte: return "Byte（8位无符号，0~255）";
                case ValueEncoding.Word: return "Word（16位无符号，0~65535）";
                case ValueEncoding.Int: return "Int（16位有符号，-32768~32767）";
                case ValueEncoding.DWord: return "DWord（32位无符号）";
                case ValueEncoding.DInt: return "DInt（32位有符号）";
                case ValueEncoding.Real: return "Real（单精度浮点 4字节）";
                case ValueEncoding.LReal: return "LReal（双精度浮点 8字节）";
                case ValueEncoding.Bcd16: return "BCD16（4位压缩BCD）";
                case ValueEncoding.Bcd32: return "BCD32（8位压缩BCD）";
                case ValueEncoding.StringAscii: return "字符串（ASCII）";
                case ValueEncoding.StringUtf8: return "字符串（UTF-8）";
                case ValueEncoding.StringGbk: return "字符串（GBK）";
                case ValueEncoding.StringUtf16Be: return "字符串（UTF-16BE）";
                case ValueEncoding.S7String: return "S7 字符串（2字节头 + ASCII）";
                case ValueEncoding.S7WString: return "S7 宽字符串（2字节头 + UTF-16BE）";
                default: return e.ToString();
            }
        }

        // 根据输入文本 + 编码生成所有匹配变体
        //   bigEndian: true=Big（大端）  false=Little（小端）
        // s7Capacity: S7 String/WString 的容量字节数（生成数据区恰好 N 字节）。
        //   0 = 自动（按文本长度自动选择能容纳的最小容量）；
        //   1 或更大 = 强制使用该容量。
        public static List<ValuePattern> Build(string text, ValueEncoding encoding, bool bigEndian, double tolerance, int s7Capacity)
        {
            List<ValuePattern> list = new List<ValuePattern>();
            // Auto calls TryAdd with throwOnError false for each encoding, big-endian first and
            // then little-endian. Input such as "300" is dropped for Byte but still yields 01 2C
            // and 2C 01 for Word. Encodings whose bytes do not depend on the order (Byte, BCD,
            // text, Real, LReal, S7 strings) give two patterns with identical bytes.
            if (encoding == ValueEncoding.Auto)
            {
                foreach (ValueEncoding e in AutoEncodings)
                {
                    TryAdd(list, text, e, true, tolerance, s7Capacity, false);
                    TryAdd(list, text, e, false, tolerance, s7Capacity, false);
                }
            }
            else
            {
                // A single chosen encoding rethrows parse and range errors so the caller can show
                // them.
                TryAdd(list, text, encoding, bigEndian, tolerance, s7Capacity, true);
            }
            return list;
        }

        /// <summary>
        /// Builds one pattern and appends it; on any exception it either rethrows or leaves the
        /// list unchanged, depending on throwOnError.
        /// </summary>
        private static void TryAdd(List<ValuePattern> list, string text, ValueEncoding e, bool bigEndian, double tolerance, int s7Capacity, bool throwOnError)
        {
            try
            {
                list.Add(Make(text, e, bigEndian, tolerance, s7Capacity));
            }
            catch
            {
                // 自动枚举可能有不适合的解析（如超量字符串、超大数等），静默跳过
                if (throwOnError) throw;
            }
        }

        /// <summary>
        /// Byte through BCD32 parse with the current culture, and Real and LReal with invariant
        /// culture. Input out of range throws OverflowException or ArgumentException before
        /// anything is returned.
        /// </summary>
        private static ValuePattern Make(string text, ValueEncoding e, bool bigEndian, double tolerance, int s7Capacity)
        {
            switch (e)
            {
                case ValueEncoding.Byte:
                    {
                        // A single byte, 0..255; order is irrelevant and the label always says
                        // little-endian.
                        byte[] data = { byte.Parse(text) };
                        return NewPattern(e, "Byte", data, 1, "B", false);
                    }
                case ValueEncoding.Word:
                    {
                        // Example: "300" is 0x012C, giving 01 2C with bigEndian and 2C 01 without.
                        byte[] data = UIntBytes(ushort.Parse(text), 2, bigEndian);
                        return NewPattern(e, "Word", data, 2, "W", bigEndian);
                    }
                case ValueEncoding.Int:
                    {
                        // Negative values are sign-extended by the casts and then masked to 16
                        // bits: "-2" becomes 0xFFFE, so FF FE in either order.
                        byte[] data = UIntBytes((ulong)short.Parse(text) & 0xFFFF, 2, bigEndian);
                        return NewPattern(e, "Int", data, 2, "W", bigEndian);
                    }
                case ValueEncoding.DWord:
                    {
                        byte[] data = UIntBytes(uint.Parse(text), 4, bigEndian);
                        return NewPattern(e, "DWord", data, 4, "X", bigEndian);
                    }
                case ValueEncoding.DInt:
                    {
                        // Same two's-complement masking at 32 bits: "-1" gives FF FF FF FF.
                        byte[] data = UIntBytes((ulong)(long)int.Parse(text) & 0xFFFFFFFFUL, 4, bigEndian);
                        return NewPattern(e, "DInt", data, 4, "X", bigEndian);
                    }
                case ValueEncoding.Real:
                    {
                        // Real and LReal carry no RawBytes. Matching compares the decoded number
                        // with TargetFloat or TargetDouble within Tolerance, at 4- or 8-byte
                        // alignment. Character is the parsed value printed back, so "1.50" shows
                        // as "1.5".
                        float f = float.Parse(text, CultureInfo.InvariantCulture);
                        return new ValuePattern
                        {
                            Encoding = e, Name = "Real", Character = Convert.ToString(f, CultureInfo.InvariantCulture), TargetFloat = f,
                            Approximation = true, Tolerance = tolerance, AlignmentRequired = 4, SuggestedS7Type = "X"
                        };
                    }
                case ValueEncoding.LReal:
                    {
                        // Same as Real but 8 bytes wide, with TargetDouble keeping full double
                        // precision.
                        double d = double.Parse(text, CultureInfo.InvariantCulture);
                        return new ValuePattern
                        {
                            Encoding = e, Name = "LReal", Character = Convert.ToString(d, CultureInfo.InvariantCulture), TargetDouble = d,
                            Approximation = true, Tolerance = tolerance, AlignmentRequired = 8, SuggestedS7Type = "X"
                        };
                    }
                case ValueEncoding.Bcd16:
                    {
                        ushort v = ushort.Parse(text);
                        // ushort.Parse already rejects values above 65535; this narrows the range
                        // to four decimal digits.
                        if (v > 9999) throw new ArgumentException("BCD16 范围 0~9999");
                        // Packed BCD puts one decimal digit in each nibble, high digits first:
                        // 1234 gives digits 1, 2, 3, 4 and bytes 0x12 0x34. The bytes never depend
                        // on bigEndian; only the label does.
                        byte[] digits = {
                            (byte)((v / 1000) % 10), (byte)((v / 100) % 10),
                            (byte)((v / 10) % 10), (byte)(v % 10)
                        };
                        byte[] bytes = { (byte)((digits[0] << 4) | digits[1]), (byte)((digits[2] << 4) | digits[3]) };
                        return NewPattern(e, "BCD16", bytes, 2, "W", bigEndian);
                    }
                case ValueEncoding.Bcd32:
                    {
                        uint v = uint.Parse(text);
                        if (v > 99999999) throw new ArgumentException("BCD32 范围 0~99999999");
                        // D8 left-pads with zeros to eight digits, so 123456 becomes "00123456".
                        // Each pair of characters forms one byte, giving 00 12 34 56.
                        string d8 = v.ToString("D8", CultureInfo.InvariantCulture);
                        byte[] bytes =
                        {
                            (byte)(((d8[0]-'0')<<4)|(d8[1]-'0')), (byte)(((d8[2]-'0')<<4)|(d8[3]-'0')),
                            (byte)(((d8[4]-'0')<<4)|(d8[5]-'0')), (byte)(((d8[6]-'0')<<4)|(d8[7]-'0'))
                        };
                        return NewPattern(e, "BCD32", bytes, 4, "X", bigEndian);
                    }
                case ValueEncoding.StringAscii:
                case ValueEncoding.StringUtf8:
                case ValueEncoding.StringGbk:
                case ValueEncoding.StringUtf16Be:
                    {
                        // Plain text is the raw encoded bytes with no header, byte-aligned.
                        // TargetInt is the character count while ByteLength is the encoded size,
                        // so "温度" is 2 characters but 6 UTF-8 bytes. ASCII is suggested as String
                        // and every other text encoding as WString. ASCIIEncoding writes
                        // characters outside ASCII as '?'.
                        Encoding enc = GetStringEncoding(e);
                        byte[] raw = enc.GetBytes(text);
                        return new ValuePattern
                        {
                            Encoding = e, Name = GetShortName(e), Character = text, RawBytes = raw,
                            TargetInt = text.Length, ByteLength = raw.Length, AlignmentRequired = 1,
                            SuggestedRecord = (e == ValueEncoding.Byte || e == ValueEncoding.StringAscii) ? RecordType.String : RecordType.WString,
                            SuggestedStringCapacity = raw.Length, IsAmbiguousRecord = false
                        };
                    }
                case ValueEncoding.S7String:
                case ValueEncoding.S7WString:
                    {
                        // S7 字符串：2 字节元数据头 + 数据区；数据区可带填充
                        //   前 2 字节是元数据（Max 0x02 + Actual），后续才是字符串实际内容
                        //   头前 2 字节本身不是文本，字符串文本放在数据区内。
                        Encoding enc = (e == ValueEncoding.S7String) ? new ASCIIEncoding() : (Encoding)new UnicodeEncoding(true, false);
                        // S7String uses ASCII bytes; S7WString uses UTF-16 big-endian, two bytes
                        // per character.
                        byte[] raw = enc.GetBytes(text);
                        RecordType r = (e == ValueEncoding.S7String) ? RecordType.S7String : RecordType.S7WString;
                        const int S7Header = 2;
                        // capacity 取法：用户显式指定时优先；否则按文本长度自动选择
                        int capacity;
                        // Any positive s7Capacity counts as explicit; 0 or a negative value
                        // selects the automatic size.
                        bool isExplicit = s7Capacity > 0;
                        if (isExplicit)
                        {
                            // 用户指定容量 —— 0 不被允许（那是自动语义），至少要能容纳文本
                            if (s7Capacity < raw.Length)
                                throw new InvalidOperationException("S7 字符串容量 " + s7Capacity + " 字节，不足以容纳文本「" + text + "」（编码 " + enc.WebName + " 后 " + raw.Length + " 字节）");
                            capacity = s7Capacity;
                        }
                        else
                        {
                            // 自动容量 = 能容纳文本的最小值，并补成偶数
                            capacity = raw.Length;
                            // The automatic size is the encoded length rounded up to even, so
                            // "ABC" (3 bytes) gets capacity 4.
                            if (capacity % 2 != 0) capacity += 1;
                        }
                        // actual 不能超过 capacity
                        int actual = Math.Min(raw.Length, capacity);
                        // Max 和 Actual 都补成偶数
                        if (capacity % 2 != 0) capacity += 1;
                        // The header's length byte is rounded up to even as well, so for "ABC"
                        // actual becomes 4, not 3. An explicit capacity of 5 has already become 6
                        // in the rounding just before.
                        if (actual % 2 != 0) actual += 1;
                        // 整个数据区的总字节数：头 2 + 容量
                        int totalDataArea = S7Header + capacity;
                        // 数据区不足时补 0x00（按容量补足）
                        byte[] data = new byte[totalDataArea];
                        // The first header byte is always 0x02 and the second is the rounded
                        // actual length; the (byte) cast keeps only the low 8 bits. For "ABC" with
                        // automatic size the data is 02 04 41 42 43 00, six bytes.
                        data[0] = 0x02;
                        data[1] = (byte)actual;
                        // Copies the text in after the header; bytes between the text and the
                        // capacity stay 0x00.
                        Array.Copy(raw, 0, data, S7Header, Math.Min(raw.Length, capacity));
                        // NewPattern supplies the hex label. The fields set after it override
                        // length, TargetInt and alignment, so ByteLength covers header plus
                        // capacity and the pattern is tried at every byte offset.
                        ValuePattern p = NewPattern(e, GetShortName(e), data, 1, "B", false);
                        p.SuggestedRecord = r;
                        p.SuggestedStringCapacity = capacity;
                        p.IsAmbiguousRecord = true;
                        p.Character = text;
                        p.TargetInt = actual;
                        p.ByteLength = totalDataArea;
                        p.AlignmentRequired = 1;
                        p.CapacityIsExplicit = isExplicit;
                        return p;
                    }
                default:
                    // Auto itself is not a concrete encoding and ends here.
                    throw new NotSupportedException("不支持的编码：" + e);
            }
        }

        // 通用模式：用指定编码按字节列表生成 ValuePattern
        private static ValuePattern NewPattern(ValueEncoding code, string name, byte[] bytes, int align, string s7Type, bool bigEndian)
        {
            // Shared shape for fixed-size numeric patterns, with a Character label such as "[Word
            // 大端] 01 2C". TargetInt comes from UIntFrom with size 1, so it holds only the first
            // byte.
            return new ValuePattern
            {
                Encoding = code,
                Name = name,
                Character = "[" + name + (bigEndian ? " 大端" : " 小端") + "] " + AddressBook.ToHex(bytes),
                RawBytes = bytes,
                TargetInt = (long)UIntFrom(bytes, 1, bigEndian),
                BigEndian = bigEndian,
                ByteLength = bytes.Length,
                AlignmentRequired = align,
                SuggestedS7Type = s7Type
            };
        }

        /// <summary>
        /// Short names that become the pattern Name for text and S7 string encodings.
        /// </summary>
        private static string GetShortName(ValueEncoding e)
        {
            switch (e)
            {
                case ValueEncoding.StringAscii: return "ASCII";
                case ValueEncoding.StringUtf8: return "UTF-8";
                case ValueEncoding.StringGbk: return "GBK";
                case ValueEncoding.StringUtf16Be: return "UTF-16BE";
                case ValueEncoding.S7String: return "S7String";
                case ValueEncoding.S7WString: return "S7WString";
                default: return e.ToString();
            }
        }

        /// <summary>
        /// Returns a new Encoding on each call: UTF-8 without BOM, UTF-16 big-endian without BOM,
        /// and GBK looked up by name. Non-text encodings throw.
        /// </summary>
        private static Encoding GetStringEncoding(ValueEncoding e)
        {
            switch (e)
            {
                case ValueEncoding.StringAscii: return new ASCIIEncoding();
                case ValueEncoding.StringUtf8: return new UTF8Encoding(false);
                case ValueEncoding.StringGbk: return Encoding.GetEncoding("GBK");
                case ValueEncoding.StringUtf16Be: return new UnicodeEncoding(true, false);
                default: throw new ArgumentOutOfRangeException(nameof(e));
            }
        }

        /// <summary>
        /// Writes the low `size` bytes of value, most significant first when big-endian and least
        /// significant first otherwise. 0x012C with size 2 gives 01 2C or 2C 01; bits above `size`
        /// bytes are dropped.
        /// </summary>
        private static byte[] UIntBytes(ulong value, int size, bool bigEndian)
        {
            byte[] b = new byte[size];
            if (bigEndian)
            {
                for (int i = 0; i < size; i++) { b[i] = (byte)((value >> ((size - 1 - i) * 8)) & 0xFF); }
            }
            else
            {
                for (int i = 0; i < size; i++) { b[i] = (byte)((value >> (i * 8)) & 0xFF); }
            }
            return b;
        }

        private static bool TryParseLong(string text, out long value)
        {
            // Null becomes empty, surrounding spaces are trimmed, and parsing uses invariant
            // culture.
            return long.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryParseDouble(string text, out double value)
        {
            // Same null and trim handling, accepting decimal points and exponents.
            return double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        // 解析用户输入的十六进制字符串（支持空格/逗号/换行分隔）
        public static byte[] ParseHexBytes(string text)
        {
            // Accepts one leading 0x, then removes spaces, commas, semicolons, tabs and line
            // breaks, so "0x12, 34" gives 12 34. An odd digit count or any other character throws
            // ArgumentException. Empty input yields an empty array.
            string clean = (text ?? "").Trim();
            if (clean.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) clean = clean.Substring(2);
            clean = clean.Replace(" ", "").Replace(",", "").Replace(";", "").Replace("\r", "").Replace("\n", "").Replace("\t", "");
            if (clean.Length % 2 != 0) throw new ArgumentException("十六进制长度必须为偶数");
            foreach (char c in clean)
            {
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!ok) throw new ArgumentException("不是合法的十六进制字符：" + c);
            }
            byte[] bytes = new byte[clean.Length / 2];
            for (int i = 0; i < bytes.Length; i++) { bytes[i] = Convert.ToByte(clean.Substring(i * 2, 2), 16); }
            return bytes;
        }

        // 把命中数据解码成人类可读字符
        public static string Decode(ValuePattern p, byte[] bytes, int bitNumber)
        {
            // Word, Int, DWord and DInt read the bytes in the order the pattern was built in; the
            // other numeric cases read them as big-endian. bitNumber is not used.
            switch (p.Encoding)
            {
                case ValueEncoding.Byte:
                    if (bytes.Length < 1) return "";
                    return bytes[0].ToString();
                case ValueEncoding.Word:
                    return UIntFrom(bytes, 2, p.BigEndian).ToString();
                case ValueEncoding.Int:
                    {
                        ulong u = UIntFrom(bytes, 2, p.BigEndian);
                        // Two's complement by hand: FF FE reads as 65534, which is above 32767, so
                        // 65534 - 65536 = -2.
                        return (u > 32767 ? (double)((int)u - 65536) : u).ToString();
                    }
                case ValueEncoding.DWord:
                    return UIntFrom(bytes, 4, p.BigEndian).ToString();
                case ValueEncoding.DInt:
                    // The cast to int reinterprets the 32 bits, so FF FF FF FF prints -1.
                    return ((int)UIntFrom(bytes, 4, p.BigEndian)).ToString();
                case ValueEncoding.Real:
                    return SingleFrom(bytes, true).ToString(CultureInfo.InvariantCulture);
                case ValueEncoding.LReal:
                    return DoubleFrom(bytes, true).ToString(CultureInfo.InvariantCulture);
                case ValueEncoding.Bcd16:
                    {
                        // Each nibble is one decimal digit: 0x12 0x34 gives hi 12 and lo 34, so
                        // 1234.
                        ushort hi = (ushort)((bytes[0] >> 4) * 10 + (bytes[0] & 0x0F));
                        ushort lo = (ushort)((bytes[1] >> 4) * 10 + (bytes[1] & 0x0F));
                        return (hi * 100 + lo).ToString();
                    }
                case ValueEncoding.Bcd32:
                    {
                        // Four bytes are read as two four-digit halves: 00 12 34 56 gives 12 and
                        // 3456, so 12 * 10000 + 3456 = 123456.
                        uint hi = (uint)(((bytes[0]>>4)*10+(bytes[0]&0x0F))*100
                                      + ((bytes[1]>>4)*10+(bytes[1]&0x0F)));
                        uint lo = (uint)(((bytes[2]>>4)*10+(bytes[2]&0x0F))*100
                                      + ((bytes[3]>>4)*10+(bytes[3]&0x0F)));
                        return ((long)hi * 10000 + lo).ToString();
                    }
                case ValueEncoding.StringAscii:
                case ValueEncoding.StringUtf8:
                case ValueEncoding.StringGbk:
                case ValueEncoding.StringUtf16Be:
                    // Plain text decodes the whole window, including any bytes after the text.
                    return GetStringEncoding(p.Encoding).GetString(bytes);
                case ValueEncoding.S7String:
                case ValueEncoding.S7WString:
                    // S7 字符串：前 2 字节是头部元数据（容量 + 长度），后续才是实际内容
                    if (bytes.Length >= 2)
                    {
                        // The length comes from header byte 1 and is capped by the bytes after the
                        // header. For 02 04 41 42 43 00 it copies 41 42 43 00.
                        int actual = bytes[1];
                        if (actual <= 0) return "";
                        // 实际内容字节数不能超过命中数组中的剩余可读字节数
                        int available = bytes.Length - 2;
                        int totalCopy = Math.Min(actual, available);
                        if (totalCopy <= 0) return "";
                        byte[] slot = new byte[totalCopy];
                        Array.Copy(bytes, 2, slot, 0, totalCopy);
                        return ((p.Encoding == ValueEncoding.S7String) ? (Encoding)new ASCIIEncoding() : new UnicodeEncoding(true, false)).GetString(slot);
                    }
                    return "";
                default:
                    // Any encoding without its own case is shown as hex.
                    return "0x" + AddressBook.ToHex(bytes);
            }
        }

        // 判断读回的字节是否匹配此模式
        public static bool Matches(ValuePattern p, byte[] actual, int bitNumber)
        {
            // 位模式：按 bit number 取那一位作为"命中"。
            if (p.SuggestedS7Type == "X" && p.AlignmentRequired == 1)
            {
                // Bit mode applies to X-typed patterns with byte alignment. Only bit bitNumber of
                // the first byte decides the match, so 0x20 with bit 5 matches.
                if (actual.Length < 1) return false;
                return ((actual[0] >> bitNumber) & 1) != 0;
            }
            // Real and LReal never compare bytes; FloatClose decides for them.
            if (p.Encoding == ValueEncoding.Real || p.Encoding == ValueEncoding.LReal)
            {
                return FloatClose(p, actual);
            }
            // S7 字符串模式：读回长度须覆盖 2 字节头 + 容量，再逐字节比较
            if (p.Encoding == ValueEncoding.S7String || p.Encoding == ValueEncoding.S7WString)
            {
                // The read must cover header plus capacity. Then all ByteLength bytes are
                // compared, so the length byte and the zero padding must agree too.
                if (actual.Length < 2) return false;
                int capacity = p.SuggestedStringCapacity;
                if (actual.Length < capacity + 2) return false;
                int toCompare = Math.Min(p.ByteLength, actual.Length);
                for (int i = 0; i < toCompare; i++)
                {
                    if (actual[i] != p.RawBytes[i]) return false;
                }
                return true;
            }
            // Other patterns need at least ByteLength bytes; any extra bytes in the window are
            // ignored.
            if (actual.Length < p.ByteLength) return false;
            for (int i = 0; i < p.ByteLength; i++)
            {
                if (actual[i] != p.RawBytes[i]) return false;
            }
            return true;
        }

        // 浮点模式：容差匹配
        public static bool FloatClose(ValuePattern p, byte[] actual)
        {
            // Non-float patterns fall back to an exact comparison of the first ByteLength bytes.
            if (p.Encoding != ValueEncoding.Real && p.Encoding != ValueEncoding.LReal)
            {
                for (int i = 0; i < p.ByteLength; i++)
                {
                    if (actual[i] != p.RawBytes[i]) return false;
                }
                return true;
            }

            if (p.Encoding == ValueEncoding.Real)
            {
                // Both branches read big-endian, and a match means |value − target| ≤ Tolerance.
                // Target 1.5 with tolerance 0.01 accepts 1.505 and rejects 1.52. A NaN read never
                // matches.
                float value = SingleFrom(actual, true);
                return Math.Abs(value - p.TargetFloat) <= p.Tolerance;
            }
            else
            {
                double value = DoubleFrom(actual, true);
                return Math.Abs(value - p.TargetDouble) <= p.Tolerance;
            }
        }

        /// <summary>
        /// Assembles `size` bytes into an unsigned number, with bytes[0] most significant when
        /// big-endian. 01 2C gives 300 big-endian and 11265 little-endian; size 1 reads bytes[0]
        /// either way.
        /// </summary>
        public static ulong UIntFrom(byte[] bytes, int size, bool bigEndian)
        {
            ulong v = 0;
            if (bigEndian)
            {
                for (int i = 0; i < size; i++) { v = (v << 8) | bytes[i]; }
            }
            else
            {
                for (int i = size - 1; i >= 0; i--) { v = (v << 8) | bytes[i]; }
            }
            return v;
        }

        public static float SingleFrom(byte[] bytes, bool bigEndian)
        {
            // Clones first so the caller's array is not reversed. The bytes are reversed when the
            // wanted order differs from the host's, and at least 4 bytes are needed.
            byte[] b = (byte[])bytes.Clone();
            if (bigEndian == BitConverter.IsLittleEndian) Array.Reverse(b, 0, 4);
            return BitConverter.ToSingle(b, 0);
        }

        public static double DoubleFrom(byte[] bytes, bool bigEndian)
        {
            // Same as SingleFrom with 8 bytes.
            byte[] b = (byte[])bytes.Clone();
            if (bigEndian == BitConverter.IsLittleEndian) Array.Reverse(b, 0, 8);
            return BitConverter.ToDouble(b, 0);
        }

        // 给界面用的简短摘要
        public static string ToPreview(List<ValuePattern> patterns)
        {
            // One line per pattern: name, two spaces, hex bytes. Real and LReal have no RawBytes,
            // so they show only their name.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < patterns.Count; i++)
            {
                ValuePattern p = patterns[i];
                if (i > 0) sb.Append(Environment.NewLine);
                sb.Append(p.Name).Append("  ").Append(AddressBook.ToHex(p.RawBytes));
            }
            return sb.ToString();
        }
    }
}
