/*
 * Turns search results into address text, readable type hints and alignment labels, and parses the
 * DB number list. Everything is static and keeps no state. ValueCodec and the search code use
 * ToHex, while results formatting combines AreaName, Format, SuggestedType and AlignmentText.
 */
using System;
using System.Collections.Generic;
using System.Text;
using zenrelin.s7netplus;

// 地址与区域工具：把"命中位置"格式化成工程里能用的地址。

namespace zenrelin.SiemensSearcher
{
    public static class AddressBook
    {
        // 把 DataType 映射成地址区名（DB 用具体 DB 号，其余区可忽略 db）。
        public static string AreaName(DataType dt, int db)
        {
            // Only DataBlock includes the number, as in DB5; other areas ignore db.
            switch (dt)
            {
                case DataType.DataBlock: return "DB" + db;
                case DataType.Input: return "输入I";
                case DataType.Output: return "输出Q";
                case DataType.Memory: return "标志M";
                case DataType.Timer: return "定时器T";
                case DataType.Counter: return "计数器C";
                default: return dt.ToString();
            }
        }

        // 生成地址文本，按字节长度决定是 DBB / DBW / DBD / M1.0 这类
        public static string Format(DataType dt, int db, int offset, int byteLength, int bitNumber)
        {
            // DB addresses pick DBB, DBW or DBD by length: DB5 at offset 10 with length 2 gives
            // DB5DBW10, and length 8 gives DB5DBB10(+7字节).
            if (dt == DataType.DataBlock)
            {
                if (byteLength == 1) return AreaName(dt, db) + "DBB" + offset;
                if (byteLength == 2) return AreaName(dt, db) + "DBW" + offset;
                if (byteLength == 4) return AreaName(dt, db) + "DBD" + offset;
                return AreaName(dt, db) + "DBB" + offset + "(+" + (byteLength - 1) + "字节)";
            }
            else
            {
                // Outside DBs, a bit number of 0 or more takes precedence over the length and
                // gives e.g. 标志M3.5; pass a negative bit for the byte-wide forms.
                if (bitNumber >= 0) return AreaName(dt, db) + offset + "." + bitNumber;
                if (byteLength == 1) return AreaName(dt, db) + "B" + offset;
                if (byteLength == 2) return AreaName(dt, db) + "W" + offset;
                if (byteLength == 4) return AreaName(dt, db) + "D" + offset;
                return AreaName(dt, db) + "B" + offset + "(+" + (byteLength - 1) + "字节)";
            }
        }

        // 把编码模式翻译为 DB 记录格式建议文字（非核心逻辑，仅给结果栏用来显示）
        // 说明：不做偏移或对齐的校验
        public static string SuggestedType(DataType dt, ValuePattern p)
        {
            // S7 String / WString：按记录类型给出完整建议
            switch (p.SuggestedRecord)
            {
                // The record kind is checked first. Text and S7 string patterns built by
                // ValueCodec always set one of these four, so they return here together with their
                // capacity.
                case RecordType.String:
                    return "字符串 String[" + p.SuggestedStringCapacity + "] （byte 6 起）";
                case RecordType.WString:
                    return "宽字符串 WString[" + p.SuggestedStringCapacity + "] （word+word 开 冗2+8+字节数据）";
                case RecordType.S7String:
                    return "S7-string：冗2字节(头02+实际长度) + 数据" + p.SuggestedStringCapacity + "字节，共" + p.ByteLength + "字节(byte 2 起)";
                case RecordType.S7WString:
                    return "S7-WString：冗4字节(2 cap + 2 len word) + 数据" + p.SuggestedStringCapacity + "字节，共" + p.ByteLength + "字节(word 2 起)";
                default: break;
            }
            // 数值类（Numeric）
            switch (p.Encoding)
            {
                // Numeric encodings come next. The string cases further down are reached only by
                // patterns whose record kind is none of the four above.
                case ValueEncoding.Byte: return "Byte（1 字节）";
                case ValueEncoding.Word: return "Word（2 字节，b16 / uint16）";
                case ValueEncoding.Int: return "Int（2 字节，b16 / int16）";
                case ValueEncoding.DWord: return "DWord（4 字节，b32 / uint32）";
                case ValueEncoding.DInt: return "DInt（4 字节，b32 / int32）";
                case ValueEncoding.Real: return "Real（4 字节，float32） —— 需要 4 字节对齐";
                case ValueEncoding.LReal: return "Double（8 字节，float64） —— 需要 8 字节对齐";
                case ValueEncoding.Bcd16: return "BCD16（2 字节 压缩 BCD，b16）";
                case ValueEncoding.Bcd32: return "BCD32（4 字节 压缩 BCD，b32）";
                default: break;
            }
            // 普通字符串
            switch (p.Encoding)
            {
                case ValueEncoding.StringAscii: return "String[N]（按实际长度自动 = " + p.ByteLength + "）";
                case ValueEncoding.StringUtf8: return "String[N]（按 UTF-8 编码长度自动 = " + p.ByteLength + "）";
                case ValueEncoding.StringGbk: return "String[N]（按 GBK 编码长度自动 = " + p.ByteLength + "）";
                case ValueEncoding.StringUtf16Be: return "String[N]（按 UTF-16BE 编码长度自动 = " + p.ByteLength + "）";
                default: break;
            }
            // Fallback: a bit hint for byte-aligned X patterns, otherwise a byte array of
            // ByteLength.
            if (p.AlignmentRequired == 1 && p.SuggestedS7Type == "X") return "Bool（1 字节 bit 位）";
            return "ByteArray[" + p.ByteLength + "]";
        }

