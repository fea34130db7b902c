/*
 * Stand-in for a high-voltage supply. It reads frames as Comms builds them from the definition
 * file (STX, command, ',', arguments each followed by ',', checksum, ETX) and answers each with
 * the command's response values in the same framing. Values live in one table keyed by the
 * parameter names of the definition file; readbacks follow the setpoints while HV is on.
 * Usage: SupplySim tcp PORT | SupplySim serial PTY-PATH
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MiriTra;

namespace SupplySim
{
    public class Supply
    {
        public const byte STX = 2, ETX = 3;
        readonly Dictionary<string, string> state = new Dictionary<string, string>
        {
            ["firmwareRev"] = "1.02", ["kvFullScale"] = "50", ["maFullScale"] = "20",
            ["kvSetpoint"] = "0000", ["maSetpoint"] = "0000", ["filSetpoint"] = "0000",
            ["hvStatus"] = "0", ["remote"] = "0", ["faults"] = "0", ["arcCount"] = "0", ["watchdog"] = "0000",
            ["kvSetpointScaling"] = "500", ["maSetpointScaling"] = "200", ["filCurrSetpointScaling"] = "50",
            ["tmIntScaling"] = "10", ["tmExtScaling"] = "10", ["kvReadbackScaling"] = "500",
            ["kvAuxReadbackScaling"] = "500", ["maReadbackScaling"] = "200", ["filCurrReadbackScaling"] = "50",
            ["filVoltReadbackScaling"] = "50", ["lvps24VReadback"] = "2400", ["kvRampRate"] = "1000",
            ["maRampRate"] = "1000", ["filRampRate"] = "500", ["kvLimit"] = "450", ["maLimit"] = "200",
            ["filamentLimit"] = "50", ["preheatLimit"] = "20", ["pwrLimitEnable"] = "1", ["pwrLimit"] = "1000",
            ["modelNumber"] = "HV50", ["xNumber"] = "X100", ["hardwareRevision"] = "A",
        };
        DateTime lastTickle = DateTime.Now;

        public static void Main(string[] args)
        {
            Config.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Supply.xml"));
            if (args[0] == "tcp")
                new Supply().ServeTcp(int.Parse(args[1]));
            else
                new Supply().ServeSerial(args[1]);
        }

        public void ServeTcp(int port) { Link.Tcp(port, "Supply", (i, o) => Link.Frames(i, o, Answer)); }

        public void ServeSerial(string path) { Link.Serial(path, "Supply", (i, o) => Link.Frames(i, o, Answer)); }

        public static byte Checksum(IEnumerable<byte> body)
        {
            return (byte)(((256 - body.Sum(x => x)) & 0x7F) | 0x40);
        }

        public static byte[] Frame(string body)
        {
            byte[] text = Encoding.ASCII.GetBytes(body);
            return new[] { STX }.Concat(text).Concat(new[] { Checksum(text), ETX }).ToArray();
        }

        /// <summary>Checks and carries out one frame; gives the response frame, or null for a bad frame.</summary>
        public byte[] Answer(byte[] frame)
        {
            if (frame.Length < 4 || Checksum(frame.Skip(1).Take(frame.Length - 3)) != frame[frame.Length - 2])
                return null;
            string[] fields = Encoding.ASCII.GetString(frame, 1, frame.Length - 3).TrimEnd(',').Split(',');
            KeyValuePair<string, Command> named = Config.commands.FirstOrDefault(c => c.Value.commandString == fields[0]);
            Command cmd = named.Value;
            string[] args = fields.Skip(1).ToArray();
            if (cmd == null || args.Length != cmd.arguments.Length)
                return Frame(fields[0] + ",ERR,");
            lock (state)
            {
                if (!Carry(named.Key, cmd, args))
                    return Frame(cmd.responseString + ",ERR,");
                StringBuilder body = new StringBuilder(cmd.responseString + ",");
                foreach (Parameter p in cmd.responses)
                    body.Append(Value(p.paramName) + ",");
                return Frame(body.ToString());
            }
        }

        bool Carry(string name, Command cmd, string[] args)
        {
            int watchdog = int.Parse(state["watchdog"]);
            if (watchdog > 0 && (DateTime.Now - lastTickle).TotalMilliseconds > watchdog)
                state["hvStatus"] = "0";
            if (name == "SetFactoryConfig" && args[0] != "4343")
                return false;
            for (int i = 0; i < args.Length; i++)
                if (cmd.arguments[i].paramName != "password")
                    state[cmd.arguments[i].paramName] = args[i];
            switch (name)
            {
                case "ProgHV":
                    state["hvStatus"] = state["faults"] == "0" ? args[0] : "0";
                    break;
                case "TickleWatchdog":
                case "SetWatchdog":
                    lastTickle = DateTime.Now;
                    break;
                case "ClearFaults":
                    state["faults"] = "0";
                    break;
                case "ResetArcCount":
                    state["arcCount"] = "0";
                    break;
            }
            // A kV setpoint above the kV limit (tenths of a kV) arcs over: an over-voltage fault drops HV.
            double kv = int.Parse(state["kvSetpoint"]) * double.Parse(state["kvFullScale"]) / 4095;
            if (state["hvStatus"] == "1" && kv * 10 > int.Parse(state["kvLimit"]))
            {
                state["faults"] = ((byte)FltCode.OverVoltage).ToString();
                state["hvStatus"] = "0";
                state["arcCount"] = (int.Parse(state["arcCount"]) + 1).ToString();
            }
            return true;
        }

        string Value(string name)
        {
            bool on = state["hvStatus"] == "1";
            switch (name)
            {
                case "kvReadback": return on ? state["kvSetpoint"] : "0";
                case "maReadback": return on ? state["maSetpoint"] : "0";
                case "filReadback": return on ? state["filSetpoint"] : "0";
                case "temperature": return on ? "310" : "250";
                default: return state[name];
            }
        }
    }
}
