/*
 * Example and start of the library: loads the shipped definitions, connects to a supply, runs the
 * supply calls and prints each result, and opens a dialog on request.
 * Usage: Example sim | tcp HOST PORT | serial PORT BAUD   [factory | power | eula FILE]
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace MiriTra
{
    public static class Program
    {
        /// <summary>
        /// Windows Forms needs the main thread in a single-threaded apartment for the dialogs this
        /// method can open.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Supply.xml is read from the executable's folder, and it must load before any Comms
            // call so the command definitions exist. Load also sets isSimulation from the file, so
            // the next line has to come after it for the command-line mode to win.
            Config.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Supply.xml"));
            Config.isSimulation = args[0] == "sim";
            Comms supply = new Comms();
            CommResult connected = args[0] == "tcp" ? supply.Connect(IPAddress.Parse(args[1]).GetAddressBytes(), int.Parse(args[2]))
                : args[0] == "serial" ? supply.Connect(args[1], int.Parse(args[2]))
                : supply.Connect();
            Console.WriteLine("Connect: " + connected);
            // Any result other than CmdGood ends the run with exit code 1, before any supply call.
            if (connected != CommResult.CmdGood)
                return 1;
            // "sim" takes one word and every other mode takes three, so "serial COM3 9600 power"
            // leaves rest as ["power"].
            string[] rest = args.Skip(args[0] == "sim" ? 1 : 3).ToArray();
            if (rest.Length > 0)
            {
                Application.EnableVisualStyles();
                // An unknown word opens no dialog, but the run still disconnects and returns 0.
                // "eula" needs a file name as its next word.
                if (rest[0] == "factory")
                    Application.Run(new frm_factoryConfig(supply));
                else if (rest[0] == "power")
                    Application.Run(new frm_PowerLimitConfig(supply));
                else if (rest[0] == "eula")
                    Console.WriteLine("EULA accepted: " + Comms.ShowEULA(rest[1]));
                supply.Disconnect();
                return 0;
            }

            Console.WriteLine("Firmware: " + string.Join(" ", supply.GetFirmwareRev()));
            Console.WriteLine("Model: " + supply.GetModelNumber() + " " + Config.modelNumber);
            Console.WriteLine("Scaling: " + supply.GetScaling());
            Console.WriteLine("Remote mode: " + supply.SetRemoteMode());

            Console.WriteLine("Watchdog: " + supply.SetWatchdog(5000) + ", tickle " + supply.TickleWatchdog());
            Console.WriteLine("Set 20 kV: " + supply.SetKV(20) + ", 5 mA: " + supply.SetMA(5) + ", filament 1.5 A: " + supply.SetFilament(1.5));
            Console.WriteLine("HV on: " + supply.SetHV(true));
            // Only in simulation, this waits about one second in ten 100 ms steps, pumping Windows
            // messages between HV on and the readbacks.
            for (int i = 0; i < 10 && args[0] == "sim"; i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            Console.WriteLine("kV {0:F2} (set {1:F2}), mA {2:F2} (set {3:F2})", supply.GetKV(), supply.GetKVSet(), supply.GetMA(), supply.GetMASet());
            Console.WriteLine("Filament {0:F3} A (set {1:F3} A, raw {2})", supply.GetFilament(), supply.GetFilamentSet(), supply.GetFilamentSetRaw());
            Console.WriteLine("Temperature: {0:F1}", supply.GetTemp());
            // GetStatus can answer null, which prints nothing. Keys that are Parameter objects
            // print by their paramName, and other keys print as themselves.
            IDictionary status = supply.GetStatus();
            if (status != null)
                foreach (DictionaryEntry entry in status)
                    Console.WriteLine("Status " + (entry.Key is Parameter p ? p.paramName : entry.Key) + " = " + entry.Value);
            Console.WriteLine("Faults: " + supply.GetFaults() + ", arcs: " + supply.GetArcCount());
            // Inside this one expression, HV is switched off before the faults and the arc count
            // are reset.
            Console.WriteLine("HV off: " + supply.SetHV(false) + ", reset faults: " + supply.ResetFaults() + ", reset arcs: " + supply.ResetArcCount());
            Console.WriteLine("Local mode: " + supply.SetLocalMode());
            supply.Disconnect();
            return 0;
        }
    }
}
