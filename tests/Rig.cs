using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiriTra
{
    /// <summary>Starts device stand-ins for the tests: a fresh supply on a TCP port or a pty pair.</summary>
    static class Rig
    {
        public static string Dir = AppDomain.CurrentDomain.BaseDirectory;

        static Rig() { Config.Load(Path.Combine(Dir, "Supply.xml")); }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void Background(ThreadStart run)
        {
            new Thread(() => { try { run(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        /// <summary>A fresh supply stand-in on a TCP port, and a Comms connected to it.</summary>
        public static Comms Tcp(out int port)
        {
            Config.isSimulation = false;
            int p = port = FreePort();
            Background(() => new SupplySim.Supply().ServeTcp(p));
            Thread.Sleep(200);
            Comms supply = new Comms();
            Assert.Equal(CommResult.CmdGood, supply.Connect(Comms.IP(127, 0, 0, 1), port));
            return supply;
        }

        /// <summary>A linked pair of pseudo-terminals: the library opens name, the stand-in name-sim.</summary>
        public static Process PtyPair(string name)
        {
            File.Delete(name);
            Process socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={name} pty,raw,echo=0,link={name}-sim") { UseShellExecute = false });
            for (int i = 0; i < 50 && !File.Exists(name); i++)
                Thread.Sleep(100);
            return socat;
        }

        /// <summary>A fresh supply stand-in on a pty pair, and a Comms connected to it.</summary>
        public static Comms Serial(string name, out Process socat)
        {
            Config.isSimulation = false;
            socat = PtyPair(name);
            Background(() => new SupplySim.Supply().ServeSerial(name + "-sim"));
            Thread.Sleep(200);
            Comms supply = new Comms();
            Assert.Equal(CommResult.CmdGood, supply.Connect(name, 9600));
            return supply;
        }
    }
}
