/*
 * Stand-ins for the devices behind Comms' static calls: a bootloader that takes S-record lines in
 * STX frames (start 91, line 92, verify 93, revision 23), the XON/XOFF bootloader that takes bare
 * S-records after its greeting, and a Bluetooth module (scan 96, open 97). The bootloaders keep
 * the uploaded bytes in memory and answer a verify by rebuilding the record from that memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SupplySim
{
    public class Bootloader
    {
        public readonly SortedDictionary<long, byte> Memory = new SortedDictionary<long, byte>();
        readonly bool checksummed;

        /// <summary>checksummed: frames carry a checksum after the last ',' when anything stands there (serial).</summary>
        public Bootloader(bool checksummed) { this.checksummed = checksummed; }

        public void ServeTcp(int port) { Link.Tcp(port, "Bootloader", (i, o) => Link.Frames(i, o, Answer)); }

        public void ServeSerial(string path) { Link.Serial(path, "Bootloader", (i, o) => Link.Frames(i, o, Answer)); }

        internal static byte[] Reply(string body)
        {
            return new[] { Supply.STX }.Concat(Encoding.ASCII.GetBytes(body)).Concat(new[] { Supply.ETX }).ToArray();
        }

        /// <summary>The frame's fields, or null when its checksum is wrong.</summary>
        public static string[] Fields(byte[] frame, bool checksummed)
        {
            string body = Encoding.ASCII.GetString(frame, 1, frame.Length - 2);
            int last = body.LastIndexOf(',');
            if (checksummed && last < body.Length - 1 && Supply.Checksum(frame.Skip(1).Take(last + 1)) != frame[last + 2])
                return null;
            return body.Substring(0, last).Split(',');
        }

        public byte[] Answer(byte[] frame)
        {
            string[] f = Fields(frame, checksummed);
            if (f == null)
                return Reply("E,!,1,");
            int code = int.Parse(f[0]);
            lock (Memory)
            {
                switch (code)
                {
                    case 91:
                        Memory.Clear();
                        return Reply("91,$,");
                    case 23:
                        return Reply("23,1,4,");
                    case 92:
                        return Reply(Store(f[1], Memory) ? "92,$," : "92,!,5,");
                    case 93:
                        long address = Convert.ToInt64(f[2], 16);
                        int length = int.Parse(f[3]);
                        List<byte> bytes = new List<byte> { (byte)(length + 5) };
                        bytes.AddRange(new[] { 24, 16, 8, 0 }.Select(shift => (byte)(address >> shift)));
                        for (int i = 0; i < length; i++)
                            bytes.Add(Memory.TryGetValue(address + i, out byte b) ? b : (byte)0xFF);
                        bytes.Add((byte)~bytes.Sum(x => x));
                        return Reply("93,S3" + string.Concat(bytes.Select(x => x.ToString("X2"))) + ",0,");
                    default:
                        return Reply(code + ",!,2,");
                }
            }
        }

        /// <summary>Checks one S-record and writes its data (S1, S2, S3) into memory.</summary>
        public static bool Store(string record, IDictionary<long, byte> memory)
        {
            if (record.Length < 10 || record[0] != 'S' || record.Length % 2 != 0)
                return false;
            byte[] bytes = Enumerable.Range(0, record.Length / 2 - 1).Select(i => Convert.ToByte(record.Substring(2 + 2 * i, 2), 16)).ToArray();
            if (bytes[0] != bytes.Length - 1 || (bytes.Sum(x => x) & 0xFF) != 0xFF)
                return false;
            int addressBytes = "123".IndexOf(record[1]) + 2;
            if (addressBytes < 2)
                return true;
            long address = bytes.Skip(1).Take(addressBytes).Aggregate(0L, (a, x) => a * 256 + x);
            for (int i = 1 + addressBytes; i < bytes.Length - 1; i++)
                memory[address++] = bytes[i];
            return true;
        }
    }

    /// <summary>The bootloader that greets, then takes bare S-records, pausing the sender with XOFF while it programs each.</summary>
    public class Bootloader56k
    {
        public readonly SortedDictionary<long, byte> Memory = new SortedDictionary<long, byte>();
        const byte XON = 0x11, XOFF = 0x13;

        public void ServeSerial(string path, int resetDelay)
        {
            Link.Serial(path, "XON/XOFF bootloader", (input, output) =>
            {
                Thread.Sleep(resetDelay);
                byte[] greeting = Encoding.ASCII.GetBytes("\n\rRENLARIX\n\r");
                output.Write(greeting, 0, greeting.Length);
                output.Flush();
                StringBuilder record = new StringBuilder();
                int b;
                while ((b = input.ReadByte()) >= 0)
                {
                    record.Append((char)b);
                    if (record.Length < 4 || record.Length < 4 + 2 * Convert.ToInt32(record.ToString(2, 2), 16))
                        continue;
                    output.WriteByte(XOFF);
                    output.Flush();
                    lock (Memory)
                        Bootloader.Store(record.ToString(), Memory);
                    record.Clear();
                    Thread.Sleep(30);
                    output.WriteByte(XON);
                    output.Flush();
                }
            });
        }
    }

    /// <summary>The Bluetooth module: 96 lists the devices in range, 97 opens one by its index.</summary>
    public class BluetoothModule
    {
        readonly string[] devices;
        public int Opened = -1;

        public BluetoothModule(params string[] devices) { this.devices = devices; }

        public void ServeSerial(string path) { Link.Serial(path, "Bluetooth", (i, o) => Link.Frames(i, o, Answer)); }

        public byte[] Answer(byte[] frame)
        {
            string[] f = Bootloader.Fields(frame, true);
            string body = "ER,";
            if (f != null && f[0] == "96")
                body = "96," + string.Join(",", devices) + ",";
            else if (f != null && f[0] == "97" && f[1].Length == 1 && f[1][0] < devices.Length)
            {
                Opened = f[1][0];
                body = "97,$,";
            }
            return Bootloader.Reply(body);
        }
    }
}
