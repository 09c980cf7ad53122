/*
 * STAND-IN, NOT THE REAL DEVICE: a plain replacement for a Siemens S7 PLC so that the program can be
 * run and tested on this machine. It listens on 127.0.0.1 and answers ISO-on-TCP (TPKT, COTP
 * connect), S7 setup communication, read var and write var for the DB, I, Q and M areas whose sizes
 * its command line gives. Reads return its memory and writes change it. A read or write past an
 * area's end answers "address out of range" (0x05), a DB it does not have "object does not exist"
 * (0x0A). Starting memory comes from a text file of lines "DB1 10 04 D2" (area, byte offset, hex
 * bytes).
 *
 *   mono PlcStandIn.exe <port> DB1=256 DB2=64 I=16 Q=16 M=64 [memory.txt]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PlcStandIn
{
    public sealed class StandInPlc
    {
        private const int Pdu = 480;
        private readonly Dictionary<string, byte[]> _areas = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly object _sync = new object();
        private TcpListener _listener;

        /// <summary>Area sizes as "DB1=256", "I=16", "Q=16", "M=64".</summary>
        public StandInPlc(IEnumerable<string> areaSizes)
        {
            foreach (string spec in areaSizes)
            {
                string[] parts = spec.Split('=');
                _areas[parts[0].Trim()] = new byte[int.Parse(parts[1], CultureInfo.InvariantCulture)];
            }
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        /// <summary>Lines "DB1 10 04 D2": area, byte offset, then hex bytes; '#' starts a comment.</summary>
        public void LoadMemory(string file)
        {
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split(new[] { '#' }, 2)[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 3) continue;
                byte[] bytes = new byte[f.Length - 2];
                for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(f[i + 2], 16);
                Write(f[0], int.Parse(f[1], CultureInfo.InvariantCulture), bytes);
            }
        }

        /// <summary>Changes memory as a second client of the device would.</summary>
        public void Write(string area, int offset, byte[] bytes)
        {
            lock (_sync) Array.Copy(bytes, 0, _areas[area], offset, bytes.Length);
        }

        public byte[] Read(string area, int offset, int count)
        {
            byte[] result = new byte[count];
            lock (_sync) Array.Copy(_areas[area], offset, result, 0, count);
            return result;
        }

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "StandInPlc" }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (_listener.Server.IsBound)
                    {
                        byte[] frame = ReadFrame(stream);
                        byte[] answer = frame[5] == 0xE0 ? ConnectConfirm(frame) : Answer(frame);
                        stream.Write(answer, 0, answer.Length);
                    }
                }
                catch (Exception) { } // the client went away or the stand-in stopped
            }
        }

        private static byte[] ReadFrame(NetworkStream stream)
        {
            byte[] head = ReadExactly(stream, new byte[4], 0, 4);
            byte[] frame = new byte[(head[2] << 8) | head[3]];
            Array.Copy(head, frame, 4);
            return ReadExactly(stream, frame, 4, frame.Length - 4);
        }

        private static byte[] ReadExactly(NetworkStream stream, byte[] buf, int at, int count)
        {
            while (count > 0)
            {
                int n = stream.Read(buf, at, count);
                if (n <= 0) throw new EndOfStreamException();
                at += n;
                count -= n;
            }
            return buf;
        }

        /// <summary>COTP connection confirm: the request with its type turned into CC.</summary>
        private static byte[] ConnectConfirm(byte[] request)
        {
            byte[] cc = (byte[])request.Clone();
            cc[5] = 0xD0;
            return cc;
        }

        private byte[] Answer(byte[] frame)
        {
            const int s7 = 7;
            int paramLength = (frame[s7 + 6] << 8) | frame[s7 + 7];
            int p = s7 + 10;
            List<byte> param = new List<byte>();
            List<byte> data = new List<byte>();
            switch (frame[p])
            {
                case 0xF0: // setup communication
                    {
                        int asked = (frame[p + 6] << 8) | frame[p + 7];
                        int pdu = Math.Min(asked, Pdu);
                        param.AddRange(new byte[] { 0xF0, 0x00, 0x00, 0x01, 0x00, 0x01, (byte)(pdu >> 8), (byte)pdu });
                        break;
                    }
                case 0x04: // read var
                    {
                        int count = frame[p + 1];
                        param.AddRange(new byte[] { 0x04, (byte)count });
                        for (int i = 0; i < count; i++)
                        {
                            byte code = Locate(frame, p + 2 + i * 12, out string area, out int offset, out int length);
                            if (code != 0xFF) { data.AddRange(new byte[] { code, 0, 0, 0 }); continue; }
                            data.AddRange(new byte[] { 0xFF, 0x04, (byte)((length * 8) >> 8), (byte)(length * 8) });
                            data.AddRange(Read(area, offset, length));
                            if (length % 2 == 1 && i < count - 1) data.Add(0);
                        }
                        break;
                    }
                case 0x05: // write var
                    {
                        int count = frame[p + 1];
                        param.AddRange(new byte[] { 0x05, (byte)count });
                        int d = p + paramLength;
                        for (int i = 0; i < count; i++)
                        {
                            int bytes = ((frame[d + 2] << 8) | frame[d + 3]) / (frame[d + 1] == 0x09 ? 1 : 8);
                            byte code = Locate(frame, p + 2 + i * 12, out string area, out int offset, out int length);
                            if (code == 0xFF)
                            {
                                byte[] value = new byte[bytes];
                                Array.Copy(frame, d + 4, value, 0, bytes);
                                Write(area, offset, value);
                            }
                            data.Add(code);
                            d += 4 + bytes + (bytes % 2);
                        }
                        break;
                    }
                default:
                    return Frame(frame, param, data, 0x81, 0x04); // function not supported
            }
            return Frame(frame, param, data, 0, 0);
        }

        /// <summary>Finds an S7ANY item's area; returns 0xFF when it fits, else the S7 return code.</summary>
        private byte Locate(byte[] frame, int at, out string area, out int offset, out int length)
        {
            length = (frame[at + 4] << 8) | frame[at + 5];
            int db = (frame[at + 6] << 8) | frame[at + 7];
            offset = ((frame[at + 9] << 16) | (frame[at + 10] << 8) | frame[at + 11]) / 8;
            switch (frame[at + 8])
            {
                case 0x81: area = "I"; break;
                case 0x82: area = "Q"; break;
                case 0x83: area = "M"; break;
                case 0x84: area = "DB" + db; break;
                default: area = null; return 0x0A;
            }
            byte[] memory;
            if (!_areas.TryGetValue(area, out memory)) return 0x0A;   // object does not exist
            if (offset + length > memory.Length) return 0x05;        // address out of range
            return 0xFF;
        }

        private static byte[] Frame(byte[] request, List<byte> param, List<byte> data, byte errorClass, byte errorCode)
        {
            List<byte> f = new List<byte> { 0x03, 0x00, 0, 0, 0x02, 0xF0, 0x80,
                0x32, 0x03, 0x00, 0x00, request[11], request[12],
                (byte)(param.Count >> 8), (byte)param.Count, (byte)(data.Count >> 8), (byte)data.Count, errorClass, errorCode };
            f.AddRange(param);
            f.AddRange(data);
            f[2] = (byte)(f.Count >> 8);
            f[3] = (byte)f.Count;
            return f.ToArray();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("用法：PlcStandIn.exe <端口> DB1=256 I=16 Q=16 M=64 [内存文件]");
                return;
            }
            List<string> sizes = new List<string>();
            string memoryFile = null;
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].Contains("=")) sizes.Add(args[i]);
                else memoryFile = args[i];
            }
            StandInPlc plc = new StandInPlc(sizes);
            if (memoryFile != null) plc.LoadMemory(memoryFile);
            plc.Start(int.Parse(args[0], CultureInfo.InvariantCulture));
            Console.WriteLine("PLC 替身（stand-in）在 127.0.0.1:" + plc.Port + " 监听：" + string.Join(" ", sizes));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
