/*
 * Watches TCP traffic to and from one server port on every usable capture adapter and writes JSON
 * lines to stdout: status, round-trip time reports and per-segment detail. Run parses the
 * arguments, enumerates the pcap devices, opens each one, applies a BPF filter and starts a
 * ReadLoop thread per adapter, plus a thread that reads "port N" commands from stdin. Each
 * ReadLoop copies frames, decodes them with TryParse and asks TakeLock whether its adapter may
 * report, so one adapter speaks at a time. Every write goes through Emit under OutputLock, the
 * same lock that guards the adapter-lock state. The main thread polls stopping, which is set when
 * stdin closes or when --seconds elapses, and then waits briefly for the readers; --selftest and
 * --list skip capture entirely.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

/// <summary>
/// Passive PSO2 packet observer: winpcap only reads copies of packets, so
/// nothing between the game and the server is touched.
///
/// Protocol on stdout, one object per line:
///   {"status":"listening"|"locked", ...}     diagnostics
///   {"rtt":431}                              what the pinger displays
///   {"t":…,"dir":"c2s","lport":…,"seq":…,"data":"base64"}   opt-in detail
///
/// Every usable adapter gets a thread; the first one to see matching traffic
/// takes the lock and the others stay quiet.
/// </summary>
static class Capture
{
    /// <summary>
    /// Capacity given to the StringBuilder error buffers passed to pcap_findalldevs and
    /// pcap_open_live.
    /// </summary>
    const int PCAP_ERRBUF_SIZE = 256;
    /// <summary>
    /// Passed to pcap_compile as the netmask because the filter used here never depends on it.
    /// </summary>
    const uint PCAP_NETMASK_UNKNOWN = 0xFFFFFFFF;
    const int ETHERTYPE_IP = 0x0800;
    const int ETHERTYPE_VLAN = 0x8100;
    const byte PROTO_TCP = 6;
    const int DLT_NULL = 0;    // BSD loopback
    const int DLT_EN10MB = 1;  // ethernet
    const int TCP_FIN = 0x01;
    const int TCP_SYN = 0x02;
    const int TCP_RST = 0x04;

    static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Guards both stdout writes and the lockedAdapter/lockedLastSeen pair.
    /// </summary>
    static readonly object OutputLock = new object();
    /// <summary>
    /// Written by the ReadCommands thread and read by every ReadLoop on each pass, which is why it
    /// is volatile.
    /// </summary>
    static volatile int targetPort;
    static volatile bool stopping;
    /// <summary>
    /// -1 means no adapter holds the lock yet; otherwise this is the adapter's position in Run's
    /// opened list.
    /// </summary>
    static int lockedAdapter = -1;      // written under OutputLock
    /// <summary>
    /// Packet timestamp, in milliseconds, of the last matching packet seen on the locked adapter.
    /// </summary>
    static long lockedLastSeen;
    const long LockSilenceMs = 15000;

    static int Main(string[] args)
    {
        // Exit codes: 9 for an unhandled exception; Run returns 2 for usage, 3 for findalldevs, 4
        // when no device qualifies, 5 when none could be opened, and 0 otherwise.
        try { return Run(args); }
        catch (Exception e) { Emit("{\"error\":" + Json(e.GetType().Name + ": " + e.Message) + "}"); return 9; }
    }

    static int Run(string[] args)
    {
        int port = 0, seconds = 0, forcedDevice = -1;
        // Options are read left to right. --selftest or --list returns as soon as it is reached,
        // so later options are ignored, and unknown arguments are skipped.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--seconds": seconds = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--device": forcedDevice = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--selftest": return SelfTest();
                case "--list": ListDevices(); return 0;
            }
        }
        if (port == 0) { Console.Error.WriteLine("usage: capture.exe --port <n> [--seconds n] [--device n]"); return 2; }
        targetPort = port;

        var errors = new StringBuilder(PCAP_ERRBUF_SIZE);
        IntPtr alldevs;
        if (pcap_findalldevs(out alldevs, errors) != 0)
        {
            Emit("{\"error\":" + Json("findalldevs: " + errors) + "}");
            return 3;
        }

        var names = new List<string>();
        int index = 0;
        // Walks libpcap's pcap_if list by raw offsets: next, name, description and addresses are
        // pointer-sized slots, followed by the 32-bit flags. index counts every device, usable or
        // not, so it matches ListDevices numbering.
        for (IntPtr node = alldevs; node != IntPtr.Zero; index++)
        {
            IntPtr next = Marshal.ReadIntPtr(node);
            string name = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(node, IntPtr.Size));
            string description = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(node, IntPtr.Size * 2));
            IntPtr addresses = Marshal.ReadIntPtr(node, IntPtr.Size * 3);
            uint flags = (uint)Marshal.ReadInt32(node, IntPtr.Size * 4);
            // With --device, only that index is taken and the IsUsable checks are bypassed.
            if (forcedDevice >= 0 ? index == forcedDevice : IsUsable(name, description, flags, addresses))
                names.Add(name);
            node = next;
        }
        // The names are already managed strings, so they survive freeing the native list.
        pcap_freealldevs(alldevs);
        if (names.Count == 0)
        {
            Emit("{\"error\":\"no usable capture device\"}");
            return 4;
        }

        var threads = new List<Thread>();
        var opened = new List<string>();
        for (int i = 0; i < names.Count; i++)
        {
            string device = names[i];
            // Non-promiscuous with a 100 ms read timeout, so pcap_next_ex returns 0 regularly and
            // the reader can notice stopping.
            IntPtr handle = pcap_open_live(device, 65535, 0, 100, errors);
            if (handle == IntPtr.Zero)
            {
                Console.Error.WriteLine("open_live " + device + ": " + errors);
                // Stops trying further devices only when the very first attempt is refused for
                // permissions.
                if (opened.Count == 0 && errors.ToString().IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0)
                    break; // same answer for every device
                continue;
            }

            int link = pcap_datalink(handle);
            // Only Ethernet and BSD loopback framing are understood by TryParse.
            if (link != DLT_EN10MB && link != DLT_NULL) { pcap_close(handle); continue; }
            if (!ApplyFilter(handle, port)) { pcap_close(handle); continue; }

            // The adapter number is the device's position among opened handles, not its pcap
            // index; TakeLock compares these numbers.
            int adapter = opened.Count;
            opened.Add(device);
            // handle, link, adapter and device are declared inside the loop body, so each thread
            // captures its own values.
            Thread thread = new Thread(delegate() {
                try { ReadLoop(handle, link, adapter, device); }
                catch (Exception e) { Emit("{\"error\":" + Json(e.Message) + "}"); }
            });
            thread.IsBackground = true;
            threads.Add(thread);
        }

        if (threads.Count == 0)
        {
            // errors holds the message from the last failed open_live.
            Emit("{\"error\":" + Json("open_live: " + errors) + "}");
            return 5;
        }

        Emit("{\"status\":\"listening\",\"adapters\":" + threads.Count.ToString(CultureInfo.InvariantCulture) + "}");
        foreach (Thread thread in threads) thread.Start();
        new Thread(delegate() { ReadCommands(); }) { IsBackground = true }.Start();

        Stopwatch clock = Stopwatch.StartNew();
        while (!stopping)
        {
            if (seconds > 0 && clock.Elapsed.TotalSeconds >= seconds) break;
            Thread.Sleep(100);
        }
        // Readers see stopping on their next timeout and close their handles; Join(500) bounds the
        // wait per thread, and background threads do not keep the process alive.
        stopping = true;
        foreach (Thread thread in threads) thread.Join(500);
        return 0;
    }

    /// <summary>
    /// Mirrors libpcap's struct bpf_program so pcap_compile can fill it in.
    /// </summary>
    struct bpf_program { public uint bf_len; public IntPtr bf_insns; }

    static bool ApplyFilter(IntPtr handle, int port)
    {
        bpf_program program;
        string text = "tcp port " + port.ToString(CultureInfo.InvariantCulture);
        // Compiles "tcp port N" with optimisation on; on failure the caller is expected to close
        // or keep the handle itself.
        if (pcap_compile(handle, out program, text, 1, PCAP_NETMASK_UNKNOWN) != 0)
        {
            Console.Error.WriteLine("compile: " + Marshal.PtrToStringAnsi(pcap_geterr(handle)));
            return false;
        }
        bool set = pcap_setfilter(handle, ref program) == 0;
        if (!set) Console.Error.WriteLine("setfilter: " + Marshal.PtrToStringAnsi(pcap_geterr(handle)));
        // The compiled program is freed whether or not setfilter succeeded.
        pcap_freecode(ref program);
        return set;
    }

    static void ReadCommands()
    {
        string line;
        // Accepts only "port N" lines with N from 1 to 65535, for example "port 12345"; extra
        // spaces or other text are ignored. Closing stdin ends the loop and shuts the whole
        // program down.
        while ((line = Console.In.ReadLine()) != null)
        {
            string[] parts = line.Trim().Split(' ');
            int value;
            if (parts.Length == 2 && parts[0] == "port" && int.TryParse(parts[1], out value) && value > 0 && value < 65536)
                targetPort = value;
        }
        stopping = true;
    }

    static void ReadLoop(IntPtr handle, int link, int adapter, string device)
    {
        // The port currently compiled into this handle's filter, which can lag targetPort until
        // the next pass.
        int filtered = targetPort;
        // Sequence number the server has to acknowledge for the pending
        // client send, or -1 when nothing is pending, and the client port of its connection.
        long expectNext = -1;
        int pendingPort = 0;
        long sentAt = 0;
        // Smallest RTT since the last report; Int64.MaxValue means no sample yet.
        long measured = Int64.MaxValue; // what the next report will carry
        long reported = 0;              // last time one went out; rate-limits the stream

        while (!stopping)
        {
            int wanted = targetPort;
            // A new port means a new server, so the filter is rebuilt and any pending send is
            // dropped. filtered is updated even if ApplyFilter fails.
            if (wanted != filtered) { ApplyFilter(handle, wanted); filtered = wanted; expectNext = -1; }

            IntPtr header, data;
            int n = pcap_next_ex(handle, out header, out data);
            if (n == 0) continue;        // read timeout: re-check stopping
            if (n < 0) break;
            pcap_pkthdr info = (pcap_pkthdr)Marshal.PtrToStructure(header, typeof(pcap_pkthdr));
            int caplen = (int)info.caplen;
            // Bounds the copy; TryParse applies the stricter minimum for each link type.
            if (caplen < 24 || caplen > 65535) continue;
            byte[] frame = new byte[caplen];
            // The data pointer belongs to pcap and is only valid until the next pcap_next_ex call,
            // so the bytes are copied first.
            Marshal.Copy(data, frame, 0, caplen);

            Segment segment;
            if (!TryParse(frame, caplen, link, out segment)) continue;

            // The server side is whichever end uses the filtered port; segments using it on
            // neither end, such as ones captured under an old filter, are skipped.
            bool fromServer = segment.SrcPort == filtered;
            if (!fromServer && segment.DstPort != filtered) continue;

            // For example ts_sec 10 and ts_usec 250999 give 10250 ms; a zero or negative result
            // falls back to the wall clock.
            long ms = info.ts_sec * 1000L + info.ts_usec / 1000;
            if (ms <= 0) ms = (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;

            // Only the adapter holding the lock goes on to measure and report.
            if (!TakeLock(adapter, device, ms)) continue;

            // RTT: a client segment carrying data against the first server
            // segment on its connection whose ack covers it; the smallest per second is reported.
            // A SYN or RST starts or ends a connection, so a send still pending from before it
            // will never be acknowledged and is dropped.
            if ((segment.Flags & (TCP_SYN | TCP_RST)) != 0) expectNext = -1;
            // Only one send is tracked at a time; later client data is ignored until the pending
            // one is acknowledged or dropped.
            if (!fromServer && segment.PayloadLen > 0 && expectNext < 0)
            {
                // For example seq 1000 with 200 bytes expects an ack of at least 1200. The sum can
                // pass 2^32, which SeqAtLeast's masking absorbs.
                expectNext = segment.Seq + segment.PayloadLen;
                pendingPort = segment.SrcPort;
                sentAt = ms;
            }
            else if (fromServer && expectNext >= 0 && segment.DstPort == pendingPort && SeqAtLeast(segment.Ack, expectNext))
            {
                long rtt = ms - sentAt;
                expectNext = -1;
                // A negative RTT from timestamps going backwards is discarded.
                if (rtt >= 0 && rtt < measured) measured = rtt;
                // At most one report per second of packet time, sent only when a sample completes;
                // samples of 40, 35 and 38 ms inside that window report 35.
                if (ms - reported >= 1000 && measured != Int64.MaxValue)
                {
                    Emit("{\"rtt\":" + measured.ToString(CultureInfo.InvariantCulture) + "}");
                    measured = Int64.MaxValue;
                    reported = ms;
                }
            }

            // Detail stream: ACKs with no bytes to say are dropped so they
            // don't drown the readable packets.
            bool syn = (segment.Flags & TCP_SYN) != 0;
            bool fin = (segment.Flags & (TCP_FIN | TCP_RST)) != 0;
            // fin also covers RST, so resets are still shown.
            if (segment.PayloadLen <= 0 && !syn && !fin) continue;
            StringBuilder line = new StringBuilder(segment.PayloadLen * 2 + 120);
            line.Append("{\"t\":").Append(ms.ToString(CultureInfo.InvariantCulture));
            line.Append(",\"dir\":\"").Append(fromServer ? "s2c" : "c2s").Append('"');
            // lport is always the client-side port, whichever direction the segment went.
            line.Append(",\"lport\":").Append((fromServer ? segment.DstPort : segment.SrcPort).ToString(CultureInfo.InvariantCulture));
            line.Append(",\"seq\":").Append(segment.Seq.ToString(CultureInfo.InvariantCulture));
            line.Append(",\"ack\":").Append(segment.Ack.ToString(CultureInfo.InvariantCulture));
            if (syn) line.Append(",\"syn\":1");
            if (fin) line.Append(",\"fin\":1");
            line.Append(",\"data\":\"");
            if (segment.PayloadLen > 0)
                line.Append(Convert.ToBase64String(frame, segment.PayloadStart, segment.PayloadLen));
            line.Append("\"}");
            Emit(line.ToString());
        }

        // Each reader closes its own handle once its loop ends.
        pcap_close(handle);
    }

    /// <summary>Funnel every report through one source and one place of truth:
    /// adapters stay locked for 15s of silence rather than flip-flopping.</summary>
    static bool TakeLock(int adapter, string device, long ms)
    {
        // Packets on the holding adapter refresh lockedLastSeen. Another adapter is refused while
        // the holder has been seen within 15 s of this packet's time. For example, holder seen at
        // 100000 and another adapter at 110000 is refused; at 115000 it takes over. The status
        // line is emitted after the lock is released.
        lock (OutputLock)
        {
            if (lockedAdapter == adapter) { lockedLastSeen = ms; return true; }
            if (lockedAdapter >= 0 && ms - lockedLastSeen < LockSilenceMs) return false;
            lockedAdapter = adapter;
            lockedLastSeen = ms;
        }
        Emit("{\"status\":\"locked\",\"device\":" + Json(device) + "}");
        return true;
    }

    struct Segment
    {
        /// <summary>
        /// Seq and Ack hold unsigned 32-bit values in longs; PayloadStart is an offset into the
        /// frame.
        /// </summary>
        public int SrcPort, DstPort;
        public long Seq, Ack;
        public int Flags;
        public int PayloadStart, PayloadLen;
    }

    static bool TryParse(byte[] frame, int caplen, int link, out Segment segment)
    {
        // Returns false for anything that is not IPv4 carrying TCP with complete fixed headers.
        segment = new Segment();
        int offset;
        if (link == DLT_NULL)
        {
            // 4-byte address family, host byte order
            if (caplen < 24 || BitConverter.ToInt32(frame, 0) != 2) return false;
            offset = 4;
        }
        else
        {
            // 34 bytes cover the 14-byte Ethernet header plus a minimal 20-byte IP header.
            if (caplen < 34) return false;
            int type = (frame[12] << 8) | frame[13];
            offset = 14;
            // A single 802.1Q tag adds 4 bytes and moves the real ethertype to bytes 16 and 17.
            if (type == ETHERTYPE_VLAN) { if (caplen < 38) return false; type = (frame[16] << 8) | frame[17]; offset = 18; }
            if (type != ETHERTYPE_IP) return false;
        }

        int versionIhl = frame[offset];
        if ((versionIhl >> 4) != 4) return false;
        // IHL counts 32-bit words, so 0x45 gives a 20-byte header.
        int ihl = (versionIhl & 0x0F) * 4;
        if (ihl < 20) return false;
        if (frame[offset + 9] != PROTO_TCP) return false;
        int totalLength = (frame[offset + 2] << 8) | frame[offset + 3];

        // ip is where the TCP header starts.
        int ip = offset + ihl;
        if (ip + 20 > caplen) return false;
        // The TCP data offset also counts words, so 0x50 gives 20 bytes.
        int dataOffset = (frame[ip + 12] >> 4) * 4;
        if (dataOffset < 20) return false;
        int payload = ip + dataOffset;
        // ethernet pads short frames; trust the IP header for where data ends
        int end = totalLength == 0 ? caplen : Math.Min(caplen, offset + totalLength);

        segment.SrcPort = (frame[ip] << 8) | frame[ip + 1];
        segment.DstPort = (frame[ip + 2] << 8) | frame[ip + 3];
        segment.Seq = ReadUInt32(frame, ip + 4);
        segment.Ack = ReadUInt32(frame, ip + 8);
        segment.Flags = frame[ip + 13];
        segment.PayloadStart = payload;
        // Clamped at zero when end falls before the payload start.
        segment.PayloadLen = Math.Max(0, end - payload);
        return true;
    }

    /// <summary>signed 32-bit difference, so the count stays right across the wrap</summary>
    static bool SeqAtLeast(long value, long floor)
    {
        // For example value 5 and floor 0xFFFFFFF0 mask to 21, which is true; swapping them masks
        // to 0xFFFFFFEB, which is -21 as an int and so false.
        return (int)((value - floor) & 0xFFFFFFFFL) >= 0;
    }

    static void Emit(string line)
    {
        // One lock keeps lines from different threads from interleaving.
        lock (OutputLock) Console.Out.WriteLine(line);
    }

    static string Json(string text)
    {
        StringBuilder b = new StringBuilder("\"");
        // Escapes quotes and backslashes and drops control characters below space instead of
        // escaping them; null yields "".
        foreach (char c in text ?? "")
        {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c >= ' ') b.Append(c);
        }
        return b.Append('"').ToString();
    }

    static long ReadUInt32(byte[] buffer, int offset)
    {
        // Reads big-endian into a long so values at or above 2^31 stay positive.
        return ((long)buffer[offset] << 24) | ((long)buffer[offset + 1] << 16)
             | ((long)buffer[offset + 2] << 8) | buffer[offset + 3];
    }

    /// <summary>Up and running over IPv4, not a virtual adapter.</summary>
    static bool IsUsable(string name, string description, uint flags, IntPtr addresses)
    {
        if (name == null) return false;
        // Only WinPcap/Npcap "NPF_" device names are considered.
        if (!name.StartsWith(@"\Device\NPF_", StringComparison.OrdinalIgnoreCase)) return false;
        // the loopback adapter is kept in play
        if (name.EndsWith("Loopback", StringComparison.OrdinalIgnoreCase)) return true;
        const uint PCAP_IF_RUNNING = 0x00000002;
        // Requires the running flag from pcap_if.flags.
        if ((flags & PCAP_IF_RUNNING) == 0) return false;
        if (!HasIPv4(addresses)) return false;
        if (description == null) return true;
        // Adapters whose description contains either phrase are excluded.
        string[] skip = { "WAN Miniport", "Bluetooth" };
        foreach (string word in skip)
            if (description.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return false;
        return true;
    }

    static bool HasIPv4(IntPtr addresses)
    {
        // Walks the pcap_addr list: next sits at offset 0 and the sockaddr pointer in the
        // following slot; a sockaddr starts with its 16-bit family.
        for (IntPtr node = addresses; node != IntPtr.Zero; node = Marshal.ReadIntPtr(node))
        {
            IntPtr sockaddr = Marshal.ReadIntPtr(node, IntPtr.Size);
            if (sockaddr != IntPtr.Zero && Marshal.ReadInt16(sockaddr) == 2 /* AF_INET */) return true;
        }
        return false;
    }

    static void ListDevices()
    {
        // Prints index, name and description separated by tabs. The indices count every device, as
        // Run does, so they can be passed to --device.
        StringBuilder errbuf = new StringBuilder(PCAP_ERRBUF_SIZE);
        IntPtr alldevs;
        if (pcap_findalldevs(out alldevs, errbuf) != 0) { Console.Error.WriteLine(errbuf.ToString()); return; }
        int index = 0;
        for (IntPtr node = alldevs; node != IntPtr.Zero; )
        {
            IntPtr next = Marshal.ReadIntPtr(node);
            Console.WriteLine(index + "\t" + Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(node, IntPtr.Size))
                              + "\t" + Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(node, IntPtr.Size * 2)));
            node = next;
            index++;
        }
        pcap_freealldevs(alldevs);
    }

    /// <summary>Checks the parsing without a live adapter or a game running.</summary>
    static int SelfTest()
    {
        // Prints ok or FAIL for each check and returns 1 if any failed.
        int failures = 0;
        Action<string, bool> check = delegate(string name, bool passed) {
            Console.WriteLine((passed ? "ok   " : "FAIL ") + name);
            if (!passed) failures++;
        };

        // a 60-byte short ethernet frame with a 3-byte payload, and a padded ACK
        byte[] padded = BuildFrame(0, 60, 0x10);
        Segment segment;
        check("padded ACK parses", TryParse(padded, padded.Length, DLT_EN10MB, out segment));
        check("padded ACK has no payload", segment.PayloadLen == 0);
        // BuildFrame always writes 200 as the ack number and 100 as the sequence number.
        check("ACK number kept for ping", segment.Ack == 200);

        byte[] shortPayload = BuildFrame(3, 60, 0x18);
        TryParse(shortPayload, shortPayload.Length, DLT_EN10MB, out segment);
        check("padding is not added to a short payload", segment.PayloadLen == 3);

        byte[] full = BuildFrame(100, 0, 0x18);
        TryParse(full, full.Length, DLT_EN10MB, out segment);
        check("full payload length", segment.PayloadLen == 100);
        check("payload offset", segment.PayloadStart == 14 + 20 + 20);
        check("source port", segment.SrcPort == 52 * 256 + 16);
        check("destination port", segment.DstPort == 223 * 256 + 178);
        check("sequence number", segment.Seq == 100);

        byte[] syn = BuildFrame(0, 60, TCP_SYN | 0x10);
        TryParse(syn, syn.Length, DLT_EN10MB, out segment);
        check("SYN seen", (segment.Flags & TCP_SYN) != 0 && segment.PayloadLen == 0);

        // a zero IP length falls back to the captured bytes
        byte[] offloaded = BuildFrame(40, 0, 0x18);
        // Bytes 16 and 17 are the IP total length.
        offloaded[16] = 0; offloaded[17] = 0;
        TryParse(offloaded, offloaded.Length, DLT_EN10MB, out segment);
        check("offloaded frame falls back to the captured length", segment.PayloadLen == 40);

        // loopback framing
        byte[] loopback = new byte[49];
        loopback[0] = 2;
        Array.Copy(full, 14, loopback, 4, 40);
        loopback[6] = 0; loopback[7] = 45;
        TryParse(loopback, loopback.Length, DLT_NULL, out segment);
        check("loopback frame", segment.PayloadLen == 5 && segment.SrcPort == 52 * 256 + 16);

        // IPv6 is skipped rather than garbled
        byte[] v6 = BuildFrame(0, 60, 0x10);
        // 0x86DD is the IPv6 ethertype.
        v6[12] = 0x86; v6[13] = 0xDD;
        check("IPv6 is skipped", !TryParse(v6, v6.Length, DLT_EN10MB, out segment));

        check("sequence compare across the wrap", SeqAtLeast(5, 0xFFFFFFF0L));
        check("sequence compare behind", !SeqAtLeast(0xFFFFFFF0L, 5));

        Console.WriteLine(failures == 0 ? "selftest passed" : "selftest FAILED: " + failures);
        return failures == 0 ? 0 : 1;
    }

    /// <summary>ethernet(14) + IPv4(20) + TCP(20) + payload, padded to
    /// padTo bytes the way every short frame comes off the adapter</summary>
    static byte[] BuildFrame(int payloadLen, int padTo, int flags)
    {
        // Without padding, the frame is exactly the headers plus the payload.
        int wire = Math.Max(14 + 20 + 20 + payloadLen, padTo);
        byte[] frame = new byte[wire];
        frame[12] = 0x08; frame[13] = 0x00;           // IPv4
        frame[14] = 0x45;                             // v4, ihl 5
        int ipLength = 20 + 20 + payloadLen;
        frame[16] = (byte)(ipLength >> 8); frame[17] = (byte)ipLength;
        frame[23] = PROTO_TCP;
        int tcp = 34;
        frame[tcp] = 52; frame[tcp + 1] = 16;         // 13328
        frame[tcp + 2] = 223; frame[tcp + 3] = 178;   // 57266
        frame[tcp + 4] = 0; frame[tcp + 5] = 0; frame[tcp + 6] = 0; frame[tcp + 7] = 100;
        frame[tcp + 8] = 0; frame[tcp + 9] = 0; frame[tcp + 10] = 0; frame[tcp + 11] = 200;
        frame[tcp + 12] = 0x50;                       // data offset 5
        frame[tcp + 13] = (byte)flags;
        for (int i = 0; i < payloadLen; i++) frame[tcp + 20 + i] = 0xAB;
        return frame;
    }

    /// <summary>
    /// Entry points of the native wpcap library, all cdecl; error text is written into the caller's
    /// StringBuilder.
    /// </summary>
    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int pcap_findalldevs(out IntPtr alldevs, StringBuilder errbuf);

    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void pcap_freealldevs(IntPtr alldevs);

    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr pcap_open_live(string device, int snaplen, int promisc, int to_ms, StringBuilder errbuf);

    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void pcap_close(IntPtr p);

    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int pcap_compile(IntPtr p, out bpf_program fp, string str, int optimize, uint netmask);

    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int pcap_setfilter(IntPtr p, ref bpf_program fp);

    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void pcap_freecode(ref bpf_program fp);

    /// <summary>
    /// Returns 1 for a packet, 0 on read timeout and a negative value on error or end of capture.
    /// </summary>
    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int pcap_next_ex(IntPtr p, out IntPtr header, out IntPtr data);

    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr pcap_geterr(IntPtr p);

    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int pcap_datalink(IntPtr p);

    /// <summary>
    /// timeval is laid out as two 32-bit ints, matching the Windows layout of pcap_pkthdr.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct pcap_pkthdr
    {
        public int ts_sec;
        public int ts_usec;
        public uint caplen;
        public uint len;
    }
}
