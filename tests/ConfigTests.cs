/*
 * Loads the shipped Supply.xml and checks a serial SetKV frame byte by byte. It then loads a
 * variant with CR LF stop strings and exchanges one command with a loopback TCP peer, to check the
 * sent frame and the parsed reply. The finally block reloads the shipped file, because Config is
 * static and other tests read it.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace MiriTra
{
    public class ConfigTests
    {
        [Fact]
        public void LoadsDefinitionsAndBuildsAFrame()
        {
            string shipped = Path.Combine(Rig.Dir, "Supply.xml");
            Config.Load(shipped);
            Assert.True(Config.initialized);
            byte[] buf = new byte[128];
            int len = Comms.BuildCommand(Config.commands["SetKV"], new[] { "2048" }, buf, Config.serialFormat);
            // STX "14,2048," checksum ETX: the checksum negates the sum between STX and ETX into 0x40-0x7F.
            int sum = 0;
            foreach (char c in "14,2048,") sum += c;
            // The 11 bytes are STX, the 8 body characters, the checksum and ETX. The body's bytes
            // sum to 395, and (256 - 395) & 0x7F is 117, which already has bit 0x40 set, so the
            // checksum byte is 117.
            Assert.Equal(11, len);
            Assert.Equal("\u000214,2048,", Encoding.ASCII.GetString(buf, 0, 9));
            Assert.Equal((256 - sum) & 0x7F | 0x40, buf[9]);
            Assert.Equal(3, buf[10]);

            // Replies that end in a CR LF stop string: the last argument ends where the stop string begins.
            string crlf = Path.Combine(Rig.Dir, "crlf.xml");
            // The stop byte 3 becomes 13 with CR LF stop strings, the separator after the last
            // argument is turned off, and the IP format drops its integrity part. Each Replace
            // changes something only if the shipped file holds that exact text.
            File.WriteAllText(crlf, File.ReadAllText(shipped).Replace(" stop=\"3\"", " stop=\"13\" stopString=\"&#13;&#10;\" respStopString=\"&#13;&#10;\"")
                .Replace("separatorAfterLastArg=\"true\"", "separatorAfterLastArg=\"false\"").Replace("CmdArgs CmdIntegrity CmdEnd</IPFormat>", "CmdArgs CmdEnd</IPFormat>"));
            try
            {
                Config.Load(crlf);
                TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
                peer.Start();
                Rig.Background(() =>
                {
                    using (TcpClient client = peer.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        // The peer reads one chunk as the command and answers STX "15,1234" CR LF,
                        // with no checksum. It then holds the connection for 500 ms before
                        // closing.
                        stream.Read(new byte[128], 0, 128);
                        byte[] reply = Encoding.ASCII.GetBytes("\u000215,1234\r\n");
                        stream.Write(reply, 0, reply.Length);
                        System.Threading.Thread.Sleep(500);
                    }
                });
                Comms supply = new Comms();
                Assert.Equal(CommResult.CmdGood, supply.Connect(Comms.IP(127, 0, 0, 1), ((IPEndPoint)peer.LocalEndpoint).Port));
                Assert.Equal(CommResult.CmdGood, supply.SendCommand("GetKV"));
                // GetKV takes no arguments, so the sent frame is STX, "15,", then the CR LF stop
                // string, which makes six bytes.
                Assert.Equal("\u000215,\r\n", Encoding.ASCII.GetString(supply.GetLastSent(), 0, 6));
                // The reply's first value is "1234" only if parsing ends it where the stop string
                // begins.
                Assert.Equal("1234", supply.GetReceivedData()[0]);
                supply.Disconnect();
                peer.Stop();
            }
            finally { Config.Load(shipped); }
        }
    }
}
