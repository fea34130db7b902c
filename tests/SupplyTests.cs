/*
 * Exercises Comms against a SupplySim supply reached over loopback TCP or a socat pty pair, and
 * against its built-in simulation. Each test opens its own connection through Rig, whose static
 * constructor loads Supply.xml into Config before first use. Tests run one at a time, which
 * matters because Config holds shared static state such as isSimulation. Commands are sent by name
 * or as Config.commands entries, and results come back as CommResult values, parsed fields or
 * scaled readbacks.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MiriTra
{
    public class SupplyTests
    {
        /// <summary>
        /// Decodes only the first len bytes, the part of the buffer the packet fills.
        /// </summary>
        static string Text(byte[] buf, int len) { return Encoding.ASCII.GetString(buf, 0, len); }

        [Fact]
        public void ConnectsAndDisconnectsOverEthernetAndSerial()
        {
            Comms tcp = Rig.Tcp(out int port);
            Assert.Equal(CommState.CommEthernet, tcp.GetCommState());
            tcp.Disconnect();
            Assert.Equal(CommState.CommDisconnected, tcp.GetCommState());

            Comms serial = Rig.Serial("com7", out Process socat);
            Assert.Equal(CommState.CommSerial, serial.GetCommState());
            serial.Disconnect();
            Assert.Equal(CommState.CommDisconnected, serial.GetCommState());
            socat.Kill();
        }

        [Fact]
        public void NamedCommandsReportFramesResultsAndData()
        {
            Comms supply = Rig.Tcp(out int port);
            // Each command raises PacketSent once and PacketRecv once, so the five commands below
            // give five of each.
            int sent = 0, recv = 0;
            supply.PacketSent += (s, e) => sent++;
            supply.PacketRecv += (s, e) => { recv++; Assert.Equal(CommResult.CmdGood, e.result); };

            // Four SendCommand forms are used: a name with a string, a name with an array, a
            // Config.commands entry alone, and one with an array.
            Assert.Equal(CommResult.CmdGood, supply.SendCommand("SetKV", "1000"));
            Assert.Equal(CommResult.CmdGood, supply.SendCommand("GetKVSet"));
            Assert.Equal("1000", supply.GetReceivedData()[0]);
            Assert.Equal(CommResult.CmdGood, supply.SendCommand("SetKV", new[] { "1001" }));
            Assert.Equal(CommResult.CmdGood, supply.SendCommand(Config.commands["GetKVSet"]));
            // Sent and received frames begin with STX and the command's code; the reply echoes the
            // 1001 set just before.
            Assert.StartsWith("\u000216,", Text(supply.GetLastSent(), 4));
            Assert.StartsWith("\u000216,1001,", Text(supply.GetLastRecv(), 9));
            Assert.Equal(CommResult.CmdGood, supply.SendCommand(Config.commands["SetKV"], new[] { "1002" }));
            Assert.Equal(CommResult.CmdGood, supply.GetLastResult());
            Assert.Equal(5, sent);
            Assert.Equal(5, recv);
            supply.Disconnect();
        }

        [Fact]
        public void SupplyCallsOverSerial()
        {
            Comms supply = Rig.Serial("com7", out Process socat);
            Assert.Equal(new[] { "1.02" }, supply.GetFirmwareRev());
            Assert.Equal(CommResult.CmdGood, supply.GetModelNumber());
            Assert.Equal("HV50", Config.modelNumber);
            Assert.Equal(CommResult.CmdGood, supply.GetScaling());
            Assert.Equal(50.0 / 4095, Config.kvScaling, 6);
            Assert.Equal(CommResult.CmdGood, supply.SetRemoteMode());
            Assert.Equal("1", supply.GetStatus()[1]);
            Assert.Equal(CommResult.CmdGood, supply.SetWatchdog(5000));
            Assert.Equal(CommResult.CmdGood, supply.TickleWatchdog());

            Assert.Equal(CommResult.CmdGood, supply.SetKV(20));
            Assert.Equal(CommResult.CmdGood, supply.SetMA(5));
            Assert.Equal(CommResult.CmdGood, supply.SetFilament(1.5));
            // With HV off the kV readback is 0 although the setpoint is 20; after SetHV(true),
            // readback and setpoint agree.
            Assert.Equal(0, supply.GetKV());
            Assert.Equal(CommResult.CmdGood, supply.SetHV(true));
            Assert.Equal(20, supply.GetKV(), 1);
            Assert.Equal(20, supply.GetKVSet(), 1);
            Assert.Equal(5, supply.GetMA(), 1);
            Assert.Equal(5, supply.GetMASet(), 1);
            Assert.Equal(1.5, supply.GetFilament(), 3);
            Assert.Equal(1.5, supply.GetFilamentSet(), 3);
            // The raw filament setpoint round-trips unscaled.
            Assert.Equal(CommResult.CmdGood, supply.SetFilamentRaw(1200));
            Assert.Equal(1200, supply.GetFilamentSetRaw());
            Assert.Equal(31.0, supply.GetTemp(), 3);
            Assert.Equal("1", supply.GetStatus()[0]);

            // Over the unit's 45 kV limit: the supply arcs, latches an over-voltage fault and drops HV.
            Assert.Equal(CommResult.CmdGood, supply.SetKV(48));
            // After the arc, GetArcCount reads 1, and each reset call clears its own value.
            Assert.Equal((byte)FltCode.OverVoltage, supply.GetFaults());
            Assert.Equal("0", supply.GetStatus()[0]);
            Assert.Equal(1u, supply.GetArcCount());
            Assert.Equal(CommResult.CmdGood, supply.ResetFaults());
            Assert.Equal((byte)FltCode.NoFaults, supply.GetFaults());
            Assert.Equal(CommResult.CmdGood, supply.ResetArcCount());
            Assert.Equal(0u, supply.GetArcCount());
            Assert.Equal(CommResult.CmdGood, supply.SetLocalMode());
            Assert.Equal("0", supply.GetStatus()[1]);
            supply.Disconnect();
            socat.Kill();
        }

        [Fact]
        public void SimulationRampsReadbacksAndAFaultDropsHV()
        {
            // Config.isSimulation is static, so the finally block clears it even if an assertion
            // throws, keeping later tests on real connections.
            Config.isSimulation = true;
            try
            {
                Comms supply = new Comms();
                Assert.Equal(CommResult.CmdGood, supply.Connect());
                Assert.Equal(CommState.CommSimulation, supply.GetCommState());
                supply.SetKV(20);
                supply.SetMA(5);
                Assert.Equal(CommResult.CmdGood, supply.SetHV(true));
                // About 1.5 s of pumped messages lets the simulation ramp the readbacks to their
                // setpoints and warm the temperature above 25.
                for (int i = 0; i < 15; i++) { Application.DoEvents(); Thread.Sleep(100); }
                Assert.Equal(20, supply.GetKV(), 0);
                Assert.Equal(5, supply.GetMA(), 0);
                Assert.True(supply.GetTemp() > 25);
                // Status fields can also be read by name.
                Assert.Equal("1", supply.GetStatus()["hvStatus"]);

                // Setting the simulation's own maximum kV trips an over-voltage fault and turns HV
                // off.
                supply.SetKV(Config.simMaxKV);
                for (int i = 0; i < 15; i++) { Application.DoEvents(); Thread.Sleep(100); }
                Assert.Equal((byte)FltCode.OverVoltage, supply.GetFaults());
                Assert.Equal("0", supply.GetStatus()["hvStatus"]);
                Assert.Equal(CommResult.CmdGood, supply.ResetFaults());
                Assert.Equal((byte)FltCode.NoFaults, supply.GetFaults());
                supply.Disconnect();
            }
            finally { Config.isSimulation = false; }
        }

        [Fact]
        public void SavedSettingsReconnectOverEthernetAndSerial()
        {
            Comms tcp = Rig.Tcp(out int port);
            // Reading the settings back returns the saved fields and leaves the Comms configured
            // but not connected; Connect with no arguments then uses them.
            tcp.WriteComSettings("tcp.dat");
            Assert.Equal(new[] { "ETHERNET", "127.0.0.1", port.ToString() }, tcp.ReadComSettings("tcp.dat"));
            Assert.Equal(CommState.CommConfigured, tcp.GetCommState());
            Assert.Equal(CommResult.CmdGood, tcp.Connect());
            Assert.Equal(CommResult.CmdGood, tcp.SetKV(1));
            tcp.Disconnect();

            Comms serial = Rig.Serial("com7", out Process socat);
            serial.WriteComSettings("serial.dat");
            // Serial settings are saved as port, baud rate, data bits, parity and stop bits.
            Assert.Equal(new[] { "SERIAL", "com7", "9600", "8", "None", "One" }, serial.ReadComSettings("serial.dat"));
            Assert.Equal(CommResult.CmdGood, serial.Connect());
            Assert.Equal(CommResult.CmdGood, serial.SetKV(1));
            serial.Disconnect();
            socat.Kill();
        }

        [Fact]
        public void RawPacketsTravelUnchanged()
        {
            Comms supply = Rig.Tcp(out int port);
            byte[] frame = new byte[128];
            // BuildCommand writes the frame into the buffer in the IP format and returns its
            // length; the frame is then sent as is.
            int len = Comms.BuildCommand(Config.commands["GetModelNumber"], new string[0], frame, Config.ipFormat);
            Assert.Equal(CommResult.CmdGood, supply.SendRawPacket(frame, len));
            byte[] answer = new byte[128];
            int got = supply.RecvRawPacket(ref answer);
            Assert.StartsWith("\u000224,HV50,", Text(answer, got));
            // The returned length ends exactly at the ETX byte, so nothing after the frame is
            // counted.
            Assert.Equal(got, Array.IndexOf(answer, (byte)3) + 1);
            supply.Disconnect();
        }

        [Fact]
        public void UsbListAndVersionAnswer()
        {
            Assert.Empty(Comms.GetUSBDevices());
            Assert.True(Comms.GetDLLVersion() >= 0);
        }

        [Fact]
        public void ErrorPaths()
        {
            Comms supply = new Comms();
            // This Comms never connected, yet an unknown name gives CmdNotSupported and bad
            // arguments give CmdErr, so names and arguments are checked before the connection.
            Assert.Equal(CommResult.CmdNotConnected, supply.SendCommand("GetKV"));
            Assert.Equal(CommResult.CmdNotSupported, supply.SendCommand("NoSuchCommand"));
            Assert.Equal(CommResult.CmdErr, supply.SendCommand("SetKV"));
            Assert.Equal(CommResult.CmdErr, supply.SendCommand("GetKV", "1,2"));
            // A fixed-length argument of the wrong length is refused before anything is sent.
            Assert.Equal(CommResult.CmdErr, supply.SendCommand("SetKV", "12"));

            // Nothing listens on a fresh free port, so the connect fails, the state stays
            // disconnected and the failure is written to error.log.
            Assert.Equal(CommResult.CmdErr, supply.Connect(Comms.IP(127, 0, 0, 1), Rig.FreePort()));
            Assert.Equal(CommState.CommDisconnected, supply.GetCommState());
            Assert.Contains("Socket terminated on connect", File.ReadAllText("error.log"));
        }
    }
}