        // 给结果行用的 "几字节对齐" 中文说明
        public static string AlignmentText(int offset)
        {
            // The largest alignment is tested first because a multiple of 8 is also a multiple of
            // 4 and 2. Offset 12 gives 4字节对齐, 0 gives 8字节对齐 and 7 gives 非偶地址.
            if (offset % 8 == 0) return "8字节对齐";
            if (offset % 4 == 0) return "4字节对齐";
            if (offset % 2 == 0) return "2字节对齐";
            return "非偶地址";
        }

        // 解析 DB 号列表，例如 "1-10" 或 "1, 2, 3" 或 "30"
        public static bool TryParseDbList(string text, out List<int> list, out string error)
        {
            // Commas or semicolons separate items, and an item with a dash is an inclusive range:
            // "1-3; 7" yields 1, 2, 3, 7. Duplicates are kept and numbers must lie in 1..1000. The
            // first bad item stops parsing, sets error, and leaves the list holding what was added
            // so far.
            list = new List<int>();
            error = null;
            foreach (string seg in (text ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string seg2 = seg.Trim();
                if (seg2.Length == 0) continue;
                if (seg2.Contains("-"))
                {
                    // Splits at the first dash only, so "-5" has an empty start and fails, and
                    // "3-4-5" fails on "4-5".
                    string[] parts = seg2.Split(new char[] { '-' }, 2);
                    int s, e;
                    if (!int.TryParse(parts[0].Trim(), out s)) { error = "DB 号起始无效：" + parts[0]; return false; }
                    if (!int.TryParse(parts[1].Trim(), out e)) { error = "DB 号结尾无效：" + parts[1]; return false; }
                    if (s > e) { error = "DB 号范围起止反了：" + seg2; return false; }
                    if (s < 1 || e > 1000) { error = "DB 号必须介于 1~1000 之间"; return false; }
                    for (int i = s; i <= e; i++) list.Add(i);
                }
                else
                {
                    int d;
                    if (!int.TryParse(seg2, out d)) { error = "DB 号无效：" + seg2; return false; }
                    if (d < 1 || d > 1000) { error = "DB 号必须介于 1~1000 之间"; return false; }
                    list.Add(d);
                }
            }
            // Blank input, or input made only of separators, ends here.
            if (list.Count == 0) { error = "没有解析到任何 DB 号"; return false; }
            return true;
        }

        public static string ToHex(byte[] bytes)
        {
            // Uppercase two-digit hex separated by single spaces, e.g. 01 2C; null gives an empty
            // string.
            if (bytes == null) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(bytes[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
