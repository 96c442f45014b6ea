// Stand-in for the SL vehicle interface (the serial-link device behind SLDevice<SerialEndPoint>) and for
// the ECUs on its buses. It opens a pseudo-terminal whose slave path is given to the program as the serial
// port name, and speaks the SL frame format: [0xF0|lenHi][lenLo][flag][cmd][body][crc16 hi][crc16 lo],
// CRC-16 polynomial 0x9945, initial 0, over header and body. Each command is answered with cmd+0x40.
// CAN frames are relayed (0x21 out; 0x31 in with a 13-byte body), ISO-TP requests are reassembled and
// long ones segmented, multi-frame replies wait for the host's flow control; KWP2000 (0x41/0x81),
// MSE (0x48/0x88, 0x4A/0x8A), the firmware-update commands (0x77/0x78/0x73) and the log commands
// 0x60-0x64 are served too. Masks and filters are acknowledged; all frames reach the host.
// What the ECUs answer comes from the data file (see ecus.txt in the tests for its format).
// Usage: dotnet DeviceStandIn.dll <ecu-data-file> [<file to write the pty path to>] [--until-stdin-closes]
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace DeviceStandIn
{
    static class Program
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, ref byte buffer, IntPtr count);
        const int O_RDWR = 2;
        const int O_NOCTTY = 0x100;

        /// <summary>One answer of an ECU: the CAN id it goes out on (-1 for none) and its bytes.</summary>
        class Reply
        {
            public int Id;
            public byte[] Data;
        }

        /// <summary>A long ISO-TP request being reassembled: its bytes, how many arrived, the next sequence number.</summary>
        class IsoTpRx
        {
            public byte[] Data;
            public int Got;
            public int Seq;
        }

        static int _master;
        static readonly object _writeLock = new object();
        static byte[] _version = { 1, 99, 99, 99 };   // app, major, minor, build: newer than the program ships
        static readonly Dictionary<string, List<Reply>> _answers = new Dictionary<string, List<Reply>>();
        static readonly Dictionary<string, int> _isoTpReplyId = new Dictionary<string, int>();
        static readonly Dictionary<string, IsoTpRx> _isoTpRx = new Dictionary<string, IsoTpRx>();
        static readonly Dictionary<string, BlockingCollection<byte[]>> _flowControl = new Dictionary<string, BlockingCollection<byte[]>>();
        static MemoryStream _image;

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: DeviceStandIn <ecu-data-file> [<pty-path-file>] [--until-stdin-closes]");
                return 2;
            }
            Load(args[0]);

            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("pty: errno " + Marshal.GetLastWin32Error());
            string slavePath = Marshal.PtrToStringAnsi(ptsname(_master));
            // The slave is kept open (in raw mode), so the master never reads EIO between host sessions.
            int slave = open(slavePath, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            if (slave < 0 || tcgetattr(slave, termios) != 0)
                throw new IOException("pty slave: errno " + Marshal.GetLastWin32Error());
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);

            Console.WriteLine(slavePath);
            if (args.Length > 1 && !args[1].StartsWith("--"))
                File.WriteAllText(args[1], slavePath);
            if (args.Contains("--until-stdin-closes"))
                new Thread(ExitWhenStdinCloses) { IsBackground = true }.Start();

            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[4096];
            while (true)
            {
                int n = read(_master, buffer, (IntPtr)buffer.Length).ToInt32();
                if (n <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                pending.AddRange(buffer.Take(n));
                while (pending.Count >= 6)
                {
                    if ((pending[0] & 0xF0) != 0xF0)
                    {
                        pending.RemoveAt(0);
                        continue;
                    }
                    int length = ((pending[0] & 0x0F) << 8) | pending[1];
                    if (pending.Count < length + 6)
                        break;
                    byte[] frame = pending.GetRange(0, length + 6).ToArray();
                    if (Crc(frame, length + 4) != ((frame[length + 4] << 8) | frame[length + 5]))
                    {
                        pending.RemoveAt(0);
                        continue;
                    }
                    pending.RemoveRange(0, length + 6);
                    try
                    {
                        Handle(frame[2], frame[3], frame.Skip(4).Take(length).ToArray());
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("command " + frame[3].ToString("X2") + ": " + e.Message);
                    }
                }
            }
        }

        static void ExitWhenStdinCloses()
        {
            while (Console.In.ReadLine() != null)
            {
            }
            Environment.Exit(0);
        }

        /// <summary>Lines: kind bus id request-bytes -> [id] response-bytes ; [id] response-bytes ...
        /// kind is can, isotp (bus 0/1, hex CAN id), kwp (bus -, ECU address or -), mse or mseinfo (bus -, id -);
        /// "version app major minor build" sets the ReportVersion answer. # starts a comment.</summary>
        static void Load(string path)
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0)
                    continue;
                string[] t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t[0] == "version")
                {
                    _version = t.Skip(1).Select(byte.Parse).ToArray();
                    continue;
                }
                string[] sides = line.Split("->");
                string[] request = sides[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                List<Reply> replies = new List<Reply>();
                foreach (string part in sides[1].Split(';'))
                {
                    string[] r = part.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    bool hasId = t[0] == "can" || t[0] == "isotp";
                    replies.Add(new Reply { Id = hasId ? Convert.ToInt32(r[0], 16) : -1, Data = Hex(r.Skip(hasId ? 1 : 0)) });
                }
                int bus = Number(request[1]);
                int id = Number(request[2]);
                _answers[Key(request[0], bus, id, Hex(request.Skip(3)))] = replies;
                if (t[0] == "isotp")
                    _isoTpReplyId[bus + " " + id] = replies[0].Id;
            }
        }

        static int Number(string s) => s == "-" ? -1 : Convert.ToInt32(s, 16);
        static byte[] Hex(IEnumerable<string> s) => s.Select(x => Convert.ToByte(x, 16)).ToArray();
        static string Key(string kind, int bus, int id, byte[] data) => kind + " " + bus + " " + id + " " + Convert.ToHexString(data);

        static void Handle(byte flag, byte command, byte[] body)
        {
            switch (command)
            {
                case 0x11:
                    Send(0x51, 0, _version);
                    break;
                case 0x21:
                    Send(0x61, flag, new byte[] { 0 });
                    CanFromHost(flag & 1, body);
                    break;
                case 0x41:
                    Kwp(body.Skip(1).Take(body[0]).ToArray());
                    break;
                case 0x48:
                    Answer("mse", -1, -1, body, (id, data) => Send(0x88, 0, data), () => Send(0x33, 0, new byte[0]));
                    break;
                case 0x4A:
                    Answer("mseinfo", -1, -1, body, (id, data) => Send(0x8A, 0, data), () => Send(0x33, 0, new byte[0]));
                    break;
                case 0x61:   // ReadLogPages: page number (4 bytes), count; answers erased 512-byte pages
                    Send(0xA1, 0, Enumerable.Repeat((byte)0xFF, 512 * Math.Max(1, (int)body[4])).ToArray());
                    break;
                case 0x77:
                    _image = new MemoryStream();
                    Send(0xB7, 0, new byte[] { 0 });
                    break;
                case 0x78:   // WriteData: big-endian offset, then the block; only the next block in order is taken
                    int offset = (body[0] << 24) | (body[1] << 16) | (body[2] << 8) | body[3];
                    bool inOrder = _image != null && offset == _image.Length;
                    if (inOrder)
                        _image.Write(body, 4, body.Length - 4);
                    Send(0xB8, 0, new byte[] { (byte)(inOrder ? 0 : 1) });
                    break;
                case 0x73:
                    Console.WriteLine("firmware image received: " + (_image == null ? 0 : _image.Length) + " bytes");
                    Send(0xB3, 0, new byte[] { 0 });
                    break;
                default:   // status 0: masks, filters, log commands, baud...
                    Send((byte)(command + 0x40), 0, new byte[] { 0 });
                    break;
            }
        }

        static void Send(byte command, byte flag, byte[] body)
        {
            byte[] frame = new byte[body.Length + 6];
            frame[0] = (byte)(0xF0 | (body.Length >> 8));
            frame[1] = (byte)body.Length;
            frame[2] = flag;
            frame[3] = command;
            body.CopyTo(frame, 4);
            int crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            lock (_writeLock)
            {
                for (int done = 0; done < frame.Length;)
                {
                    int n = write(_master, ref frame[done], (IntPtr)(frame.Length - done)).ToInt32();
                    if (n <= 0)
                        throw new IOException("pty write: errno " + Marshal.GetLastWin32Error());
                    done += n;
                }
            }
        }

        static int Crc(byte[] buffer, int length)
        {
            int crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc ^= buffer[i] << 8;
                for (int bit = 0; bit < 8; bit++)
                    crc = ((crc & 0x8000) != 0 ? (crc << 1) ^ 0x9945 : crc << 1) & 0xFFFF;
            }
            return crc;
        }

        /// <summary>Looks up the ECU's answers; they go out one after another (e.g. 0x78 pending, then the reply).</summary>
        static void Answer(string kind, int bus, int id, byte[] request, Action<int, byte[]> reply, Action none = null)
        {
            if (!_answers.TryGetValue(Key(kind, bus, id, request), out List<Reply> replies))
            {
                none?.Invoke();
                return;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                for (int i = 0; i < replies.Count; i++)
                {
                    if (i > 0)
                        Thread.Sleep(100);
                    reply(replies[i].Id, replies[i].Data);
                }
            });
        }

        // ---- CAN and ISO-TP ----

        /// <summary>Body of 0x21/0x31: id bytes (id10..3, id2..0 in the top bits; or extended: id28..21,
        /// id20..18 | 0x08 | id17..16, id15..8, id7..0), dlc, data.</summary>
        static void CanFromHost(int bus, byte[] body)
        {
            bool extended = (body[1] & 0x08) != 0;
            int id = extended
                ? (body[0] << 21) | ((body[1] & 0xE0) << 13) | ((body[1] & 0x03) << 16) | (body[2] << 8) | body[3]
                : (body[0] << 3) | (body[1] >> 5);
            byte[] data = body.Skip(5).ToArray();
            if (!_isoTpReplyId.ContainsKey(bus + " " + id))
            {
                Answer("can", bus, id, data, (replyId, reply) => CanToHost(bus, replyId, reply));
                return;
            }
            if ((data[0] >> 4) == 1 && data.Length > 8)
            {
                // A long request handed over whole: the device segments it on the bus, the ECU reassembles.
                int length = ((data[0] & 0x0F) << 8) | data[1];
                foreach (byte[] frame in Segment(data.Skip(2).Take(length).ToArray()))
                    IsoTpAtEcu(bus, id, frame, false);
            }
            else
                IsoTpAtEcu(bus, id, data, true);
        }

        static void CanToHost(int bus, int id, byte[] data)
        {
            byte[] body = new byte[13];
            if (id > 0x7FF)
            {
                body[0] = (byte)(id >> 21);
                body[1] = (byte)(((id >> 13) & 0xE0) | 0x08 | ((id >> 16) & 0x03));
                body[2] = (byte)(id >> 8);
                body[3] = (byte)id;
            }
            else
            {
                body[0] = (byte)(id >> 3);
                body[1] = (byte)((id & 0x07) << 5);
            }
            body[4] = (byte)Math.Min(8, data.Length);
            Array.Copy(data, 0, body, 5, Math.Min(8, data.Length));
            Send(0x31, (byte)bus, body);
        }

        /// <summary>Single frame if it fits in 7 bytes, else a first frame and consecutive frames (sequence 1..15, 0, ...).</summary>
        static List<byte[]> Segment(byte[] message)
        {
            List<byte[]> frames = new List<byte[]>();
            if (message.Length <= 7)
                frames.Add(new[] { (byte)message.Length }.Concat(message).ToArray());
            else
            {
                frames.Add(new[] { (byte)(0x10 | (message.Length >> 8)), (byte)message.Length }.Concat(message.Take(6)).ToArray());
                for (int at = 6, seq = 1; at < message.Length; at += 7, seq++)
                    frames.Add(new[] { (byte)(0x20 | (seq & 0x0F)) }.Concat(message.Skip(at).Take(7)).ToArray());
            }
            return frames.Select(f => f.Concat(Enumerable.Repeat((byte)0x55, 8 - f.Length)).ToArray()).ToList();
        }

        /// <summary>One ISO-TP frame arriving at the ECU on request id <paramref name="id"/>; onBus says whether
        /// the host sent it as such (then the ECU's flow control for a first frame goes back to the host).</summary>
        static void IsoTpAtEcu(int bus, int id, byte[] frame, bool onBus)
        {
            string key = bus + " " + id;
            switch (frame[0] >> 4)
            {
                case 0:
                    IsoTpRequest(bus, id, frame.Skip(1).Take(frame[0] & 0x0F).ToArray());
                    break;
                case 1:
                    byte[] data = new byte[((frame[0] & 0x0F) << 8) | frame[1]];
                    Array.Copy(frame, 2, data, 0, Math.Min(6, data.Length));
                    lock (_isoTpRx)
                        _isoTpRx[key] = new IsoTpRx { Data = data, Got = Math.Min(6, data.Length), Seq = 1 };
                    if (onBus)
                        CanToHost(bus, _isoTpReplyId[key], new byte[] { 0x30, 0x00, 0x00 });
                    break;
                case 2:
                    IsoTpRx rx;
                    lock (_isoTpRx)
                    {
                        if (!_isoTpRx.TryGetValue(key, out rx) || (frame[0] & 0x0F) != (rx.Seq & 0x0F))
                        {
                            _isoTpRx.Remove(key);
                            return;
                        }
                        int count = Math.Min(7, rx.Data.Length - rx.Got);
                        Array.Copy(frame, 1, rx.Data, rx.Got, count);
                        rx.Got += count;
                        rx.Seq++;
                        if (rx.Got < rx.Data.Length)
                            return;
                        _isoTpRx.Remove(key);
                    }
                    IsoTpRequest(bus, id, rx.Data);
                    break;
                case 3:
                    FlowControlQueue(key).Add(frame);
                    break;
            }
        }

        static BlockingCollection<byte[]> FlowControlQueue(string key)
        {
            lock (_flowControl)
            {
                if (!_flowControl.TryGetValue(key, out BlockingCollection<byte[]> queue))
                {
                    queue = new BlockingCollection<byte[]>();
                    _flowControl[key] = queue;
                }
                return queue;
            }
        }

        static void IsoTpRequest(int bus, int id, byte[] request)
        {
            BlockingCollection<byte[]> flowControl = FlowControlQueue(bus + " " + id);
            while (flowControl.TryTake(out _))
            {
            }
            Answer("isotp", bus, id, request, (replyId, reply) =>
            {
                List<byte[]> frames = Segment(reply);
                CanToHost(bus, replyId, frames[0]);
                int blockSize = 0;
                int sent = 0;
                for (int i = 1; i < frames.Count; i++)
                {
                    if (i == 1 || (blockSize > 0 && sent == blockSize))
                    {
                        // Wait for the host's flow control (0x30 continue; 0x31 wait; 0x32 overflow).
                        byte[] fc;
                        do
                        {
                            flowControl.TryTake(out fc, 1000);
                        }
                        while (fc != null && (fc[0] & 0x0F) == 1);
                        if (fc == null || (fc[0] & 0x0F) != 0)
                        {
                            Console.Error.WriteLine("no flow control for reply on " + replyId.ToString("X"));
                            return;
                        }
                        blockSize = fc[1];
                        sent = 0;
                        Thread.Sleep(fc[2] <= 0x7F ? fc[2] : 1);
                    }
                    CanToHost(bus, replyId, frames[i]);
                    sent++;
                }
            });
        }

        // ---- KWP2000 ----

        /// <summary>Request frame: format byte (format in the top 2 bits, length or 0 in the low 6), target and
        /// source when addressed, a length byte when the inline length is 0, then service and data.
        /// The reply takes the same form with the addresses swapped.</summary>
        static void Kwp(byte[] frame)
        {
            int format = frame[0] >> 6;
            int at = 1;
            int target = -1;
            int source = 0;
            if (format >= 2)
            {
                target = frame[1];
                source = frame[2];
                at = 3;
            }
            bool lengthByte = (frame[0] & 0x3F) == 0;
            int length = lengthByte ? frame[at++] : frame[0] & 0x3F;
            Answer("kwp", -1, target, frame.Skip(at).Take(length).ToArray(), (_, reply) =>
            {
                List<byte> head = new List<byte> { (byte)(format << 6) };
                if (format >= 2)
                {
                    head.Add((byte)source);
                    head.Add((byte)target);
                }
                if (lengthByte || reply.Length > 0x3F)
                    head.Add((byte)reply.Length);
                else
                    head[0] |= (byte)reply.Length;
                Send(0x81, 0, head.Concat(reply).ToArray());
            }, () => Send(0x33, 0, new byte[0]));
        }
    }
}
