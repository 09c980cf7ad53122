/*
 * The connection to one S7 controller over ISO-on-TCP (RFC 1006). It connects to the IP, port,
 * rack, slot and CPU type of the user's settings within their timeout: TPKT framing, a COTP
 * connection request with the TSAPs of the CPU type, then S7 setup communication, which fixes the
 * PDU size. Reads are S7 "read var" requests of one item each, split so that every answer fits the
 * PDU; writes are "write var" requests split the same way. A return code other than success becomes an exception whose message says what failed; a
 * read past an area's end or of a missing DB names 地址 / 范围 / 越界 / 不可用, the words the search
 * takes for the end of an area. One lock covers connecting and every request, so the search thread
 * and the monitor thread can share one Plc. A broken connection is closed and opened again by the
 * next request.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using zenrelin.s7netplus;
using zenrelin.s7netplus.Protocol;

namespace zenrelin.SiemensSearcher
{
    public sealed class Plc
    {
        /// <summary>TPKT header (4) plus COTP data header (3) in front of every S7 message.</summary>
        private const int IsoHeader = 7;
        private readonly UserSettings _settings;
        private readonly object _sync = new object();
        private TcpClient _client;
        private NetworkStream _stream;
        /// <summary>The settings the open connection was made with; a change reconnects.</summary>
        private string _endpoint;
        private int _pdu;
        private ushort _sequence;

        public Plc() : this(SettingsStore.Load()) { }

        /// <summary>The settings are read again at every connect, so edits made to them take effect then.</summary>
        public Plc(UserSettings settings)
        {
            _settings = settings ?? new UserSettings();
        }

        public bool TryEnsureConnected(out string error)
        {
            try
            {
                lock (_sync) EnsureConnected();
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public byte[] ReadBytes(SearchArea area, int db, int offset, int count) { return Read(area, db, offset, count); }
        public byte[] ReadStruct(SearchArea area, int db, int length) { return Read(area, db, 0, length); }
        public byte[] ReadStruct(SearchArea area, int db, int offset, int length) { return Read(area, db, offset, length); }
        public byte[] ReadInputs(int offset, int count) { return Read(SearchArea.Input, 0, offset, count); }
        public byte[] ReadOutputs(int offset, int count) { return Read(SearchArea.Output, 0, offset, count); }
        public byte[] ReadMerkers(int offset, int count) { return Read(SearchArea.Merker, 0, offset, count); }

        /// <summary>Reads a hit's bytes again and decodes them with its pattern.</summary>
        public PlcRawRead ReadRawBytes(SearchHit hit)
        {
            byte[] raw = Read(hit.ToAreaTarget().Type, hit.DbNumber, hit.Offset, hit.ByteLength);
            string value = ValueCodec.Decode(hit.Pattern, raw, hit.BitNumber);
            StringBuilder ascii = new StringBuilder();
            foreach (byte b in raw) ascii.Append(b >= 32 && b < 127 ? (char)b : '.');
            return new PlcRawRead
            {
                Raw = raw,
                Hex = AddressBook.ToHex(raw),
                ValueText = value,
                ValueKeyText = hit.Pattern.Name + "=" + value,
                AsciiText = ascii.ToString(),
                LastResourceInfo = hit.FullAddress + "，" + raw.Length + " 字节"
            };
        }

        private byte[] Read(SearchArea area, int db, int offset, int count)
        {
            byte[] result = new byte[count];
            lock (_sync)
            {
                EnsureConnected();
                // An answer carries 18 bytes besides the data: S7 header 12, parameter 2, item header 4.
                int max = _pdu - 18;
                for (int done = 0; done < count; done += max)
                {
                    int n = Math.Min(max, count - done);
                    byte[] param = new byte[14];
                    param[0] = 0x04; // read var
                    param[1] = 1;
                    WriteItem(param, 2, area, db, offset + done, n);
                    byte[] answer = Exchange(param, new byte[0]);
                    int item = IsoHeader + 12 + 2;
                    CheckReturnCode(answer[item], area, db, offset + done, n);
                    int length = (answer[item + 2] << 8) | answer[item + 3];
                    // Transport size 3 (bit) and 4 (byte/word) give the length in bits, the others in bytes.
                    if (answer[item + 1] == 0x03 || answer[item + 1] == 0x04) length /= 8;
                    if (length != n) throw new IOException("PLC 返回 " + length + " 字节，请求的是 " + n + " 字节");
                    Array.Copy(answer, item + 4, result, done, n);
                }
            }
            return result;
        }

        /// <summary>Writes the bytes at offset with S7 "write var" requests of one item each, split to fit the PDU.</summary>
        public void WriteBytes(SearchArea area, int db, int offset, byte[] data)
        {
            lock (_sync)
            {
                EnsureConnected();
                // A request carries 28 bytes besides the data: S7 header 10, parameter 14, item header 4.
                int max = _pdu - 28;
                for (int done = 0; done < data.Length; done += max)
                {
                    int n = Math.Min(max, data.Length - done);
                    byte[] param = new byte[14];
                    param[0] = 0x05; // write var
                    param[1] = 1;
                    WriteItem(param, 2, area, db, offset + done, n);
                    byte[] value = new byte[4 + n];
                    value[1] = 0x04; // transport size BYTE/WORD/DWORD, length in bits
                    value[2] = (byte)((n * 8) >> 8);
                    value[3] = (byte)(n * 8);
                    Array.Copy(data, done, value, 4, n);
                    byte[] answer = Exchange(param, value);
                    CheckReturnCode(answer[IsoHeader + 12 + 2], area, db, offset + done, n);
                }
            }
        }

        /// <summary>Writes one 12-byte S7ANY item addressing count bytes at offset.</summary>
        private static void WriteItem(byte[] buf, int at, SearchArea area, int db, int offset, int count)
        {
            int bitAddress = offset * 8;
            byte[] item =
            {
                0x12, 0x0A, 0x10, 0x02, // variable specification, length, syntax id S7ANY, transport size BYTE
                (byte)(count >> 8), (byte)count, (byte)(db >> 8), (byte)db, (byte)(DataType)area,
                (byte)(bitAddress >> 16), (byte)(bitAddress >> 8), (byte)bitAddress
            };
            Array.Copy(item, 0, buf, at, item.Length);
        }

        private static void CheckReturnCode(byte code, SearchArea area, int db, int offset, int count)
        {
            ReadWriteErrorCode rc = (ReadWriteErrorCode)code;
            if (rc == ReadWriteErrorCode.Success) return;
            string where = (area == SearchArea.DB ? "DB" + db : new AreaTarget { Type = area }.Title) + " 偏移 " + offset + " 长度 " + count;
            switch (rc)
            {
                case ReadWriteErrorCode.AddressOutOfRange: throw new InvalidOperationException("地址越界：" + where + " 超出区域范围");
                case ReadWriteErrorCode.ObjectDoesNotExist: throw new InvalidOperationException("对象不存在，区域不可用：" + where);
                case ReadWriteErrorCode.AccessingObjectNotAllowed: throw new InvalidOperationException("拒绝访问：" + where);
                case ReadWriteErrorCode.HardwareFault: throw new InvalidOperationException("PLC 硬件故障：" + where);
                case ReadWriteErrorCode.DataTypeNotSupported: throw new InvalidOperationException("数据类型不支持：" + where);
                case ReadWriteErrorCode.DataTypeInconsistent: throw new InvalidOperationException("数据类型不一致：" + where);
                default: throw new InvalidOperationException("PLC 返回码 0x" + code.ToString("X2") + "：" + where);
            }
        }

        private void EnsureConnected()
        {
            string endpoint = _settings.Ip + ":" + _settings.Port + "/" + _settings.Rack + "/" + _settings.Slot + "/" + _settings.Cpu;
            if (_stream != null && endpoint == _endpoint) return;
            Close();
            try
            {
                _client = new TcpClient();
                IAsyncResult pending = _client.BeginConnect(_settings.Ip, _settings.Port, null, null);
                if (!pending.AsyncWaitHandle.WaitOne(_settings.Timeout))
                    throw new TimeoutException(_settings.Timeout + " ms 内没有应答");
                _client.EndConnect(pending);
                _client.ReceiveTimeout = _client.SendTimeout = _settings.Timeout;
                _stream = _client.GetStream();

                // COTP connection request with the source and destination TSAPs of the CPU type.
                CpuType cpu;
                if (!Enum.TryParse(_settings.Cpu, true, out cpu)) cpu = CpuType.S71200;
                byte[] local = { 0x01, 0x00 };
                byte[] remote = { 0x03, (byte)((_settings.Rack << 5) | _settings.Slot) };
                if (cpu == CpuType.S7200) { local = new byte[] { 0x10, 0x00 }; remote = new byte[] { 0x10, 0x01 }; }
                else if (cpu == CpuType.S7200Smart) { local = new byte[] { 0x10, 0x00 }; remote = new byte[] { 0x03, 0x00 }; }
                else if (cpu == CpuType.Logo0BA8) { remote = new byte[] { 0x02, 0x00 }; }
                byte[] cr =
                {
                    0x03, 0x00, 0x00, 0x16, 0x11, 0xE0, 0x00, 0x00, 0x00, 0x01, 0x00,
                    0xC0, 0x01, 0x0A, 0xC1, 0x02, local[0], local[1], 0xC2, 0x02, remote[0], remote[1]
                };
                _stream.Write(cr, 0, cr.Length);
                byte[] cc = ReceiveFrame();
                if (cc.Length < 6 || cc[5] != 0xD0) throw new IOException("PLC 拒绝了 COTP 连接（机架/插槽或 CPU 类型不符）");

                // Setup communication, asking for a PDU of 960 bytes.
                _pdu = 960;
                byte[] answer = Exchange(new byte[] { 0xF0, 0x00, 0x00, 0x01, 0x00, 0x01, 0x03, 0xC0 }, new byte[0]);
                _pdu = (answer[IsoHeader + 12 + 6] << 8) | answer[IsoHeader + 12 + 7];
                if (_pdu < 20) throw new IOException("PLC 协商的 PDU 太小：" + _pdu);
                _endpoint = endpoint;
            }
            catch (Exception ex)
            {
                Close();
                throw new IOException("连接 PLC " + _settings.Ip + ":" + _settings.Port + " 失败：" + ex.Message, ex);
            }
        }

        /// <summary>Sends one S7 job and returns the whole answer frame after checking its header.</summary>
        private byte[] Exchange(byte[] param, byte[] data)
        {
            int length = IsoHeader + 10 + param.Length + data.Length;
            byte[] frame = new byte[length];
            _sequence++;
            byte[] head =
            {
                0x03, 0x00, (byte)(length >> 8), (byte)length, 0x02, 0xF0, 0x80,
                0x32, 0x01, 0x00, 0x00, (byte)(_sequence >> 8), (byte)_sequence,
                (byte)(param.Length >> 8), (byte)param.Length, (byte)(data.Length >> 8), (byte)data.Length
            };
            Array.Copy(head, frame, head.Length);
            Array.Copy(param, 0, frame, head.Length, param.Length);
            Array.Copy(data, 0, frame, head.Length + param.Length, data.Length);
            byte[] answer;
            try
            {
                _stream.Write(frame, 0, frame.Length);
                answer = ReceiveFrame();
            }
            catch (Exception ex)
            {
                Close();
                throw new IOException("与 PLC 的连接中断：" + ex.Message, ex);
            }
            if (answer.Length < IsoHeader + 12 || answer[IsoHeader] != 0x32 || answer[IsoHeader + 1] != 0x03)
                throw new IOException("PLC 应答格式不对");
            if (answer[IsoHeader + 10] != 0 || answer[IsoHeader + 11] != 0)
                throw new InvalidOperationException("PLC 拒绝请求：错误类 0x" + answer[IsoHeader + 10].ToString("X2") + " 代码 0x" + answer[IsoHeader + 11].ToString("X2"));
            return answer;
        }

        private byte[] ReceiveFrame()
        {
            byte[] tpkt = ReadExactly(new byte[4], 0, 4);
            int length = (tpkt[2] << 8) | tpkt[3];
            byte[] frame = new byte[length];
            Array.Copy(tpkt, frame, 4);
            return ReadExactly(frame, 4, length - 4);
        }

        private byte[] ReadExactly(byte[] buf, int at, int count)
        {
            while (count > 0)
            {
                int n = _stream.Read(buf, at, count);
                if (n <= 0) throw new IOException("PLC 关闭了连接");
                at += n;
                count -= n;
            }
            return buf;
        }

        private void Close()
        {
            if (_client != null) _client.Close();
            _client = null;
            _stream = null;
            _endpoint = null;
        }
    }

    /// <summary>What ReadRawBytes read for one hit.</summary>
    public sealed class PlcRawRead
    {
        public byte[] Raw;
        public string Hex;
        public string ValueText;
        public string ValueKeyText;
        public string AsciiText;
        public string LastResourceInfo;
    }
}
