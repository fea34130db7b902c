/*
 * Uploads small generated S-record images through each bootloader routine in Comms to simulated
 * bootloaders, then checks what landed in their memory. Record and Data build the lines, and
 * RecordFile writes them to a fresh file under Rig.Dir. Serial or Tcp starts a server on a
 * background thread, over a socat pty pair named com8 or a free loopback port, then waits 200 ms
 * for it to listen. Each upload reports through a callback collected into a list. Completed checks
 * that list after a successful run; failure cases check the last report's state and error code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using SupplySim;
using Xunit;

namespace MiriTra
{
    public class FirmwareTests
    {
        /// <summary>An S-record of the given type ('1', '2' or '3') with its checksum.</summary>
        static string Record(char type, long address, params byte[] data)
        {
            // Type '1' uses a 2-byte address, '2' three and '3' four. The count byte covers
            // address, data and checksum: a '3' record with 16 data bytes gives 4 + 16 + 1 = 21,
            // written 15 hex, hence the S315 prefix altered below.
            int addressBytes = type - '0' + 1;
            List<byte> bytes = new List<byte> { (byte)(addressBytes + data.Length + 1) };
            for (int i = addressBytes - 1; i >= 0; i--)
                bytes.Add((byte)(address >> (8 * i)));
            bytes.AddRange(data);
            // The checksum is the ones' complement of the low byte of the sum of count, address
            // and data bytes, as the S-record format requires.
            bytes.Add((byte)~bytes.Sum(x => x));
            return "S" + type + string.Concat(bytes.Select(x => x.ToString("X2")));
        }

        /// <summary>
        /// Without fill, seed 3 gives 30 to 3F hex, so each byte's value shows which record and
        /// offset wrote it; a non-zero fill gives sixteen copies of it, 0xFF for a blank line.
        /// </summary>
        static byte[] Data(int seed, byte fill = 0) { return Enumerable.Range(0, 16).Select(i => fill != 0 ? fill : (byte)(seed * 16 + i)).ToArray(); }

        static int files;

        // Each record file gets a name of its own.
        static string RecordFile(params string[] lines)
        {
            // The counter is pre-incremented, so the first file is image1.s19.
            string path = Path.Combine(Rig.Dir, "image" + ++files + ".s19");
            File.WriteAllLines(path, lines);
            return path;
        }

        static FirmwareDescriptorTable Descriptor() { return new FirmwareDescriptorTable { fwName = "MainFirmware", fwRevision = 7, fwDescription = "test image" }; }

        static void Completed(List<FirmwareStatusReport> reports)
        {
            Assert.Equal(FirmwareUploadStates.UploadComplete, reports.Last().UploadState);
            Assert.Equal(100, reports.Last().PercentComplete);
            // No report in the run may be a failure, not only the last.
            Assert.All(reports, r => Assert.NotEqual(FirmwareUploadStates.UploadFailed, r.UploadState));
        }

        static Process Serial(Action<string> serve)
        {
            Process socat = Rig.PtyPair("com8");
            Rig.Background(() => serve("com8-sim"));
            // The pause gives the server time to open its end before the upload starts.
            System.Threading.Thread.Sleep(200);
            return socat;
        }

        static int Tcp(Action<int> serve)
        {
            int port = Rig.FreePort();
            Rig.Background(() => serve(port));
            System.Threading.Thread.Sleep(200);
            return port;
        }

        [Fact]
        public void K60UploadsAndVerifiesOverSerialAndTcp()
        {
            // Three 16-byte S3 records at 0x10000, 0x10010 and 0x10020, closed by an S7
            // termination record.
            string file = RecordFile(Record('3', 0x10000, Data(1)), Record('3', 0x10010, Data(2)), Record('3', 0x10020, Data(3)), "S70500000000FA");
            Bootloader serial = new Bootloader(true);
            Process socat = Serial(serial.ServeSerial);
            var reports = new List<FirmwareStatusReport>();
            Comms.FreescaleK60UploadFirmware("com8", 115200, file, Descriptor(), reports.Add);
            Completed(reports);
            // 48 = 3 × 16 bytes; the last byte of the third record, Data(3)[15] = 0x3F, sits at
            // 0x1002F.
            Assert.Equal(48, serial.Memory.Count);
            Assert.Equal(0x3F, serial.Memory[0x1002F]);
            socat.Kill();

            Bootloader tcp = new Bootloader(false);
            int port = Tcp(tcp.ServeTcp);
            reports.Clear();
            // The same image goes twice into one TCP bootloader, first through the general entry
            // given an address and port, then through the TCP-only entry; the count stays 48
            // because the second upload rewrites the same addresses.
            Comms.FreescaleK60UploadFirmware("127.0.0.1", port, file, Descriptor(), reports.Add);
            Completed(reports);
            reports.Clear();
            Comms.FreescaleK60UploadFirmwareTcp("127.0.0.1", port, file, Descriptor(), reports.Add);
            Completed(reports);
            Assert.Equal(48, tcp.Memory.Count);
        }

        [Fact]
        public void AlteraUploadsOverSerialSkippingBlankLinesAndOverTcp()
        {
            // Four S2 records: the one at 0x1010 is all 0xFF and the one at 0x1030 has only 8
            // bytes (30 to 37 hex), closed by an S8 record.
            string file = RecordFile(Record('2', 0x1000, Data(1)), Record('2', 0x1010, Data(0, 0xFF)), Record('2', 0x1020, Data(2)), Record('2', 0x1030, Data(3).Take(8).ToArray()), "S804000000FB");
            Bootloader serial = new Bootloader(true);
            Process socat = Serial(serial.ServeSerial);
            var reports = new List<FirmwareStatusReport>();
            Comms.AlteraUploadFirmware("com8", 115200, file, reports.Add);
            Completed(reports);
            // Over serial the 0xFF line is skipped: 16 + 16 + 8 = 40 bytes, none at 0x1010, and
            // 0x1037 holds the eighth byte of the short record.
            Assert.Equal(40, serial.Memory.Count);
            Assert.False(serial.Memory.ContainsKey(0x1010));
            Assert.Equal(0x37, serial.Memory[0x1037]);
            socat.Kill();

            Bootloader tcp = new Bootloader(false);
            int port = Tcp(tcp.ServeTcp);
            reports.Clear();
            Comms.AlteraUploadFirmwareTcp("127.0.0.1", port, file, reports.Add);
            Completed(reports);
            // Over TCP all four lines are written: 16 × 3 + 8 = 56.
            Assert.Equal(56, tcp.Memory.Count);

            // The first frame goes unanswered: after 30 s the download restarts from line 0.
            Bootloader quiet = new Bootloader(true);
            int frames = 0;
            // The frame handler counts its calls and returns null for the first, so that frame
            // gets no answer; later frames go to the bootloader.
            socat = Serial(path => Link.Serial(path, "Bootloader", (i, o) => Link.Frames(i, o, f => frames++ == 0 ? null : quiet.Answer(f))));
            reports.Clear();
            Comms.AlteraUploadFirmware("com8", 115200, file, reports.Add);
            Completed(reports);
            // After the restart the memory matches the plain serial run, 40 bytes.
            Assert.Equal(40, quiet.Memory.Count);
            socat.Kill();
        }

        [Fact]
        public void TIUploadsOverSerialAndTcp()
        {
            // Two S1 records at 0x8000 and 0x8010 with an S9 terminator, 32 bytes in all.
            string file = RecordFile(Record('1', 0x8000, Data(1)), Record('1', 0x8010, Data(2)), "S9030000FC");
            Bootloader serial = new Bootloader(true);
            Process socat = Serial(serial.ServeSerial);
            var reports = new List<FirmwareStatusReport>();
            Comms.TIUploadFirmware("com8", 115200, file, reports.Add);
            Completed(reports);
            Assert.Equal("1 4", reports.Last().genericMsg);
            Assert.Equal(32, serial.Memory.Count);
            socat.Kill();

            Bootloader tcp = new Bootloader(false);
            int port = Tcp(tcp.ServeTcp);
            reports.Clear();
            Comms.TIUploadFirmwareTCP("127.0.0.1", port, file, reports.Add);
            Completed(reports);
            Assert.Equal(32, tcp.Memory.Count);
        }

        [Fact]
        public void Freescale56kUploadsWithXonXoff()
        {
            // Three S1 records with no termination record, 48 bytes.
            string file = RecordFile(Record('1', 0x100, Data(1)), Record('1', 0x110, Data(2)), Record('1', 0x120, Data(3)));
            Bootloader56k device = new Bootloader56k();
            Process socat = Serial(path => device.ServeSerial(path, 1000));
            var reports = new List<FirmwareStatusReport>();
            Comms.Freescale56kUploadFirmware("com8", 115200, file, reports.Add);
            Completed(reports);
            Assert.Equal(48, device.Memory.Count);
            socat.Kill();
        }

        [Fact]
        public void S2ChecksumFoldsTheFileCharacters()
        {
            // ('A' + 'B' + 23) + ('C' + 23) = 244, complemented in 16 bits.
            Assert.Equal(0xFF0B, Comms.CalculateS2Checksum(RecordFile("AB", "C")));
        }

        [Fact]
        public void BluetoothScanListsDevicesAndOpenConfirms()
        {
            // The module is built with two device names, which the scan returns as a framed,
            // comma-separated list.
            BluetoothModule module = new BluetoothModule("HV-A", "HV-B");
            Process socat = Serial(module.ServeSerial);
            // The scan fills one int per character; the answer starts with STX and its list ends
            // with ETX, and the rest of the 64 slots is not checked.
            int[] devices = new int[64];
            Comms.BT_Scan("com8", 9600, devices);
            Assert.StartsWith("\u000296,HV-A,HV-B,\u0003", new string(devices.Select(c => (char)c).ToArray()));
            int[] confirm = new int[1];
            // Opening entry 1 writes the confirmation into the one-element array and is recorded
            // on the module.
            Comms.BT_Open("com8", 9600, 1, confirm);
            Assert.Equal(1, confirm[0]);
            Assert.Equal(1, module.Opened);
            socat.Kill();
        }

        [Fact]
        public void UploadsReportMissingFilesAndPortsThatDoNotOpen()
        {
            string file = RecordFile(Record('2', 0x1000, Data(1)));
            // All four uploaders share one signature, so the same two failures can be checked on
            // each.
            var uploads = new List<Action<string, string, Comms.FirmwareProgressUpdate>>
            {
                (port, f, report) => Comms.FreescaleK60UploadFirmware(port, 9600, f, Descriptor(), report),
                (port, f, report) => Comms.AlteraUploadFirmware(port, 9600, f, report),
                (port, f, report) => Comms.TIUploadFirmware(port, 9600, f, report),
                (port, f, report) => Comms.Freescale56kUploadFirmware(port, 9600, f, report),
            };
            foreach (var upload in uploads)
            {
                var reports = new List<FirmwareStatusReport>();
                // A missing file fails with FileLoadError; an existing file on a port that does
                // not exist fails with PortOpenFail.
                upload("com8", "missing.s19", reports.Add);
                Assert.Equal(FirmwareUploadStates.UploadFailed, reports.Last().UploadState);
                Assert.Equal(FirmwareErrorCodes.FileLoadError, reports.Last().ErrorCode);
                reports.Clear();
                upload("com_absent", file, reports.Add);
                Assert.Equal(FirmwareUploadStates.UploadFailed, reports.Last().UploadState);
                Assert.Equal(FirmwareErrorCodes.PortOpenFail, reports.Last().ErrorCode);
            }

            // Each K60 call reports once, and fails, when nothing listens on the TCP port.
            int closed = Rig.FreePort();
            var unconnected = new List<FirmwareStatusReport>();
            Comms.FreescaleK60UploadFirmware("127.0.0.1", closed, file, Descriptor(), unconnected.Add);
            Comms.FreescaleK60UploadFirmwareTcp("127.0.0.1", closed, file, Descriptor(), unconnected.Add);
            Assert.Equal(2, unconnected.Count);
            Assert.All(unconnected, r => Assert.Equal((FirmwareUploadStates.UploadFailed, FirmwareErrorCodes.PortOpenFail), (r.UploadState, r.ErrorCode)));

            // A line whose record checksum is wrong is refused, and the upload stops there.
            Bootloader device = new Bootloader(false);
            int tcp = Tcp(device.ServeTcp);
            var refused = new List<FirmwareStatusReport>();
            // Changing S315 to S316 alters the count byte but not the checksum, so the record no
            // longer sums correctly.
            Comms.FreescaleK60UploadFirmwareTcp("127.0.0.1", tcp, RecordFile(Record('3', 0x10000, Data(1)).Replace("S315", "S316")), Descriptor(), refused.Add);
            Assert.Equal(FirmwareUploadStates.UploadFailed, refused.Last().UploadState);
            Assert.Equal(FirmwareErrorCodes.UploadInterrupted, refused.Last().ErrorCode);

            // A line that a later line overwrites reads back other data, and the verify fails.
            refused.Clear();
            Comms.FreescaleK60UploadFirmwareTcp("127.0.0.1", tcp, RecordFile(Record('3', 0x10000, Data(1)), Record('3', 0x10000, Data(2))), Descriptor(), refused.Add);
            Assert.Equal((FirmwareUploadStates.UploadFailed, FirmwareErrorCodes.UploadInterrupted), (refused.Last().UploadState, refused.Last().ErrorCode));
        }
    }
}
