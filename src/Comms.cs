/*
 * Drives a device that takes text command frames over a serial port, a TCP socket, a USB HID link,
 * or a built-in simulator, and also holds standalone static routines that push firmware files to
 * several bootloaders. Every command goes through SendCommand: BuildCommand lays out the bytes
 * from a Config part list, the frame is written, and the reply is either read back at once and
 * parsed by DecodeResponse or, in async serial mode, parsed byte by byte on a background thread
 * that releases the waiting caller. Parsed reply fields go into the shared ReceivedData
 * dictionary, which the typed getters read by position and scale with Config factors. Each
 * operation also records its outcome in lastResult, and the getters return a sentinel such as -1
 * on failure, so callers should check GetLastResult. A Connect overload must succeed before any
 * command is sent, and ReadComSettings followed by the parameterless Connect reopens a link saved
 * by WriteComSettings.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using HIDevices;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Text;
using System.Diagnostics;
using USB_DLL;
using System.Linq;

namespace MiriTra
{
    /// <summary>
    /// One instance owns at most one live link, and commState picks the transport in every send and
    /// receive switch. All command layouts, scaling factors and command names come from the static
    /// Config class, which must be loaded before construction.
    /// </summary>
    public class Comms
    {
        /// <summary>
        /// Entry in pendingCommands used only in async serial mode: SendCommand adds one per
        /// request and blocks on its signal, and HandleResponse sets that signal when a reply frame
        /// for the same Command is parsed on the receive thread.
        /// </summary>
        private struct WaitingCommand
        {
            public Command cmdPending;
            public OrderedDictionary ReceivedArgs;
            public EventWaitHandle signal;
        }
        /// <summary>
        /// Callback used by the static upload routines; they invoke it at start, after each file
        /// line, on any failure and once at completion with percentage 100.
        /// </summary>
        public delegate void FirmwareProgressUpdate(FirmwareStatusReport report);
        /// <summary>
        /// Both events are raised synchronously on the thread that sent or received, with the
        /// buffer, the result and the transport state at that moment.
        /// </summary>
        public delegate void PacketSentRecv(object sender, PacketEventArgs e);
        public event PacketSentRecv PacketSent;
        public event PacketSentRecv PacketRecv;
        /// <summary>
        /// Holds the fields of the most recent reply, keyed by the Command's response descriptors
        /// and stored in reply order, so getters read them as [0], [1] and so on. DecodeResponse
        /// and the receive thread clear it before filling it again, so any caller holding it sees
        /// it change on the next command.
        /// </summary>
        private OrderedDictionary ReceivedData = new OrderedDictionary(64);
        /// <summary>
        /// Copies of the last frame sent and received; both are 128 bytes and are cleared before
        /// each use, so a source array must not exceed 128 bytes or CopyTo throws.
        /// </summary>
        private byte[] lastSentBuf = new byte[128];
        private byte[] lastRecvBuf = new byte[128];
        private SerialPort port;
        private Socket socket;
        USB_DLL.usbDll usbPort;
        /// <summary>
        /// Only ReadComSettings sets the saved address and port; the parameterless Connect uses
        /// them to reopen a socket link.
        /// </summary>
        private IPAddress socketTarget;
        private int socketPort;
        /// <summary>
        /// Auto-reset event set by SerialReceiveHandler; several DataReceived events before one
        /// wait collapse into a single wake-up, which loses nothing because the receive thread then
        /// drains every byte already buffered.
        /// </summary>
        private EventWaitHandle dataReady = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Shared between the caller thread in SendCommand and the receive thread in
        /// HandleResponse, so every access locks the list itself.
        /// </summary>
        private List<WaitingCommand> pendingCommands = new List<WaitingCommand>();
        /// <summary>
        /// Starts disconnected; the Connect overloads set Serial, USB, Ethernet or Simulation,
        /// ReadComSettings sets Configured, and Disconnect always returns to Disconnected. The
        /// Connect overloads that take parameters only act from Disconnected.
        /// </summary>
        private CommState commState = CommState.CommDisconnected;
        /// <summary>
        /// Outcome of the latest operation; getters that return numbers report failure through this
        /// field, since their -1 or 0 return could be confused with data.
        /// </summary>
        private CommResult lastResult;
        /// <summary>
        /// Fixed by the constructor; when true, serial replies are parsed on a background thread
        /// started by Connect instead of being read straight after the write.
        /// </summary>
        private bool asyncMode = false;
        // Simulator variables
        private bool simHVOn = false;
        /// <summary>
        /// Simulator setpoints are clamped to the configured maxima by SetKV and SetMA, and
        /// simTimer_Tick moves the readbacks toward them every 100 ms.
        /// </summary>
        private double simKVSetpoint = 0;
        private double simMASetpoint = 0;
        private double simKVRdbk = 0;
        private double simMARdbk = 0;
        /// <summary>
        /// Simulated temperature starts at 25 and is put back to 25 by Connect() and by every tick
        /// while high voltage is off.
        /// </summary>
        private double simTMRdbk = 25.0;
        private byte simFaultCode = (byte)FltCode.NoFaults;
        /// <summary>
        /// A Windows Forms timer raises Tick through the message loop of the thread that created
        /// it, so simulation readbacks only move while that thread pumps messages.
        /// </summary>
        private System.Windows.Forms.Timer simTimer;
        /// <summary>
        /// Noise source for the simulated readbacks.
        /// </summary>
        private Random fairDiceRoll = new Random();

        /// <summary>
        /// Refuses to build before Config is loaded, because every command, format list and scaling
        /// factor used later is read from Config. bAsyncMode selects background parsing of serial
        /// replies.
        /// </summary>
        public Comms(bool bAsyncMode = false)
        {
            if(Config.initialized == false)
                throw new Exception("Config data not initialized!");
            asyncMode = bAsyncMode;
           
        }

        /// <summary>
        /// Passes the licence file path to EULADlg.Prompt and returns its answer.
        /// </summary>
        public static bool ShowEULA(string licFile) { return EULADlg.Prompt(licFile); }

        /// <summary>
        /// Counts HID devices with the fixed vendor and product ID pair and returns one synthetic
        /// name per device, "USB0", "USB1" and so on. The names do not identify a particular unit:
        /// Connect treats any name starting with "usb" as USB and opens whatever FindTheHid
        /// locates. If enumeration throws, for example when the HID library cannot load, a message
        /// box is shown and an empty array is returned.
        /// </summary>
        public static string[] GetUSBDevices()
        {
            try
            {
                int nDevs = HIDevice.Enumerate(0x1200, 0x0001).Length;
                string[] stringDevs = new string[nDevs];
                for (int i = 0; i < stringDevs.Length; i++)
                {
                    stringDevs[i] = "USB" + i;
                }
                return stringDevs;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error loading HIDevice DLL:\n" + e.Message);
                return new string[0];
            }
        }

        /// <summary>
        /// Called by the receive thread once a whole frame has been parsed. It releases the first
        /// waiting entry whose command equals the one received, so two pending requests for the
        /// same command are released in the order they were added, one per reply. No match,
        /// including a null cmdrecv, leaves the list unchanged.
        /// </summary>
        private void HandleResponse(Command cmdrecv)
        {
            lock (pendingCommands)
            {
                int nCmd = 0;
                bool bRemoveCmd = false;
                foreach (WaitingCommand cmdSent in pendingCommands)
                {
                    // nCmd counts entries up to and including the match, so the matched index is
                    // nCmd - 1.
                    nCmd++;
                    WaitingCommand cmdPending = cmdSent;
                    if (cmdSent.cmdPending == cmdrecv)
                    {
                        cmdPending.ReceivedArgs = ReceivedData;
                        cmdPending.signal.Set();
                        bRemoveCmd = true;
                        break;
                    }
                }
                // Removal waits until after the foreach, because changing a List while enumerating
                // it throws.
                if (bRemoveCmd) pendingCommands.RemoveAt(nCmd - 1);
            }
        }

        /// <summary>
        /// Background state machine that walks the reply format one byte at a time. rpos points at
        /// the format part expected next. fAdvanceFmt keeps the value of the latest MoveNext, and
        /// once the last part has been passed MoveNext returns false, which marks a complete frame.
        /// nHits is a per-part counter: matched start or stop characters in the framing parts,
        /// stored fields in CmdArgs.
        /// </summary>
        private void SerialReceiveThread(object _format)
        {
            List<Config.CmdParts> format = (List<Config.CmdParts>)_format;
            List<Config.CmdParts>.Enumerator rpos = format.GetEnumerator();
            rpos.MoveNext();
            Config.CmdParts lastPos = rpos.Current;
            string lastArg = "";
            byte[] buf;
            byte[] recvBuf = new byte[128];
            int nIndex = 0;
            int nRecv1 = 0;
            byte cmdChecksum = 0;
            byte recvChecksum = 0;
            string argAccum = "";
            int nHits = 0;
            Command cmdrecv = null;
            CommResult result = CommResult.CmdGood;
            bool fAdvanceFmt = false;
            // The start and stop strings are split into characters once; a null string becomes an
            // empty array.
            char[] startChars = (Config.respStartString ?? "").ToCharArray();
            char[] stopChars = (Config.respStopString ?? "").ToCharArray();

            // Blocks until SerialReceiveHandler signals; the thread is a background thread, so it
            // does not keep the process alive.
            while (dataReady.WaitOne())
            {
                lock (port)
                {
                    // Reads exactly BytesToRead bytes, so Read returns at once instead of waiting
                    // for more data.
                    buf = new byte[port.BytesToRead];
                    port.Read(buf, 0, buf.Length);
                }

                for (int i = 0; i < buf.Length; i++)
                {
                    // Every byte, checksum byte included, is added to the running sum;
                    // CmdIntegrity later subtracts the received checksum again.
                    cmdChecksum += buf[i];
                    recvBuf[nIndex++] = buf[i];
                    switch (rpos.Current)
                    {
                        case Config.CmdParts.CmdPreamble:
                            // Single-character start: any other byte is a framing error and sends
                            // the parser back to the first part.
                            if (Config.startString == null)
                            {
                                if (buf[i] != Config.rstart)
                                    result = CommResult.CmdErr;
                                else
                                    fAdvanceFmt = rpos.MoveNext();
                            }
                            else
                            {
                                // Multi-character start: each byte must match the next expected
                                // start character. On a mismatch the accumulators are cleared
                                // here, and the common error reset below then restarts the format
                                // at its first part.
                                if (buf[i] != startChars[nHits++])
                                {
                                    rpos = format.GetEnumerator();
                                    nHits = 0;
                                    argAccum = "";
                                    lastArg = "";
                                    ReceivedData.Clear();
                                    result = CommResult.CmdErr;
                                    cmdrecv = null;
                                }
                                else if (nHits == startChars.Length)
                                    fAdvanceFmt = rpos.MoveNext();
                            }
                            break;
                        case Config.CmdParts.CmdString:
                            // Command name characters accumulate until a separator, a stop or a
                            // start byte appears.
                            if ((buf[i] != Config.separator) && (buf[i] != Config.stop) && (buf[i] != Config.start))
                            {
                                argAccum += (char)buf[i];
                            }
                            else if (buf[i] == Config.start)
                            {
                                // A start byte here begins a new frame; stepping i back means that
                                // byte is processed again after the error reset, so the new frame
                                // is not lost.
                                i--;
                                result = CommResult.CmdErr;
                            }
                            else
                            {
                                // The separator or stop that ends the name is stepped back so the
                                // next format part consumes it. The name is then looked up against
                                // each configured command's commandString, and an unknown name is
                                // a framing error.
                                i--;
                                cmdrecv = null;
                                foreach (Command cmd in Config.commands.Values)
                                {
                                    if (cmd.commandString == argAccum)
                                    {
                                        cmdrecv = cmd;
                                        break;
                                    }
                                }
                                if (cmdrecv == null)
                                    result = CommResult.CmdErr;
                                argAccum = "";
                                ReceivedData.Clear();
                                fAdvanceFmt = rpos.MoveNext();
                            }
                            break;
                        case Config.CmdParts.CmdSeparator:
                            // A fixed separator must appear here, or the frame is dropped.
                            if (buf[i] != Config.separator)
                                result = CommResult.CmdErr;
                            else
                                fAdvanceFmt = rpos.MoveNext();
                            break;
                        case Config.CmdParts.CmdSeparatorArgs:
                            // Only checks the byte when the matched command expects reply fields;
                            // with no expected fields any byte passes this test.
                            if (cmdrecv != null)
                            {
                                if ((cmdrecv.responses.Length > 0) && (buf[i] != Config.separator))
                                {
                                    result = CommResult.CmdErr;
                                }
                            }
                            break;
                        case Config.CmdParts.CmdArgs:
                            if (cmdrecv != null)
                            {
                                // nHits counts fields already stored. Example with two fields of
                                // lengths 4 and 0 and input "1234,56" then stop: "1234" is stored
                                // at the separator, "56" at the stop, which is stepped back; on
                                // the next pass nHits equals 2, so the stop is stepped back again
                                // and the format moves on to the end part.
                                if (nHits < cmdrecv.responses.Length)
                                {
                                    if ((buf[i] == Config.separator) || (buf[i] == Config.stop))
                                    {
                                        // A paramLen of 0 accepts any length; otherwise the field
                                        // must be exactly that long, or the frame is dropped.
                                        if ((cmdrecv.responses[nHits].paramLen == 0) || 
                                            (argAccum.Length == cmdrecv.responses[nHits].paramLen))
                                        {
                                            ReceivedData.Add(cmdrecv.responses[nHits++], argAccum);
                                            argAccum = "";
                                            if (buf[i] == Config.stop)
                                                i--; // back up so the next state sees the stop
                                        }
                                        else
                                        {
                                            result = CommResult.CmdErr;
                                        }
                                    }
                                    else
                                    {
                                        argAccum += (char)buf[i];
                                    }
                                }
                                else
                                {
                                    i--; // the next state sees the byte that ended the arguments
                                    fAdvanceFmt = rpos.MoveNext();
                                }
                            }
                            else
                            {
                                result = CommResult.CmdErr;
                            }
                            break;
                        case Config.CmdParts.CmdIntegrity:
                            // The checksum byte is taken as is and removed from the running sum,
                            // which then holds only the bytes around it.
                            recvChecksum = buf[i];
                            cmdChecksum -= recvChecksum; // subtract off checksum value
                            fAdvanceFmt = rpos.MoveNext();
                            break;
                        case Config.CmdParts.CmdEnd:
                            // Same matching as the start: a single stop byte, or the stop
                            // characters matched one by one with nHits.
                            if (Config.stopString == null)
                            {
                                if (buf[i] != Config.rstop)
                                    result = CommResult.CmdErr;
                                else
                                    fAdvanceFmt = rpos.MoveNext();
                            }
                            else
                            {
                                if (buf[i] != stopChars[nHits++])
                                    result = CommResult.CmdErr;
                                else if (nHits == stopChars.Length)
                                    fAdvanceFmt = rpos.MoveNext();
                            }
                            break;
                        case Config.CmdParts.CmdCarriageReturn:
                            // Byte 13 is carriage return and byte 10 is line feed.
                            if (buf[i] != 13)
                                result = CommResult.CmdErr;
                            else
                                fAdvanceFmt = rpos.MoveNext();
                            break;
                        case Config.CmdParts.CmdNewline:
                            if (buf[i] != 10)
                                result = CommResult.CmdErr;
                            else
                                fAdvanceFmt = rpos.MoveNext();
                            break;
                    }
                    // Any framing error drops the partial frame: the format, index, counters,
                    // accumulated text, parsed fields and matched command are all reset before the
                    // next byte.
                    if (result == CommResult.CmdErr)
                    {
                        rpos = format.GetEnumerator();
                        rpos.MoveNext();
                        result = CommResult.CmdGood;
                        nIndex = 0;
                        nHits = 0;
                        argAccum = "";
                        lastArg = "";
                        ReceivedData.Clear();
                        cmdrecv = null;
                    }
                    else if (!fAdvanceFmt)
                    {
                        // The format is exhausted, so the frame is complete: the matched command
                        // goes to HandleResponse and parsing starts over at the first part for the
                        // next frame.
                        HandleResponse(cmdrecv);
                        rpos = format.GetEnumerator();
                        rpos.MoveNext();
                        nIndex = 0;
                        lastPos = rpos.Current;
                    }
                    else if (lastPos != rpos.Current)
                    {
                        // Entering a new part restarts nHits, which lets the framing parts and
                        // CmdArgs share one counter.
                        nHits = 0;
                        lastPos = rpos.Current;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Runs on the SerialPort event thread and only signals, so all parsing stays on the
        /// receive thread.
        /// </summary>
        private void SerialReceiveHandler(object sender, SerialDataReceivedEventArgs e)
        {
            dataReady.Set();
        }

        /// <summary>
        /// In simulation the port arguments are ignored and the simulator starts. Outside
        /// simulation nothing happens unless the state is Disconnected, and CmdErr is returned. A
        /// name starting with "usb" in any case opens the USB HID link; any other name is opened as
        /// a serial port, and an open failure is logged rather than thrown, with IsOpen deciding
        /// the result.
        /// </summary>
        public CommResult Connect(string comPort, int baudRate, System.IO.Ports.Parity parity = System.IO.Ports.Parity.None)
        {
            if (Config.isSimulation)
                return Connect();
            lastResult = CommResult.CmdErr;
            if(commState == CommState.CommDisconnected)
            {
                if (!comPort.ToLower().StartsWith("usb"))
                {
                    Console.Out.WriteLine("Opening port: " + comPort + " at " +
                        baudRate + " baud");
                    port = new SerialPort(comPort, baudRate);
                    port.Parity = parity;
                    try
                    {
                        port.Open();
                    }
                    catch
                    {
                        Console.WriteLine("Error opening " + comPort);
                    }
                    if (port.IsOpen)
                    {
                        lastResult = CommResult.CmdGood;
                        commState = CommState.CommSerial;
                        // The DataReceived handler is attached in both modes, but only the async
                        // receive thread waits on the event it sets.
                        port.DataReceived += new SerialDataReceivedEventHandler(SerialReceiveHandler);
                        // The receive thread gets the dedicated response format when one is
                        // configured and falls back to the command format otherwise, matching the
                        // choice made for synchronous decoding.
                        if (asyncMode)
                            new Thread(SerialReceiveThread) { IsBackground = true }.Start(
                                Config.serialResponse.Count == 0 ? Config.serialFormat : Config.serialResponse);
                    }
                }
                else
                {

                    Console.Out.WriteLine("Opening USB");
                    // The USB link is a COM object created from a fixed class ID, and success
                    // depends only on whether FindTheHid locates a device.
                    Type usbType = Type.GetTypeFromCLSID(new Guid("FC471A92-E619-4E93-B933-A0ECD2FD07D5"));
                    usbPort = (USB_DLL.usbDll)Activator.CreateInstance(usbType);
                    if (usbPort.FindTheHid())
                    {
                        lastResult = CommResult.CmdGood;
                        commState = CommState.CommUSB;
                    }
                    else
                    {
                        Console.WriteLine("Error opening USB port!");
                    }
                }
            }
            return lastResult;
        }

        /// <summary>
        /// Opens an IPv4 TCP stream to the given address bytes, for example IP(a, b, c, d), and
        /// port. Like the serial overload it only acts from Disconnected and returns CmdErr
        /// otherwise. A connect failure is logged, and Connected alone decides the result.
        /// </summary>
        public CommResult Connect(byte[] address, int IPPort)
        {
            if (Config.isSimulation)
                return Connect();
            lastResult = CommResult.CmdErr;
            if (commState == CommState.CommDisconnected)
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                socket.NoDelay = true; // disable Naggle's Algorithm
                try
                {
                    // IPAddress builds an address from raw bytes; four bytes give the IPv4 form
                    // this InterNetwork socket needs.
                    socket.Connect(new IPAddress(address), IPPort);
                }
                catch (SocketException se)
                {
                    Logger.Write((int)LogEntryCategories.Error, "ERROR: Socket terminated on connect with: " + se.Message);
                }
                if (socket.Connected)
                {
                    lastResult = CommResult.CmdGood;
                    commState = CommState.CommEthernet;
                }
            }
            return lastResult;
        }

        public CommResult Connect()
        {
            // Simulation mode resets all simulated values, with temperature back to 25, and starts
            // a fresh 100 ms timer; Disconnect disposes that timer, so each Connect creates a new
            // one.
            if(Config.isSimulation)
            {
                simKVSetpoint = 0;
                simKVRdbk = 0;
                simMASetpoint = 0;
                simMARdbk = 0;
                simTMRdbk = 25;
                simHVOn = false;

                simTimer = new System.Windows.Forms.Timer();
                simTimer.Interval = 100; // 100ms
                simTimer.Tick += new EventHandler(simTimer_Tick);
                simTimer.Enabled = true;
                commState = CommState.CommSimulation;
            }
            else
            {
                // Reopens whatever ReadComSettings prepared. A configured serial port is tried
                // first, which is why ReadComSettings clears port when it loads an Ethernet
                // setting.
                if (port != null)
                {
                    try
                    {
                        port.Open();
                        if (port.IsOpen)
                        {
                            lastResult = CommResult.CmdGood;
                            commState = CommState.CommSerial;
                        }
                    }
                    catch
                    {
                        lastResult = CommResult.CmdErr;
                    }
                }
                else if (socketTarget != null)
                {
                    // The state must be forced back to Disconnected first, because the address
                    // overload does nothing in any other state, including Configured.
                    commState = CommState.CommDisconnected;
                    lastResult = Connect(socketTarget.GetAddressBytes(), socketPort);
                }
            }
            return lastResult;
        }

        /// <summary>
        /// Closes the open transport and always ends in Disconnected; USB and Configured have
        /// nothing to close here and only change state.
        /// </summary>
        public void Disconnect()
        {
            switch (commState)
            {
                case CommState.CommSerial:
                    port.Close();
                    commState = CommState.CommDisconnected;
                    break;

                case CommState.CommEthernet:
                    socket.Close();
                    commState = CommState.CommDisconnected;
                    break;
                case CommState.CommSimulation:
                    // Stopping and disposing the timer freezes the simulator; Connect() builds a
                    // new timer next time.
                    simTimer.Enabled = false;
                    simTimer.Dispose();
                    commState = CommState.CommDisconnected;
                    break;
                default:
                    commState = CommState.CommDisconnected;
                    break;
            }
        }

        /// <summary>
        /// Sends the firmware revision query and returns its reply fields as strings in reply
        /// order, sized by the command's response count. A failed send, or a missing command, gives
        /// an empty array, with lastResult telling which.
        /// </summary>
        public String[] GetFirmwareRev()
        {
            if (Config.commands.ContainsKey("GetFirmwareRev"))
            {
                string[] respArr = new string[Config.commands["GetFirmwareRev"].responses.Length];
                if (SendCommand(Config.commands["GetFirmwareRev"], new string[0]) == CommResult.CmdGood)
                {
                    for (int i = 0; i < respArr.Length; i++)
                    {
                        respArr[i] = (string)ReceivedData[i];
                    }
                    return respArr;
                }
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
            }
            return new string[0];
        }

        /// <summary>
        /// Integer arguments are zero-padded to the configured width with the "D" format: width 4
        /// turns 25 into "0025". A negative value such as -25 becomes "-0025", five characters,
        /// which fails the length check in SendCommand with CmdErr. The command must have at least
        /// one argument descriptor, because arguments[0] is read.
        /// </summary>
        public CommResult SetWatchdog(int watchdog_arg)
        {
            if (Config.commands.ContainsKey("SetWatchdog"))
            {
                string sWatchdog = "";
                if (Config.commands["SetWatchdog"].arguments[0].paramLen != 0)
                    sWatchdog = watchdog_arg.ToString("D" + Config.commands["SetWatchdog"].arguments[0].paramLen.ToString());
                else
                    sWatchdog = watchdog_arg.ToString();

                // The string overload splits on commas and checks the argument count before
                // sending.
                return SendCommand("SetWatchdog", sWatchdog);
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
                return lastResult;
            }
        }

        /// <summary>
        /// Sends the keep-alive command with no arguments.
        /// </summary>
        public CommResult TickleWatchdog()
        {
            if (Config.commands.ContainsKey("TickleWatchdog"))
            {
                return SendCommand(Config.commands["TickleWatchdog"], new string[0]);
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
                return lastResult;
            }
        }

        /// <summary>
        /// The simulator answers from its own temperature. Otherwise field 0 of the reply is parsed
        /// with the current culture's number format and multiplied by tmScaling; -1 means the query
        /// failed or is unsupported.
        /// </summary>
        public double GetTemp()
        {
            if (commState == CommState.CommSimulation)
            {
                lastResult = CommResult.CmdGood;
                return simTMRdbk;
            }
            if (Config.commands.ContainsKey("GetTemp"))
            {
                if (SendCommand(Config.commands["GetTemp"], new string[0]) == CommResult.CmdGood)
                {
                    return double.Parse((string)ReceivedData[0]) * Config.tmScaling;
                }
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
            }
            return -1;
        }

        /// <summary>
        /// Reads full-scale kV and mA from reply fields 0 and 1 and stores them as values per count
        /// after dividing by 4095. Example: a full scale of "50" gives 50 / 4095, about 0.01221,
        /// and SetKV(25) then sends (int)(25 * 4095 / 50) = 2047. SetKV, SetMA, GetKVSet and
        /// GetMASet all depend on these factors, so this should run before they are used.
        /// </summary>
        public CommResult GetScaling()
        {
            if (Config.commands.ContainsKey("GetScaling"))
            {
                if (SendCommand(Config.commands["GetScaling"], new string[0]) == CommResult.CmdGood)
                {
                    Config.kvScaling = double.Parse((string)ReceivedData[0]) / 4095;
                    Config.maScaling = double.Parse((string)ReceivedData[1]) / 4095;
                    lastResult = CommResult.CmdGood;
                    return lastResult;
                }
                else
                {
                    System.Console.WriteLine("err");
                    lastResult = CommResult.CmdErr;
                    return lastResult;
                }
            }
            lastResult = CommResult.CmdNotSupported;
            return lastResult;
        }

        /// <summary>
        /// Only the upper limit is clamped in simulation. Otherwise kV is turned into counts with
        /// kvScaling, truncated toward zero and padded to the argument width; with the scaling from
        /// the GetScaling example, 25 kV becomes 2047 counts, or "2047" at width 4.
        /// </summary>
        public CommResult SetKV(double kV)
        {
            if (commState == CommState.CommSimulation)
            {
                if (kV > Config.simMaxKV)
                    kV = Config.simMaxKV;
                simKVSetpoint = kV;
                lastResult = CommResult.CmdGood;
            }
            else
            {
                if (Config.commands.ContainsKey("SetKV"))
                {
                    string sKV = "";
                    int nKV = (int)(kV / Config.kvScaling);
                    if (Config.commands["SetKV"].arguments[0].paramLen != 0)
                        sKV = nKV.ToString("D" + Config.commands["SetKV"].arguments[0].paramLen.ToString());
                    else
                        sKV = nKV.ToString();

                    return SendCommand("SetKV", sKV);
                }
                lastResult = CommResult.CmdNotSupported;
            }
            return lastResult;
        }

        /// <summary>
        /// Readback uses kvRdbkScaling, a factor separate from the setpoint scaling; -1.0 marks a
        /// failed or unsupported query.
        /// </summary>
        public double GetKV()
        {
            if (commState == CommState.CommSimulation)
            {
                lastResult = CommResult.CmdGood;
                return simKVRdbk;
            }
            else
            {
                if (Config.commands.ContainsKey("GetKV"))
                {
                    if (SendCommand(Config.commands["GetKV"], new string[0]) == CommResult.CmdGood)
                        return double.Parse((string)ReceivedData[0]) * Config.kvRdbkScaling;
                }
                else
                {
                    lastResult = CommResult.CmdNotSupported;
                }
                return -1.0;
            }
        }

        /// <summary>
        /// The setpoint echo uses kvScaling, the same factor SetKV divides by, so a value
        /// round-trips up to truncation: 2047 counts at 50/4095 read back as about 24.99.
        /// </summary>
        public double GetKVSet()
        {
            if (commState == CommState.CommSimulation)
            {
                lastResult = CommResult.CmdGood;
                return simKVSetpoint;
            }
            else
            {
                if (Config.commands.ContainsKey("GetKVSet"))
                {
                    if (SendCommand(Config.commands["GetKVSet"], new string[0]) == CommResult.CmdGood)
                    {
                        return double.Parse((string)ReceivedData[0]) * Config.kvScaling;
                    }
                }
                else
                {
                    lastResult = CommResult.CmdNotSupported;
                }
                return -1.0;
            }
        }

        /// <summary>
        /// Same conversion as SetKV, using the mA limit and maScaling.
        /// </summary>
        public CommResult SetMA(double mA)
        {
            if (commState == CommState.CommSimulation)
            {
                if (mA > Config.simMaxmA)
                    mA = Config.simMaxmA;
                simMASetpoint = mA;
                lastResult = CommResult.CmdGood;
            }
            else
            {
                if (Config.commands.ContainsKey("SetMA"))
                {
                    string sMA = "";
                    int nMA = (int)(mA / Config.maScaling);
                    if (Config.commands["SetMA"].arguments[0].paramLen != 0)
                        sMA = nMA.ToString("D" + Config.commands["SetMA"].arguments[0].paramLen.ToString());
                    else
                        sMA = nMA.ToString();

                    return SendCommand("SetMA", sMA);
                }
                lastResult = CommResult.CmdNotSupported;
            }
            return lastResult;
        }

        /// <summary>
        /// Readback uses maRdbkScaling, which is kept apart from the setpoint factor.
        /// </summary>
        public double GetMA()
        {
            if (commState == CommState.CommSimulation)
            {
                lastResult = CommResult.CmdGood;
                return simMARdbk;
            }
            else
            {
                if (Config.commands.ContainsKey("GetMA"))
                {
                    if (SendCommand(Config.commands["GetMA"], new string[0]) == CommResult.CmdGood)
                        return double.Parse((string)ReceivedData[0]) * Config.maRdbkScaling;
                }
                else
                {
                    lastResult = CommResult.CmdNotSupported;
                }
                return -1.0;
            }
        }

        /// <summary>
        /// Uses maScaling, so values round-trip with SetMA up to truncation.
        /// </summary>
        public double GetMASet()
        {
            if (commState == CommState.CommSimulation)
            {
                lastResult = CommResult.CmdGood;
                return simMASetpoint;
            }
            else
            {
                if (Config.commands.ContainsKey("GetMASet"))
                {
                    if (SendCommand(Config.commands["GetMASet"], new string[0]) == CommResult.CmdGood)
                        return double.Parse((string)ReceivedData[0]) * Config.maScaling;
                }
                else
                {
                    lastResult = CommResult.CmdNotSupported;
                }
                return -1.0;
            }
        }

        /// <summary>
        /// Sends the value as raw counts, padded to the argument width, without any scaling.
        /// </summary>
        public CommResult SetFilamentRaw(int filA)
        {
            if (Config.commands.ContainsKey("SetFilament"))
            {
                string sFil = "";
                if (Config.commands["SetFilament"].arguments[0].paramLen != 0)
                    sFil = filA.ToString("D" + Config.commands["SetFilament"].arguments[0].paramLen.ToString());
                else
                    sFil = filA.ToString();

                return SendCommand("SetFilament", sFil);
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
                return lastResult;
            }
        }

        /// <summary>
        /// Converts amps to counts with phScaling, the same factor GetFilamentSet multiplies by.
        /// </summary>
        public CommResult SetFilament(double filA)
        {
            if (Config.commands.ContainsKey("SetFilament"))
            {
                string sFil = "";
                int nFil = (int)(filA / Config.phScaling);
                if (Config.commands["SetFilament"].arguments[0].paramLen != 0)
                    sFil = nFil.ToString("D" + Config.commands["SetFilament"].arguments[0].paramLen.ToString());
                else
                    sFil = nFil.ToString();

                return SendCommand("SetFilament", sFil);
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
                return lastResult;
            }
        }

        /// <summary>
        /// The filament readback is scaled by fmScaling; a field that will not parse sets CmdErr
        /// and returns -1, the same value as a failed send.
        /// </summary>
        public double GetFilament()
        {
            if (Config.commands.ContainsKey("GetFilament"))
            {
                if (SendCommand(Config.commands["GetFilament"], new string[0]) == CommResult.CmdGood)
                    try
                    {
                        return double.Parse((string)ReceivedData[0]) * Config.fmScaling;
                    }
                    catch
                    {
                        lastResult = CommResult.CmdErr;
                        return -1;
                    }
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
            }
            return -1;
        }

        /// <summary>
        /// Returns the setpoint in raw counts; since -1 also marks failure, lastResult tells the
        /// cases apart.
        /// </summary>
        public int GetFilamentSetRaw()
        {
            if (Config.commands.ContainsKey("GetFilamentSet"))
            {
                if (SendCommand(Config.commands["GetFilamentSet"], new string[0]) == CommResult.CmdGood)
                    try
                    {
                        return int.Parse((string)ReceivedData[0]);
                    }
                    catch
                    {
                        lastResult = CommResult.CmdErr;
                        return -1;
                    }
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
            }
            return -1;
        }

        /// <summary>
        /// Scales by phScaling, the inverse of SetFilament's conversion.
        /// </summary>
        public double GetFilamentSet()
        {
            if (Config.commands.ContainsKey("GetFilamentSet"))
            {
                if (SendCommand(Config.commands["GetFilamentSet"], new string[0]) == CommResult.CmdGood)
                    try
                    {
                        return double.Parse((string)ReceivedData[0]) * Config.phScaling;
                    }
                    catch
                    {
                        lastResult = CommResult.CmdErr;
                        return -1;
                    }
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
            }
            return -1;
        }

        /// <summary>
        /// A successful query stores field 0 in Config.modelNumber; the return value is whatever
        /// lastResult holds after the attempt.
        /// </summary>
        public CommResult GetModelNumber()
        {
            if (Config.commands.ContainsKey("GetModelNumber"))
            {
                if (SendCommand(Config.commands["GetModelNumber"], new string[0]) == CommResult.CmdGood)
                {
                    Config.modelNumber = (string)ReceivedData[0];
                }
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
            }
            return GetLastResult();
        }

        /// <summary>
        /// Prefers a dedicated remote-mode command and otherwise sends the combined local/remote
        /// command with 1, padded to its width. SendCommand sets lastResult on both paths, and that
        /// is what is returned.
        /// </summary>
        public CommResult SetRemoteMode()
        {
            if (Config.commands.ContainsKey("SetRemoteMode"))
            {
                SendCommand(Config.commands["SetRemoteMode"], new string[0]);
            }
            else if (Config.commands.ContainsKey("SetLocalRemote"))
            {
                int nLocal = 1;
                string sLocal = "";
                if (Config.commands["SetLocalRemote"].arguments[0].paramLen != 0)
                    sLocal = nLocal.ToString("D" + Config.commands["SetLocalRemote"].arguments[0].paramLen.ToString());
                else
                    sLocal = nLocal.ToString();

                SendCommand("SetLocalRemote", sLocal);
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
            }
            return lastResult;
        }

        /// <summary>
        /// Mirror of SetRemoteMode, sending 0 to the combined command when no dedicated local-mode
        /// command exists.
        /// </summary>
        public CommResult SetLocalMode()
        {
            if (Config.commands.ContainsKey("SetLocalMode"))
            {
                SendCommand(Config.commands["SetLocalMode"], new string[0]);
            }
            else if (Config.commands.ContainsKey("SetLocalRemote"))
            {
                int nLocal = 0;
                string sLocal = "";
                if (Config.commands["SetLocalRemote"].arguments[0].paramLen != 0)
                    sLocal = nLocal.ToString("D" + Config.commands["SetLocalRemote"].arguments[0].paramLen.ToString());
                else
                    sLocal = nLocal.ToString();

                SendCommand("SetLocalRemote", sLocal);
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
            }
            return lastResult;
        }

        /// <summary>
        /// Sends the reset with no arguments and keeps its result.
        /// </summary>
        public CommResult ResetArcCount()
        {
            if (Config.commands.ContainsKey("ResetArcCount"))
            {
                lastResult = SendCommand(Config.commands["ResetArcCount"], new string[0]);
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
            }
            return lastResult;
        }

        /// <summary>
        /// Parses field 0 as an unsigned count; a negative or non-numeric field gives CmdErr. Since
        /// 0 is returned both on failure and for a true zero count, callers must check lastResult.
        /// </summary>
        public uint GetArcCount()
        {
            if (Config.commands.ContainsKey("GetArcCount"))
            {
                if (SendCommand(Config.commands["GetArcCount"], new string[0]) == CommResult.CmdGood)
                {
                    try
                    {
                        uint uArcCount = uint.Parse(ReceivedData[0].ToString());
                        lastResult = CommResult.CmdGood;
                        return uArcCount;
                    }
                    catch 
                    {
                        lastResult = CommResult.CmdErr;
                    }
                }
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
            }
            return 0;
        }

        /// <summary>
        /// The simulator clears its fault code directly. The simulation and not-supported paths
        /// return their result without storing it in lastResult.
        /// </summary>
        public CommResult ResetFaults()
        {
            if (commState == CommState.CommSimulation)
            {
                simFaultCode = (byte)FltCode.NoFaults;
                return CommResult.CmdGood;
            }
            else
            {
                if (Config.commands.ContainsKey("ClearFaults"))
                {
                    return SendCommand(Config.commands["ClearFaults"], new string[0]);
                }
            }
            return CommResult.CmdNotSupported;
        }

        /// <summary>
        /// The simulator returns its fault code. Otherwise field 0 is parsed as decimal text for a
        /// byte, 0 to 255. A failed or unsupported query also returns NoFaults, so only lastResult
        /// shows whether the fault code was actually read.
        /// </summary>
        public byte GetFaults()
        {
            if(commState == CommState.CommSimulation)
            {
                return simFaultCode;
            }
            else
            {
                if (Config.commands.ContainsKey("GetFaults"))
                {
                    if (SendCommand(Config.commands["GetFaults"], new string[0]) == CommResult.CmdGood)
                    {
                        return byte.Parse((string)ReceivedData[0]);
                    }
                }
                else
                {
                    lastResult = CommResult.CmdNotSupported;
                }
            }
            return (byte)FltCode.NoFaults;
        }

        /// <summary>
        /// Simulation returns a one-entry dictionary keyed by the string "hvStatus", while device
        /// replies are keyed by response descriptor objects, so callers see different key types in
        /// the two modes. The returned object is the shared ReceivedData itself, and it is
        /// overwritten by the next command; null means failure.
        /// </summary>
        public OrderedDictionary GetStatus()
        {
            if (commState == CommState.CommSimulation)
            {
                ReceivedData.Clear();
                if (simHVOn)
                    ReceivedData.Add("hvStatus", "1");
                else
                    ReceivedData.Add("hvStatus", "0");
                return ReceivedData;
            }
            else
            {
                if (Config.commands.ContainsKey("GetStatus"))
                {
                    SendCommand(Config.commands["GetStatus"], new string[0]);
                }
                else
                {
                    lastResult = CommResult.CmdNotSupported;
                }
                if (lastResult == CommResult.CmdGood)
                {
                    return ReceivedData;
                }
            }
            return null;
        }

        /// <summary>
        /// Turning high voltage on or off in simulation also clears any fault, like a reset. On a
        /// device, a single ProgHV command taking 0 or 1 is preferred; otherwise separate on and
        /// off commands are used. If only the on command exists, SetHV(false) returns
        /// CmdNotSupported.
        /// </summary>
        public CommResult SetHV(bool hvOn)
        {
            if (commState == CommState.CommSimulation)
            {
                simFaultCode = (byte)FltCode.NoFaults;
                simHVOn = hvOn;
                lastResult = CommResult.CmdGood;
            }
            else
            {
                int nHV = 0;
                string sHV = "";
                if (Config.commands.ContainsKey("ProgHV"))
                {
                    if (hvOn) nHV = 1;
                    if (Config.commands["ProgHV"].arguments[0].paramLen != 0)
                        sHV = nHV.ToString("D" + Config.commands["ProgHV"].arguments[0].paramLen.ToString());
                    else
                        sHV = nHV.ToString();

                    lastResult = SendCommand("ProgHV", sHV);
                }
                else if (Config.commands.ContainsKey("ProgHVOn") && hvOn)
                {
                    lastResult = SendCommand("ProgHVOn");
                }
                else if (Config.commands.ContainsKey("ProgHVOff") && !hvOn)
                {
                    lastResult = SendCommand("ProgHVOff");
                }
                else
                {
                    lastResult = CommResult.CmdNotSupported;
                }
            }
            return lastResult;
        }

        public CommResult GetLastResult()
        {
            return lastResult;
        }

        /// <summary>
        /// Returns the internal buffer itself, not a copy, and the next send clears and overwrites
        /// it.
        /// </summary>
        public byte[] GetLastSent()
        {
            return lastSentBuf;
        }

        /// <summary>
        /// Returns the internal buffer itself, which the next receive clears and overwrites.
        /// </summary>
        public byte[] GetLastRecv()
        {
            return lastRecvBuf;
        }

        /// <summary>
        /// Saves the current link as plain lines for ReadComSettings. Serial writes six lines,
        /// "SERIAL", name, baud, a literal "8" for data bits, parity name and stop-bit name;
        /// Ethernet writes "ETHERNET", port, then address, the same order the reader expects. In
        /// USB, simulation or Configured state the file is created but left empty.
        /// </summary>
        public void WriteComSettings(string filename = "ComType.dat")
        {
            if(commState != CommState.CommDisconnected)
            {
                StreamWriter fileWriter = new StreamWriter(filename);
                if (commState == CommState.CommSerial)
                {
                    fileWriter.WriteLine("SERIAL");
                    fileWriter.WriteLine(port.PortName);
                    fileWriter.WriteLine(port.BaudRate.ToString());
                    fileWriter.WriteLine("8");
                    fileWriter.WriteLine(port.Parity.ToString());
                    fileWriter.WriteLine(port.StopBits.ToString());
                }
                else if (commState == CommState.CommEthernet)
                {
                    fileWriter.WriteLine("ETHERNET");
                    fileWriter.WriteLine(((IPEndPoint)socket.RemoteEndPoint).Port.ToString());
                    fileWriter.WriteLine(((IPEndPoint)socket.RemoteEndPoint).Address.ToString());
                }
                fileWriter.Flush();
                fileWriter.Close();
            }
        }

        /// <summary>
        /// Closes any open serial or socket link, then loads the saved settings into a new
        /// SerialPort or into socketTarget and socketPort, sets Configured and returns the values
        /// as text. Nothing is opened here; Connect() does that. An empty file or an unknown first
        /// line returns null and leaves commState as it was.
        /// </summary>
        public string[] ReadComSettings(string filename = "ComType.dat")
        {
            string temp;
            if (commState == CommState.CommSerial)
            {
                port.Close();
            }
            else if (commState == CommState.CommEthernet)
            {
                socket.Close();
            }

            StreamReader fileReader = new StreamReader(filename);
            string[] ComValues = null;
            int nPort;
            byte[] bAddress;
            string sAddress;
            string[] chunks;
            if ((temp = fileReader.ReadLine()) != null)
            {
                switch (temp)
                {
                    case "SERIAL":
                        port = new SerialPort();
                        socket = null;
                        ComValues = new string[6];
                        ComValues[0] = "SERIAL";
                        port.PortName = fileReader.ReadLine();
                        ComValues[1] = port.PortName;
                        port.BaudRate = int.Parse(fileReader.ReadLine());
                        ComValues[2] = port.BaudRate.ToString();
                        port.DataBits = int.Parse(fileReader.ReadLine());
                        ComValues[3] = port.DataBits.ToString();
                        // Only None, Even and Odd are recognised; any other parity name keeps the
                        // SerialPort default and leaves ComValues[4] null.
                        switch (fileReader.ReadLine())
                        {
                            case "None":
                                port.Parity = System.IO.Ports.Parity.None;
                                ComValues[4] = "None";
                                break;
                            case "Even":
                                port.Parity = System.IO.Ports.Parity.Even;
                                ComValues[4] = "Even";
                                break;
                            case "Odd":
                                port.Parity = System.IO.Ports.Parity.Odd;
                                ComValues[4] = "Odd";
                                break;
                        }
                        // Only One, OnePointFive and Two are recognised; a missing or other line
                        // keeps the default and leaves ComValues[5] null.
                        if ((temp = fileReader.ReadLine()) != null)
                        {
                            switch (temp)
                            {
                                case "One":
                                    port.StopBits = System.IO.Ports.StopBits.One;
                                    ComValues[5] = "One";
                                    break;
                                case "OnePointFive":
                                    port.StopBits = System.IO.Ports.StopBits.OnePointFive;
                                    ComValues[5] = "OnePointFive";
                                    break;
                                case "Two":
                                    port.StopBits = System.IO.Ports.StopBits.Two;
                                    ComValues[5] = "Two";
                                    break;
                            }
                        }
                        commState = CommState.CommConfigured;
                        break;

                    case "ETHERNET":
                        // Clearing port makes the parameterless Connect take its socket branch,
                        // since it checks port first.
                        port = null;
                        ComValues = new string[3];
                        ComValues[0] = "ETHERNET";
                        nPort = int.Parse(fileReader.ReadLine());
                        bAddress = new byte[4];
                        sAddress = fileReader.ReadLine();
                        // The address must be dotted with four parts of 0 to 255, or byte.Parse or
                        // the chunk indexing throws.
                        chunks = sAddress.Split(".".ToCharArray());
                        bAddress[0] = byte.Parse(chunks[0]);
                        bAddress[1] = byte.Parse(chunks[1]);
                        bAddress[2] = byte.Parse(chunks[2]);
                        bAddress[3] = byte.Parse(chunks[3]);
                        ComValues[1] = sAddress;
                        ComValues[2] = nPort.ToString();
                        socketTarget = new IPAddress(bAddress);
                        socketPort = nPort;
                        commState = CommState.CommConfigured;
                        break;
                }
            }
            fileReader.Close();
            return ComValues;
        }

        /// <summary>
        /// Packs four octets in the order given, for the address overload of Connect.
        /// </summary>
        public static byte[] IP(byte first, byte second, byte third, byte fourth)
        {
            byte[] result = new byte[4];
            result[0] = first;
            result[1] = second;
            result[2] = third;
            result[3] = fourth;
            return result;
        }

        /// <summary>
        /// Writes one frame into buf by walking the format parts in order and returns its length.
        /// Each char is cast to a byte, and buf must be large enough for the whole frame or
        /// indexing throws; callers pass 128 bytes. Commands use Config.start and Config.stop,
        /// while DecodeResponse checks replies against rstart and rstop.
        /// </summary>
        public static int BuildCommand(Command cmd, string[] parameters, byte[] buf, List<Config.CmdParts> format)
        {
            int nPos = 0, nArgCount = 0;
            char[] argAccum = new char[128];
            int ckSum = 0;
            int nStart = 0;
            int nEnd = 0;
            int ckPos = -1;

            foreach (Config.CmdParts p in format)
            {
                
                switch (p)
                {
                    case Config.CmdParts.CmdPreamble:
                        if (Config.startString == null)
                        {
                            buf[nPos++] = Config.start;
                        }
                        else
                        {
                            foreach (char c in Config.startString.ToCharArray())
                                buf[nPos++] = (byte)c;
                        }
                        // The checksum range begins after the preamble, so start characters are
                        // never summed.
                        nStart = nPos;
                        break;

                    case Config.CmdParts.CmdString:
                        // The command identifier is written character by character from
                        // commandString.
                        argAccum = cmd.commandString.ToCharArray();
                        for (int i = 0; i < cmd.commandString.Length; i++)
                            buf[nPos++] = (byte)argAccum[i];
                        break;

                    case Config.CmdParts.CmdSeparator:
                        buf[nPos++] = Config.separator;
                        break;
                    case Config.CmdParts.CmdSeparatorArgs:
                        // Only emitted when the command defines arguments, so a command with no
                        // arguments has no trailing separator after its name.
                        if (cmd.arguments.Length > 0) buf[nPos++] = Config.separator;
                        break;

                    case Config.CmdParts.CmdArgs:
                        // Each parameter is followed by a separator except the last, unless
                        // separatorAfterLastArg is set. Example: {"0025", "1"} gives 0025,
                        // separator, 1, plus one more separator only when that flag is true.
                        nArgCount = parameters.Length;
                        foreach (string s in parameters)
                        {
                            argAccum = s.ToCharArray();
                            for (int i = 0; i < s.Length; i++)
                                buf[nPos++] = (byte)argAccum[i];
                            if (nArgCount > 1 || Config.separatorAfterLastArg) buf[nPos++] = Config.separator;
                            nArgCount--;
                        }
                        break;

                    case Config.CmdParts.CmdIntegrity:
                        // The checksum slot is reserved now and filled after the loop, once nEnd
                        // is known; the placeholder 0 adds nothing to the sum.
                        ckPos = nPos;
                        buf[nPos++] = 0; // filler
                        break;
                    case Config.CmdParts.CmdEnd:
                        // nEnd marks the first stop byte, which ends the summed range unless
                        // includeEndCharInChecksum adds that one byte.
                        nEnd = nPos;
                        if (Config.stopString == null)
                        {
                            buf[nPos++] = Config.stop;
                        }
                        else
                        {
                            foreach (char c in Config.stopString.ToCharArray())
                                buf[nPos++] = (byte)c;
                        }
                        break;

                    case Config.CmdParts.CmdCarriageReturn:
                        buf[nPos++] = 0x0D;
                        break;

                    case Config.CmdParts.CmdNewline:
                        buf[nPos++] = 0x0A;
                        break;

                }

            }

            // Only formats with a CmdIntegrity part get a checksum.
            if (ckPos >= 0)
            {
                for (int i = nStart; i < nEnd; i++)
                {
                    ckSum += buf[i];
                }
                if (Config.includeEndCharInChecksum) ckSum += buf[nEnd];
                ckSum = 256 - ckSum; // negate the sum
                ckSum &= 0x7F; // mask it down 
                // Two's-complement sum, reduced to 7 bits with bit 6 forced on, so the result
                // always lies between 0x40 and 0x7F. Example: a sum of 300 gives 256 - 300 = -44,
                // masked to 0x54, with 0x40 already set, so 0x54; a sum of 100 gives 156, masked
                // to 0x1C, then 0x5C.
                ckSum |= 0x40;
                buf[ckPos] = (byte)ckSum;
            }

            return nPos;

        }

        /// <summary>
        /// Checks a reply in buf against the format with the response-side characters, fills
        /// ReceivedData with its fields and stores the outcome in lastResult. A mismatch only sets
        /// result, and decoding goes on through the remaining parts, so ReceivedData can be partly
        /// filled even when CmdErr is returned. len only bounds the field scan.
        /// </summary>
        private CommResult DecodeResponse(Command cmd, byte[] buf, List<Config.CmdParts> format, int len)
        {
            int nPos = 0, nArgCount = 0;
            uint i;
            int ckSum = 0;
            int nStart = 0, nEnd = 0;
            int ckPos = -1;
            CommResult result = CommResult.CmdGood;
            char[] argAccum;
            int nStep;
            byte[] argBytes;
            string sRcvd, sEnd;

            foreach (Config.CmdParts p in format)
            {
                // Running past the end of the buffer before all parts are checked is an immediate
                // error.
                if (nPos >= buf.Length)
                {
                    lastResult = CommResult.CmdErr;
                    return lastResult;
                }
                switch (p)
                {
                    // nStart is set after the start characters, so the checksum here covers the
                    // same range BuildCommand sums.
                    case Config.CmdParts.CmdPreamble:
                        if (Config.startString == null)
                        {
                            if (buf[nPos++] != Config.rstart)
                                result = CommResult.CmdErr;
                        }
                        else
                        {
                            foreach (char c in Config.respStartString.ToCharArray())
                            {
                                if (buf[nPos++] != (byte)c)
                                    result = CommResult.CmdErr;
                            }
                        }
                        nStart = nPos;
                        break;

                    case Config.CmdParts.CmdString: // get through the identifier of the command we're responding to
                        // The reply must echo the command's responseString, compared character by
                        // character.
                        argAccum = cmd.responseString.ToCharArray();
                        for (i = 0; i < cmd.responseString.Length; i++)
                        {
                            if (argAccum[i] != buf[nPos++])
                                result = CommResult.CmdErr;
                        }
                        break;

                    case Config.CmdParts.CmdSeparator:
                        if (buf[nPos++] != Config.separator)
                            result = CommResult.CmdErr;
                        break;
                    case Config.CmdParts.CmdSeparatorArgs:
                        // The separator before reply fields is only required when the command
                        // expects fields; otherwise no byte is consumed here.
                        if ((cmd.responses.Length > 0) && (buf[nPos++] != Config.separator))
                        {
                            result = CommResult.CmdErr;
                        }
                        break;

                    case Config.CmdParts.CmdArgs:
                        if (cmd.responses.Length > 0)
                        {
                            // Each pass of the loop scans nStep forward from nPos to the next
                            // separator or stop, bounded by the buffer and by len, and takes the
                            // bytes between as one field. Example: "12,345" then stop with two
                            // expected fields gives "12" with nPos left on the separator, then a
                            // step past it, then "345" ending at the stop, which breaks out with
                            // nPos on the stop for CmdEnd.
                            nStep = nPos;
                            ReceivedData.Clear();
                            while (nArgCount < cmd.responses.Length)
                            {
                                try
                                {
                                    // Reading past the buffer throws, which is caught below and
                                    // turned into CmdErr.
                                    while ((buf[nStep] != Config.separator) && (buf[nStep] != Config.stop)
                                        && (nStep < buf.Length - 1) && (nStep < len - 1))
                                        nStep++;
                                }
                                catch
                                {
                                    result = CommResult.CmdErr;
                                    break;
                                }
                                // extract all characters up to what is our 'separator'.
                                argAccum = new char[nStep - nPos];
                                for (i = 0; i < nStep - nPos; i++)
                                {
                                    argAccum[i] = (char)buf[i + nPos];
                                }
                                sRcvd = new string(argAccum);
                                // When a stop string is configured the scan may run into it. It is
                                // cut off the field, and nStep is moved back so the end check
                                // below lands on its first character.
                                if (Config.respStopString != null)
                                {
                                    if (sRcvd.EndsWith(Config.respStopString))
                                    {
                                        sRcvd = sRcvd.Substring(0, sRcvd.Length - Config.respStopString.Length);
                                        nStep -= (Config.respStopString.Length + 1); // 1 extra for moving up one more char
                                    }
                                }

                                // check the parameter against the defined length
                                if ((cmd.responses[nArgCount].paramLen > 0) && (sRcvd.Length != cmd.responses[nArgCount].paramLen))
                                {
                                    // paramLen 0 accepts any length; otherwise a field of the
                                    // wrong length makes the reply invalid, although the field is
                                    // still stored.
                                    result = CommResult.CmdErr;
                                }
                                // add parameter to list - remove any trailing separator character first
                                if (sRcvd.Length > 0)
                                {
                                    // Empty fields are skipped without consuming a response slot,
                                    // so two separators in a row do not count as a field.
                                    sRcvd = sRcvd.TrimEnd((char)Config.separator);
                                    ReceivedData.Add(cmd.responses[nArgCount++], sRcvd);
                                    nPos = nStep;
                                }

                                // The field loop ends when the scan stopped on a stop byte, or on
                                // the full stop string when one is configured.
                                if (Config.respStopString == null)
                                {
                                    if (buf[nStep] == Config.stop)
                                        break; // command complete
                                }
                                else
                                {
                                    sEnd = "";
                                    for (int k = nStep; (k < buf.Length) && k < nStep + Config.respStopString.Length; k++)
                                        sEnd += (char)buf[k];
                                    if (sEnd == Config.respStopString)
                                        break;
                                }
                                // Steps past the separator to the first character of the next
                                // field.
                                nStep++;
                                nPos++;
                            }
                        }
                        // Fewer fields than the command declares, including an early stop, makes
                        // the reply invalid.
                        if (nArgCount != cmd.responses.Length)
                            result = CommResult.CmdErr;
                        break;

                    case Config.CmdParts.CmdIntegrity:
                        // The checksum position is noted and skipped; it is checked after all
                        // parts are read.
                        ckPos = nPos++;
                        break;

                    case Config.CmdParts.CmdEnd:
                        // nEnd marks the first stop byte, the end of the summed range.
                        nEnd = nPos;
                        if (Config.stopString == null)
                        {
                            if (buf[nPos++] != Config.rstop)
                                result = CommResult.CmdErr;
                        }
                        else
                        {
                            foreach (char c in Config.respStopString.ToCharArray())
                            {
                                if (buf[nPos++] != (byte)c)
                                    result = CommResult.CmdErr;
                            }
                        }
                        break;
                    case Config.CmdParts.CmdCarriageReturn:
                        if (buf[nPos++] != 0x0D)
                            result = CommResult.CmdErr;
                        break;

                    case Config.CmdParts.CmdNewline:
                        if (buf[nPos++] != 0x0A)
                            result = CommResult.CmdErr;
                        break;
                }

            }
            // Recomputes the checksum over the same range with the same formula as BuildCommand
            // and compares it with the received byte.
            if (ckPos >= 0)
            {
                for (i = (uint)nStart; i < (uint)nEnd; i++)
                {
                    // nStart and nEnd bracket the checksum slot, so it is left out of its own sum.
                    if (i == ckPos)
                        continue; // skip the checksum itself
                    ckSum += buf[i];
                }
                if (Config.includeEndCharInChecksum) ckSum += buf[nEnd];
                ckSum = 256 - ckSum;
                ckSum &= 0x7F;
                ckSum |= 0x40;
                if (ckSum != buf[ckPos])
                    result = CommResult.CmdErr;
            }

            lastResult = result;
            return result;
        }
       
        /// <summary>
        /// Sends bytes exactly as given, with no framing, and copies them into lastSentBuf, so raw
        /// must be at most 128 bytes. States with no case here, Simulation and Configured, return
        /// lastResult unchanged.
        /// </summary>
        public CommResult SendRawPacket(byte[] raw, int len)
        {
            switch (commState)
            {
                case CommState.CommDisconnected:
                    lastResult = CommResult.CmdNotConnected;
                    break;

                case CommState.CommSerial:
                    Array.Clear(lastSentBuf, 0, 128);
                    port.Write(raw, 0, len);
                    lastResult = CommResult.CmdGood;
                    raw.CopyTo(lastSentBuf, 0);
                    OnPacketSent(ref raw, lastResult, commState);
                    break;
                case CommState.CommEthernet:
                    Array.Clear(lastSentBuf, 0, 128);
                    try
                    {
                        // A socket error is logged, marks CmdErr and drops the link; a disposed
                        // socket only logs and marks CmdErr.
                        socket.Send(raw, len, SocketFlags.None);
                        lastResult = CommResult.CmdGood;
                    }
                    catch(SocketException se)
                    {
                        // for some reason we can't see this sometimes unless we catch it here
                        Logger.Write((int)LogEntryCategories.Error,"ERROR: Socket terminated on send with: " + se.Message);
                        lastResult = CommResult.CmdErr;
                        this.Disconnect();
                    }
                    catch (ObjectDisposedException ode)
                    {
                        Logger.Write((int)LogEntryCategories.Error, "ERROR: Communications fault: " + ode.Message);
                        lastResult = CommResult.CmdErr;
                    }
                    raw.CopyTo(lastSentBuf, 0);
                    OnPacketSent(ref raw, lastResult, commState);
                    break;
                case CommState.CommUSB:
                    Array.Clear(lastSentBuf, 0, 128);
                    if (usbPort.FindTheHid())
                    {
                        // The USB library takes strings, so the whole array is turned into UTF-8
                        // text before writing, not just the first len bytes.
                        string sRcvd = Encoding.UTF8.GetString(raw);
                        usbPort.WriteReport(ref sRcvd);
                        raw.CopyTo(lastSentBuf, 0);
                    }
                    break;
            }
            return lastResult;
        }

        /// <summary>
        /// Reads whatever reply bytes are available into raw and returns their count, 0 on timeout
        /// or error, or -1 in states without a receive path such as Simulation and Configured. raw
        /// must hold at least 128 bytes.
        /// </summary>
        public int RecvRawPacket(ref byte[] raw, int timeout = 0)
        {
            int nRecv1 = 0;
            int nTries = 0;
            int nRecv = 0;
            switch (commState)
            {
                case CommState.CommDisconnected:
                    lastResult = CommResult.CmdNotConnected;
                    break;

                case CommState.CommSerial:
                    Array.Clear(lastRecvBuf, 0, 128);
                    if (timeout > 0)
                    {
                        // The sleep, timeout milliseconds or 100 ms by default, gives the device
                        // time to reply; the single read that follows uses a 50 ms timeout and
                        // returns whatever has arrived.
                        Thread.Sleep(timeout);
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }

                    port.ReadTimeout = 50;
                    nRecv1 = 0;
                    try
                    {
                        nRecv1 = port.Read(raw, 0, 128);
                    }
                    catch (TimeoutException)
                    {
                        lastResult = CommResult.CmdTimeout;
                        OnPacketRecv(ref raw, lastResult, commState);
                        return 0;
                    }
                    if (nRecv1 > 0)
                    {
                        raw.CopyTo(lastRecvBuf, 0);
                        OnPacketRecv(ref raw, lastResult, commState);
                        return nRecv1;
                    }
                    else
                    {
                        lastResult = CommResult.CmdTimeout;
                        OnPacketRecv(ref raw, lastResult, commState);
                        return 0;
                    }
                case CommState.CommEthernet:
                    Array.Clear(lastRecvBuf, 0, 128);
                    // Waits timeout milliseconds, or 50 ms by default, then polls Available five
                    // times 1 ms apart, appending each chunk at the current offset so partial
                    // arrivals join into one buffer.
                    if (timeout > 0)
                    {
                        Thread.Sleep(timeout);
                    }
                    else
                    {
                        Thread.Sleep(50);
                    }
                    nRecv1 = 0;
                    try
                    {
                        while (nTries < 5)
                        {
                            nRecv = 0;
                            try
                            {
                                if (socket.Available > 0)
                                {
                                    nRecv = socket.Receive(raw, nRecv1, 128 - nRecv1, SocketFlags.None);
                                }
                            }
                            catch (SocketException se)
                            {
                                Logger.Write((int)LogEntryCategories.Error,"ERROR: Socket terminated on receive with: " + se.Message);
                                // A socket error drops the link, but the remaining polls still run
                                // and end in a timeout result.
                                this.Disconnect();
                            }
                            catch (ObjectDisposedException ode)
                            {
                                Logger.Write((int)LogEntryCategories.Error, "ERROR: Communications fault: " + ode.Message);
                            }
                            if (nRecv > 0)
                            {
                                nRecv1 += nRecv;
                            }
                            nTries++;
                            Thread.Sleep(1);
                        }
                        if (nRecv1 == 0)
                        {
                            lastResult = CommResult.CmdTimeout;
                            OnPacketRecv(ref raw, lastResult, commState);
                            return 0;
                        }
                    }
                    catch (SocketException)
                    {
                        lastResult = CommResult.CmdErr;
                        OnPacketRecv(ref raw, lastResult, commState);
                        return 0;
                    }
                    if (nRecv1 > 0)
                    {
                        raw.CopyTo(lastRecvBuf, 0);
                        OnPacketRecv(ref raw, lastResult, commState);
                        return nRecv1;
                    }
                    else
                    {
                        lastResult = CommResult.CmdTimeout;
                        OnPacketRecv(ref raw, lastResult, commState);
                        return 0;
                    }
                case CommState.CommUSB:
                    nRecv1 = 0;
                    string sRcvd = "";
                    try
                    {
                        // Here timeout counts consecutive empty reads with a 1 ms sleep each, 50
                        // by default, and the counter restarts whenever data arrives, so reading
                        // only stops after that many empty reads in a row.
                        if (timeout == 0) timeout = 50;
                        while (nTries < timeout)
                        {
                            nRecv = 0;
                            string sChunk = usbPort.ReadReport();
                            sRcvd += sChunk;
                            nRecv = sChunk.Length;
                            if (nRecv > 0)
                            {
                                nRecv1 += nRecv;
                                nTries = 0;
                            }
                            else
                            {
                                nTries++;
                            }
                            Thread.Sleep(1);
                        }
                        if (nRecv1 == 0)
                        {
                            lastResult = CommResult.CmdTimeout;
                            return 0;
                        }
                    }
                    catch (Exception)
                    {
                        lastResult = CommResult.CmdErr;
                        return 0;
                    }
                    if (nRecv1 > 0)
                    {
                        Array.Clear(lastRecvBuf, 0, 128);
                        // The text collected from USB is turned back into UTF-8 bytes at the start
                        // of raw.
                        Encoding.UTF8.GetBytes(sRcvd).CopyTo(raw, 0);
                        raw.CopyTo(lastRecvBuf, 0);
                        OnPacketRecv(ref raw, lastResult, commState);
                        return nRecv1;
                    }
                    else
                    {
                        lastResult = CommResult.CmdTimeout;
                        OnPacketRecv(ref raw, lastResult, commState);
                        return 0;
                    }
            }
            return -1;
        }

        /// <summary>
        /// Looks a command up by name and sends it only if it takes no arguments; otherwise CmdErr
        /// without sending.
        /// </summary>
        public CommResult SendCommand(string cmd)
        {
            if (Config.commands.ContainsKey(cmd))
            {
                if (Config.commands[cmd].arguments.Length == 0)
                {
                    lastResult = SendCommand(Config.commands[cmd], new string[0]);
                    return lastResult;
                }
                else
                {
                    lastResult = CommResult.CmdErr;
                    return lastResult;
                }
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
                return lastResult;
            }
        }

        /// <summary>
        /// parameters is one comma-separated string, so a single argument can never contain a
        /// comma. An empty string still splits into one empty chunk, so commands with no arguments
        /// cannot be sent through this overload.
        /// </summary>
        public CommResult SendCommand(string cmd, string parameters)
        {
            string[] chunks = parameters.Split(",".ToCharArray());
            
            if (Config.commands.ContainsKey(cmd))
            {
                if(Config.commands[cmd].arguments.Length == chunks.Length)
                {
                    lastResult = SendCommand(Config.commands[cmd],chunks);
                    return lastResult;
                }
                else
                {
                    lastResult = CommResult.CmdErr;
                    return lastResult;
                }
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
                return lastResult;
            }
        }

        /// <summary>
        /// Same checks as the comma-string overload, with the arguments already split.
        /// </summary>
        public CommResult SendCommand(string cmd, string[] parameters)
        {
            if (Config.commands.ContainsKey(cmd))
            {
                if (Config.commands[cmd].arguments.Length == parameters.Length)
                {
                    lastResult = SendCommand(Config.commands[cmd], parameters);
                    return lastResult;
                }
                else
                {
                    lastResult = CommResult.CmdErr;
                    return lastResult;
                }
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
                return lastResult;
            }
        }

        /// <summary>
        /// Sends a command with no arguments; the core overload rejects it if the command declares
        /// any.
        /// </summary>
        public CommResult SendCommand(Command cmd)
        {
            lastResult = SendCommand(cmd, new string[0]);
            return lastResult;
        }

        /// <summary>
        /// Core send and receive. It validates the argument count and each fixed length, frames
        /// with the transport's format and writes. Then it either waits for the background parser
        /// in async serial mode or reads and decodes the reply itself. Simulation and Configured
        /// have no case in the switch and end at CmdErr below.
        /// </summary>
        public CommResult SendCommand(Command cmd, string[] parameters)
        {
            if (parameters.Length == cmd.arguments.Length)
            {
                byte[] sendBuf = new byte[128];
                int numArgs = 0, i = 0, cbSend, cbRecv;
                cbRecv = 0;
                int nRetries = 0, nChunks;

                // paramLen 0 accepts any length; any other mismatch rejects the whole command
                // before anything is sent.
                foreach (string arg in parameters)
                {
                    numArgs = (int)cmd.arguments[i++].paramLen;
                    if (numArgs > 0)
                    {
                        if (numArgs != arg.Length)
                        {
                            lastResult = CommResult.CmdErr;
                            return lastResult;
                        }
                    }
                }
                switch (commState)
                {
                    case CommState.CommDisconnected:
                        lastResult = CommResult.CmdNotConnected;
                        return lastResult;

                    case CommState.CommSerial:
                        // put command into proper format
                        Array.Clear(sendBuf, 0, 128);
                        Array.Clear(lastSentBuf, 0, 128);
                        // Framing uses the serial command layout; BuildCommand returns the number
                        // of bytes that matter, and only those are written.
                        cbSend = Comms.BuildCommand(cmd, parameters, sendBuf, Config.serialFormat);
                        port.Write(sendBuf, 0, cbSend);
                        lastResult = CommResult.CmdGood;
                        sendBuf.CopyTo(lastSentBuf, 0);
                        OnPacketSent(ref sendBuf, lastResult, commState);
                        // In async mode the reply arrives through the receive thread, so the
                        // caller registers a WaitingCommand and waits up to 150 ms for
                        // HandleResponse to set its signal.
                        if (asyncMode)
                        {
                            // for asynchronous mode add request to list of pending commands
                            WaitingCommand newCmd = new WaitingCommand();
                            newCmd.cmdPending = cmd;
                            newCmd.signal = new EventWaitHandle(false, EventResetMode.AutoReset);
                            lock (pendingCommands)
                            {
                                pendingCommands.Add(newCmd);
                            }
                            if (!newCmd.signal.WaitOne(150))
                            {
                                return CommResult.CmdTimeout;
                            }
                            else
                            {
                                return CommResult.CmdGood;
                            }
                        }
                        else // for synchronous mode wait for one response
                        {
                            // sendBuf is reused as the receive buffer, so it is cleared first.
                            Array.Clear(sendBuf, 0, 128);
                            Array.Clear(lastRecvBuf, 0, 128);

                            // The fixed 100 ms pause lets the reply arrive; then one read with a
                            // 50 ms timeout takes whatever is buffered, up to 128 bytes, and that
                            // is decoded as the whole reply.
                            Thread.Sleep(100);
                            port.ReadTimeout = 50;
                            cbRecv = 0;
                            try
                            {
                                cbRecv = port.Read(sendBuf, 0, 128);
                            }
                            catch (TimeoutException)
                            {
                                lastResult = CommResult.CmdTimeout;
                                OnPacketRecv(ref sendBuf, lastResult, commState);
                                return lastResult;
                            }
                            if (cbRecv > 0)
                            {
                                sendBuf.CopyTo(lastRecvBuf, 0);
                                // A dedicated response layout is used when configured; otherwise
                                // the reply is expected in the same layout as the command.
                                if(Config.serialResponse.Count == 0)
                                    lastResult = DecodeResponse(cmd, sendBuf, Config.serialFormat, cbRecv);
                                else
                                    lastResult = DecodeResponse(cmd, sendBuf, Config.serialResponse, cbRecv);
                                OnPacketRecv(ref sendBuf, lastResult, commState);
                                return lastResult;
                            }
                            else
                            {
                                lastResult = CommResult.CmdTimeout;
                                OnPacketRecv(ref sendBuf, lastResult, commState);
                                return lastResult;
                            }
                        }
                    case CommState.CommEthernet:
                        // put command into proper format
                        Array.Clear(sendBuf, 0, 128);
                        Array.Clear(lastSentBuf, 0, 128);
                        // Framing uses the Ethernet command layout.
                        cbSend = Comms.BuildCommand(cmd, parameters, sendBuf, Config.ipFormat);
                        try
                        {
                            socket.Send(sendBuf, cbSend, SocketFlags.None);
                        }
                        catch (SocketException se)
                        {
                            // for some reason we can't see this sometimes unless we catch it here
                            Logger.Write((int)LogEntryCategories.Error, "ERROR: Socket terminated on send with: " + se.Message);
                            this.Disconnect();
                        }
                        catch (ObjectDisposedException ode)
                        {
                            Logger.Write((int)LogEntryCategories.Error, "ERROR: Communications fault: " + ode.Message);
                        }
                        // lastResult is set to CmdGood here before any reply is read; the receive
                        // stage below overwrites it with the actual outcome.
                        lastResult = CommResult.CmdGood;
                        sendBuf.CopyTo(lastSentBuf, 0);
                        OnPacketSent(ref sendBuf, lastResult, commState);
                        Array.Clear(sendBuf, 0, 128);
                        Array.Clear(lastRecvBuf, 0, 128);
                        // After a 50 ms wait, five polls 1 ms apart collect any reply bytes,
                        // appending each chunk after the previous one.
                        Thread.Sleep(50);
                        cbRecv = 0;

                        try
                        {
                            while (nRetries < 5)
                            {
                                nChunks = 0;
                                try
                                {
                                    if (socket.Available > 0)
                                    {
                                        nChunks = socket.Receive(sendBuf, cbRecv, 128-cbRecv, SocketFlags.None);
                                    }
                                }
                                catch (SocketException se)
                                {
                                    // for some reason we can't see this sometimes unless we catch it here
                                    Logger.Write((int)LogEntryCategories.Error, "ERROR: Socket terminated on receive with: " + se.Message);
                                    this.Disconnect();
                                }
                                catch (ObjectDisposedException ode)
                                {
                                    Logger.Write((int)LogEntryCategories.Error, "ERROR: Communications fault: " + ode.Message);
                                }
                                if (nChunks > 0)
                                {
                                    cbRecv += nChunks;
                                }
                                nRetries++;
                                Thread.Sleep(1);
                            }
                            if (cbRecv == 0)
                            {
                                lastResult = CommResult.CmdTimeout;
                                OnPacketRecv(ref sendBuf, lastResult, commState);
                                return lastResult;
                            }
                        }
                        catch (SocketException)
                        {
                            lastResult = CommResult.CmdErr;
                            OnPacketRecv(ref sendBuf, lastResult, commState);
                            return lastResult;
                        }
                        if (cbRecv > 0)
                        {
                            sendBuf.CopyTo(lastRecvBuf, 0);
                            // Same fallback as serial: the response layout if configured,
                            // otherwise the command layout.
                            if (Config.ipResponse.Count == 0)
                                lastResult = DecodeResponse(cmd, sendBuf, Config.ipFormat, cbRecv);
                            else
                                lastResult = DecodeResponse(cmd, sendBuf, Config.ipResponse, cbRecv);
                            OnPacketRecv(ref sendBuf, lastResult, commState);
                            return lastResult;
                        }
                        else
                        {
                            lastResult = CommResult.CmdTimeout;
                            OnPacketRecv(ref sendBuf, lastResult, commState);
                            return lastResult;
                        }
                    case CommState.CommUSB:
                        // put command into proper format
                        Array.Clear(sendBuf, 0, 128);
                        Array.Clear(lastSentBuf, 0, 128);
                        // Framing uses the USB command layout.
                        cbSend = Comms.BuildCommand(cmd, parameters, sendBuf, Config.usbFormat);
                        string sBuf = null;
                        if (usbPort.FindTheHid())
                        {
                            // The frame is split into report-sized chunks, rounding up. Example:
                            // 70 bytes with a report size of 64 gives 1 chunk, then 2 because 70 >
                            // 64; the first chunk carries 64 characters and the second stops after
                            // 6.
                            int nChunkTotal = cbSend / usbconst.rpt_size;
                            if (cbSend > nChunkTotal * usbconst.rpt_size) nChunkTotal++;
                            int nByte = 0;
                            for (int nChunk = 0; nChunk < nChunkTotal; nChunk++)
                            {
                                sBuf = null;
                                for (int j = 0; j < usbconst.rpt_size; j++)
                                {
                                    sBuf += Convert.ToChar(sendBuf[nByte++]);
                                    if (nByte == cbSend) break;
                                }
                                usbPort.WriteReport(ref sBuf);
                            }
                            sendBuf.CopyTo(lastSentBuf, 0);
                            OnPacketSent(ref sendBuf, lastResult, commState);
                        }


                        cbRecv = 0;
                        string sRcvd = "";
                        string sChunk = "";

                        try
                        {
                            // Reads continue until 50 empty reads in a row; any data restarts the
                            // count.
                            while (nRetries < 50)
                            {
                                nChunks = 0;
                                sChunk = usbPort.ReadReport();
                                sRcvd += sChunk;
                                nChunks = sChunk.Length;
                                // A chunk containing byte 0x03 ends the reply at once, and the
                                // whole text collected so far becomes its length.
                                if (sChunk.Contains((char)0x03))
                                {
                                    cbRecv = sRcvd.Length; 
                                    break;
                                }
                                if (nChunks > 0)
                                {
                                    cbRecv += nChunks;
                                    nRetries = 0;
                                }
                                else
                                {
                                    nRetries++;
                                }
                                Thread.Sleep(1);
                            }
                            if (cbRecv == 0)
                            {
                                lastResult = CommResult.CmdTimeout;
                                return lastResult;
                            }
                        }
                        catch (Exception)
                        {
                            lastResult = CommResult.CmdErr;
                            return lastResult;
                        }
                        if (cbRecv > 0)
                        {
                            Array.Clear(lastRecvBuf, 0, 128);
                            Array.Clear(sendBuf, 0, 128);
                            // Each character is cast back to a byte, so characters above 255 lose
                            // their high bits.
                            cbSend = sRcvd.Length;
                            for (int k = 0; k < cbSend; k++)
                            {
                                sendBuf[k] = (byte)sRcvd[k];
                            }
                            sendBuf.CopyTo(lastRecvBuf, 0);
                            // Same response-layout fallback as the other transports.
                            if (Config.usbResponse.Count == 0)
                                lastResult = DecodeResponse(cmd, sendBuf, Config.usbFormat, cbRecv);
                            else
                                lastResult = DecodeResponse(cmd, sendBuf, Config.usbResponse, cbRecv);
                            OnPacketRecv(ref sendBuf, lastResult, commState);
                            return lastResult;
                        }
                        else
                        {
                            lastResult = CommResult.CmdTimeout;
                            OnPacketRecv(ref sendBuf, lastResult, commState);
                            return lastResult;
                        }
                }
            }
            else
            {
                lastResult = CommResult.CmdNotSupported;
                return lastResult;
            }
            lastResult = CommResult.CmdErr;
            return lastResult;
        }


        /// <summary>
        /// Sums the character codes of every line plus 23 per line, then folds the total to 16
        /// bits. isum is the total divided by 0xFFFF; the low 16 bits plus isum are complemented
        /// and masked. Example: a total of 70000 gives isum 1, low bits 4464, sum 4465, result
        /// 61070. Reading stops when Peek returns 0 or less, which includes end of file.
        /// </summary>
        public static ushort CalculateS2Checksum(string S2File)
        {
            StreamReader srInFile = new StreamReader(S2File);
            uint xsum = 0;
            uint isum = 0;
            while (srInFile.Peek() > 0)
            {
                char cRead;
                char[] sLine = srInFile.ReadLine().ToCharArray();
                for (int i = 0; i < sLine.Length; i++)
                {
                    cRead = sLine[i];
                    xsum += cRead;
                }
                xsum += 23;
            }
            isum = xsum / 0xFFFF;
            xsum &= 0x0000FFFF;
            xsum += isum;
            xsum = ~xsum;
            xsum &= 0x0000FFFF;
            srInFile.Close();
            return (ushort)xsum;
        }

        /// <summary>
        /// Convenience overload that discards the reply text.
        /// </summary>
        private static int HandleBootloaderCommand(SerialPort serPort, string cmd)
        {
            string recvString = "";
            return HandleBootloaderCommand(serPort, cmd, out recvString);
        }

        /// <summary>
        /// Sends STX, the command characters, a checksum byte and ETX over serial, then waits for a
        /// reply containing ETX. It returns 0 when the second comma field is "$", otherwise the
        /// third field as an integer, -1 if that field is not an integer, and -2 when no ETX
        /// arrived. recv receives the raw reply text.
        /// </summary>
        private static int HandleBootloaderCommand(SerialPort serPort, string cmd, out string recv)
        {
            int nPos = 0, ckSum = 0, nRecv = 0, nReTries = 0, nErr;
            byte[] sendBuf = new byte[256];

            byte STX = 0x02;
            byte ETX = 0x03;
            sendBuf[nPos++] = STX;
            foreach (char c in cmd.ToCharArray())
            {
                sendBuf[nPos++] = (byte)c;
                ckSum += c;
            }
            // Same checksum formula as BuildCommand, taken over the command characters only,
            // without STX.
            ckSum = 256 - ckSum;
            ckSum &= 0x7F;
            ckSum |= 0x40;
            sendBuf[nPos++] = (byte)ckSum;
            sendBuf[nPos++] = ETX;
            serPort.Write(sendBuf, 0, nPos);
            Array.Clear(sendBuf, 0, sendBuf.Length);
            nRecv = 0;
            // Up to 6000 polls 5 ms apart, about 30 seconds plus read time; each read appends at
            // the current offset.
            while ((nReTries < 6000) && (!sendBuf.Contains(ETX)))
            {
                if (serPort.BytesToRead > 0)
                {
                    nRecv += serPort.Read(sendBuf, nRecv, 256 - nRecv);
                }
                Thread.Sleep(5);
                nReTries++;
            }
            // A retry count below 6000 means the loop stopped because ETX was seen.
            if (nReTries < 6000)
            {
                cmd = System.Text.Encoding.ASCII.GetString(sendBuf).Substring(0,nRecv);
                recv = cmd;
                // The first and last characters of the reply are dropped before splitting on
                // commas. Example: STX "92,E,7" ETX splits into "92", "E" and "7", and the result
                // is 7.
                cmd = cmd.Substring(1, cmd.Length - 2);
                string[] recvChunks = cmd.Split(",".ToCharArray());
                if (recvChunks[1] == "$")
                {
                    nErr = 0;
                }
                else
                {
                    if (!int.TryParse(recvChunks[2], out nErr))
                    {
                        nErr = -1;
                    }
                }
            }
            else
            {
                // -2 lets callers tell a timeout apart from an error reported by the bootloader.
                recv = "";
                nErr = -2;
            }
            return nErr;
        }

        /// <summary>
        /// Convenience overload that discards the reply text.
        /// </summary>
        private static int HandleBootloaderCommand(Socket sock, string cmd)
        {
            string recvString = "";
            return HandleBootloaderCommand(sock, cmd, out recvString);
        }

        /// <summary>
        /// Socket version of the exchange. Its frame has no checksum byte, only STX, command and
        /// ETX. Each Receive blocks until data arrives, the loop allows up to 6000 receives, and
        /// the whole 256-byte buffer is turned into the reply string.
        /// </summary>
        private static int HandleBootloaderCommand(Socket sock, string cmd, out string recv)
        {
            int nPos = 0, ckSum = 0, nRecv = 0, nReTries = 0, nRtn = 0;
            byte[] sendBuf = new byte[256];

            byte STX = 0x02;
            byte ETX = 0x03;
            sendBuf[nPos++] = STX;
            foreach (char c in cmd.ToCharArray())
            {
                sendBuf[nPos++] = (byte)c;
                ckSum += c;
            }
            sendBuf[nPos++] = ETX;
            sock.Send(sendBuf, nPos, SocketFlags.None);
            Array.Clear(sendBuf, 0, sendBuf.Length);
            nRecv = 0;
            while ((nReTries < 6000) && (!sendBuf.Contains(ETX)))
            {
                nRecv += sock.Receive(sendBuf, nRecv, 256 - nRecv, SocketFlags.None);
                Thread.Sleep(5);
                nReTries++;
            }
            cmd = System.Text.Encoding.ASCII.GetString(sendBuf);
            recv = cmd;
            cmd = cmd.Substring(1, cmd.Length - 2);
            string[] recvChunks = cmd.Split(",".ToCharArray());
            if (recvChunks[1] == "$")
            {
                nRtn = 0;
            }
            else
            {
                if (!int.TryParse(recvChunks[2], out nRtn))
                {
                    return -1;
                }
            }
            return nRtn;
        }


        /// <summary>
        /// Uploads a text firmware file to a bootloader over serial or TCP in three stages: a "91"
        /// header describing the image, one "92" frame per file line, then a "93" read-back for
        /// every S3 line compared with the original line. A connection name starting with "com"
        /// opens the serial port at baudPort; any other name is a TCP host, and baudPort is then
        /// the TCP port. Every failure is reported through fn_Status with UploadFailed.
        /// </summary>
        public static void FreescaleK60UploadFirmware(string connection, int baudPort, string S19File, FirmwareDescriptorTable fwInfo, FirmwareProgressUpdate fn_Status = null)
        {
            string[] S2MBuf = new string[65535]; // maximum file length. See MEX file specification, Section 5.2.5
            int nLine = 0;
            int nRtn = 0;
            int nLeftoverTime = 0;
            string sLine = "";
            DateTime timer;
            TimeSpan time_diff;
            int nLast = 0;
            int nSeconds = 0;
            FirmwareUploadStates uploadState = FirmwareUploadStates.WaitingForBootloader;
            FirmwareErrorCodes err = FirmwareErrorCodes.NoError;
            bool bUseTcp = false;

            SerialPort serPort = new SerialPort(connection, baudPort);
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

            StreamReader fileReader;
            

            // Lines are held in a fixed 65535-slot array; a longer file throws inside this try and
            // is reported as FileLoadError. The array is then trimmed to the lines actually read.
            try
            {
                fileReader = new StreamReader(S19File);
                while (fileReader.Peek() >= 0)
                {
                    S2MBuf[nLine++] = fileReader.ReadLine();
                }
                System.Array.Resize(ref S2MBuf, nLine);
                fileReader.Close();
            }
            catch(Exception e)
            {
                Console.Error.WriteLine("Failed to read: {0}", S19File);
                Console.Error.WriteLine("\t-- {0}", e.Message);
                Console.Error.WriteLine("While reading line: " + (nLine-1));
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.FileLoadError;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }
            Console.WriteLine("Loaded {0} lines from {1}", S2MBuf.Length, S19File);


            if (!connection.ToLower().StartsWith("com"))
            {
                bUseTcp = true;
                try { sock.Connect(connection, baudPort); }
                catch (SocketException e) { Console.Error.WriteLine("\t-- {0}", e.Message); }
                if (!sock.Connected)
                {
                    Console.Error.WriteLine("Failed to connect to: {0}", connection);
                    uploadState = FirmwareUploadStates.UploadFailed;
                    err = FirmwareErrorCodes.PortOpenFail;
                    if (fn_Status != null)
                        fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                    return;
                }
            }
            else
            {
                try
                {
                    serPort.Open();
                    if (!serPort.IsOpen)
                    {
                        Console.WriteLine("Failed to open {0}!", connection);
                        uploadState = FirmwareUploadStates.UploadFailed;
                        err = FirmwareErrorCodes.PortOpenFail;
                        if (fn_Status != null)
                            fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                        return;
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Failed to open {0} with: {1}", connection, e.Message);
                    uploadState = FirmwareUploadStates.UploadFailed;
                    err = FirmwareErrorCodes.PortOpenFail;
                    if (fn_Status != null)
                        fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                    return;
                }
            }
            Console.WriteLine("Beginning download...");
            if (fn_Status != null)
                fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));

            // The recovery flag goes into both the header and every verify request as a 0 or 1
            // between commas.
            string sRecovery = ",0,";
            if (fwInfo.bIsRecoveryImage) sRecovery = ",1,";

            // The image name is cut to 16 characters before it goes into the header.
            if (fwInfo.fwName.Length > 16) fwInfo.fwName = fwInfo.fwName.Substring(0, 16);

            // Header layout: "91", recovery flag, name, revision, two fixed fields, description,
            // each followed by a comma.
            sLine = "91" + sRecovery + fwInfo.fwName + "," + fwInfo.fwRevision.ToString() + ",20131225092515,DEADBEEF," +
                fwInfo.fwDescription + ",";

            if (bUseTcp)
            {
                nRtn = HandleBootloaderCommand(sock, sLine);
            }
            else
            {
                nRtn = HandleBootloaderCommand(serPort, sLine);
            }

            // Any nonzero reply to the header, including a timeout, stops the upload before any
            // line is sent.
            if (nRtn != 0)
            {
                Console.Error.WriteLine("Failed to start bootloader with: " + nRtn.ToString());
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.FileLoadError;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
            }
            else
            {
                timer = DateTime.Now;
                uploadState = FirmwareUploadStates.UploadingFile;
                for (nLine = 0; nLine < S2MBuf.Length; nLine++)
                {
                    // Each file line goes out verbatim between "92," and a trailing comma, and any
                    // nonzero reply stops the upload.
                    sLine = "92," + S2MBuf[nLine] + ",";
                    if (bUseTcp)
                    {
                        nRtn = HandleBootloaderCommand(sock, sLine);
                    }
                    else
                    {
                        nRtn = HandleBootloaderCommand(serPort, sLine);
                    }
                    if (nRtn != 0)
                    {
                        uploadState = FirmwareUploadStates.UploadFailed;
                        err = FirmwareErrorCodes.UploadInterrupted;
                        if (fn_Status != null)
                            fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                        return;
                    }
                    else
                    {
                        if (fn_Status != null)
                        {
                            // Progress is whole percent by line index; when it changes, the time
                            // spent on the last 1% times the percent left gives the estimate.
                            // Example: 2.5 s for the last 1% at 40% gives 2.5 * 60 = 150 seconds.
                            int i = nLine * 100 / S2MBuf.Length;
                            if (i != nLast)
                            {
                                time_diff = DateTime.Now - timer;
                                timer = DateTime.Now;
                                nLast = i;
                                nLeftoverTime = (int)(time_diff.TotalSeconds * (100 - i));
                            }
                            fn_Status.Invoke(new FirmwareStatusReport(i, nLeftoverTime, uploadState, err, null));
                        }
                    }
                }
                Console.WriteLine("Download complete, beginning verify...");
                uploadState = FirmwareUploadStates.VerifyingFile;
                timer = DateTime.Now;
                for (nLine = 0; nLine < S2MBuf.Length; nLine++)
                {
                    // Only S3 records are verified. Characters 4 to 11 are the address; the
                    // two-character hex count minus 5, which removes the 4 address bytes and the
                    // checksum byte, is the data length. Example: a count of "15" is 21, so 16
                    // data bytes are requested.
                    if (S2MBuf[nLine].StartsWith("S3"))
                    {
                        string recvString = "";
                        string addrString = S2MBuf[nLine].Substring(4, 8);
                        int length = System.Convert.ToInt16(S2MBuf[nLine].Substring(2, 2), 16) - 5;
                        sLine = "93" + sRecovery + addrString + "," + length.ToString() + ",";
                        if (bUseTcp)
                        {
                            nRtn = HandleBootloaderCommand(sock, sLine, out recvString);
                        }
                        else
                        {
                            nRtn = HandleBootloaderCommand(serPort, sLine, out recvString);
                        }
                        // Only a timeout, -2, stops verification here; other nonzero codes fall
                        // through to the text comparison.
                        if (nRtn == -2)
                        {
                            uploadState = FirmwareUploadStates.UploadFailed;
                            err = FirmwareErrorCodes.UploadInterrupted;
                            if (fn_Status != null)
                                fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                            return;
                        }
                        // The second comma field of the reply must equal the original file line
                        // exactly, or verification fails.
                        string[] recvData = recvString.Split(",".ToCharArray());
                        if (recvData.Length >= 2)
                        {
                            if (recvData[1] != S2MBuf[nLine])
                            {
                                uploadState = FirmwareUploadStates.UploadFailed;
                                err = FirmwareErrorCodes.UploadInterrupted;
                                if (fn_Status != null)
                                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                                return;
                            }
                        }
                        if (fn_Status != null)
                        {
                            int i = nLine * 100 / S2MBuf.Length;
                            if (i != nLast)
                            {
                                time_diff = DateTime.Now - timer;
                                timer = DateTime.Now;
                                nLast = i;
                                nLeftoverTime = (int)(time_diff.TotalSeconds * (100 - i));
                            }
                            fn_Status.Invoke(new FirmwareStatusReport(i, nLeftoverTime, uploadState, err, null));
                        }

                    }
                }
                Console.WriteLine("\nProgramming completed!");
                uploadState = FirmwareUploadStates.UploadComplete;
                err = FirmwareErrorCodes.NoError;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(100, 0, uploadState, err, null));
                serPort.Close();
                sock.Close();
            }
        }

        /// <summary>
        /// Same three-stage upload as FreescaleK60UploadFirmware. Here bUseTcp starts true and
        /// nothing sets it false, so every bootloader command goes through the socket overloads,
        /// and the connection must be a TCP host with baudPort as its port.
        /// </summary>
        public static void FreescaleK60UploadFirmwareTcp(string connection, int baudPort, string S19File, FirmwareDescriptorTable fwInfo, FirmwareProgressUpdate fn_Status = null)
        {
            string[] S2MBuf = new string[65535]; // maximum file length. See MEX file specification, Section 5.2.5
            int nLine = 0;
            int nRtn = 0;
            int nLeftoverTime = 0;
            string sLine = "";
            DateTime timer;
            TimeSpan time_diff;
            int nLast = 0;
            int nSeconds = 0;
            FirmwareUploadStates uploadState = FirmwareUploadStates.WaitingForBootloader;
            FirmwareErrorCodes err = FirmwareErrorCodes.NoError;
            bool bUseTcp = true;

            SerialPort serPort = new SerialPort(connection, baudPort);
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

            StreamReader fileReader;
            

            try
            {
                fileReader = new StreamReader(S19File);
                while (fileReader.Peek() >= 0)
                {
                    S2MBuf[nLine++] = fileReader.ReadLine();
                }
                System.Array.Resize(ref S2MBuf, nLine);
                fileReader.Close();
            }
            catch(Exception e)
            {
                Console.Error.WriteLine("Failed to read: {0}", S19File);
                Console.Error.WriteLine("\t-- {0}", e.Message);
                Console.Error.WriteLine("While reading line: " + (nLine-1));
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.FileLoadError;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }
            Console.WriteLine("Loaded {0} lines from {1}", S2MBuf.Length, S19File);

            // A name starting with "com" still opens the serial port here, but the later commands
            // use the socket overloads whatever this branch does.
            if (!connection.ToLower().StartsWith("com"))
            {
                bUseTcp = true;
                try { sock.Connect(connection, baudPort); }
                catch (SocketException e) { Console.Error.WriteLine("\t-- {0}", e.Message); }
                if (!sock.Connected)
                {
                    Console.Error.WriteLine("Failed to connect to: {0}", connection);
                    uploadState = FirmwareUploadStates.UploadFailed;
                    err = FirmwareErrorCodes.PortOpenFail;
                    if (fn_Status != null)
                        fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                    return;
                }
            }
            else
            {
                try
                {
                    serPort.Open();
                    if (!serPort.IsOpen)
                    {
                        Console.WriteLine("Failed to open {0}!", connection);
                        uploadState = FirmwareUploadStates.UploadFailed;
                        err = FirmwareErrorCodes.PortOpenFail;
                        if (fn_Status != null)
                            fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                        return;
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Failed to open {0} with: {1}", connection, e.Message);
                    uploadState = FirmwareUploadStates.UploadFailed;
                    err = FirmwareErrorCodes.PortOpenFail;
                    if (fn_Status != null)
                        fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                    return;
                }
            }
            Console.WriteLine("Beginning download...");
            if (fn_Status != null)
                fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));

            string sRecovery = ",0,";
            if (fwInfo.bIsRecoveryImage) sRecovery = ",1,";

            if (fwInfo.fwName.Length > 16) fwInfo.fwName = fwInfo.fwName.Substring(0, 16);

            sLine = "91" + sRecovery + fwInfo.fwName + "," + fwInfo.fwRevision.ToString() + ",20131225092515,DEADBEEF," +
                fwInfo.fwDescription + ",";

            if (bUseTcp)
            {
                nRtn = HandleBootloaderCommand(sock, sLine);
            }
            else
            {
                nRtn = HandleBootloaderCommand(serPort, sLine);
            }

            if (nRtn != 0)
            {
                Console.Error.WriteLine("Failed to start bootloader with: " + nRtn.ToString());
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.FileLoadError;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
            }
            else
            {
                timer = DateTime.Now;
                uploadState = FirmwareUploadStates.UploadingFile;
                for (nLine = 0; nLine < S2MBuf.Length; nLine++)
                {
                    sLine = "92," + S2MBuf[nLine] + ",";
                    if (bUseTcp)
                    {
                        nRtn = HandleBootloaderCommand(sock, sLine);
                    }
                    else
                    {
                        nRtn = HandleBootloaderCommand(serPort, sLine);
                    }
                    if (nRtn != 0)
                    {
                        uploadState = FirmwareUploadStates.UploadFailed;
                        err = FirmwareErrorCodes.UploadInterrupted;
                        if (fn_Status != null)
                            fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                        return;
                    }
                    if (fn_Status != null)
                    {
                        int i = nLine * 100 / S2MBuf.Length;
                        if (i != nLast)
                        {
                            time_diff = DateTime.Now - timer;
                            timer = DateTime.Now;
                            nLast = i;
                            nLeftoverTime = (int)(time_diff.TotalSeconds * (100 - i));
                        }
                        fn_Status.Invoke(new FirmwareStatusReport(i, nLeftoverTime, uploadState, err, null));
                    }
                }
                Console.WriteLine("Download complete, beginning verify...");
                uploadState = FirmwareUploadStates.VerifyingFile;
                timer = DateTime.Now;
                for (nLine = 0; nLine < S2MBuf.Length; nLine++)
                {
                    // Same S3 read-back check as the serial-capable version: address at characters
                    // 4 to 11, data length equal to the count minus 5.
                    if (S2MBuf[nLine].StartsWith("S3"))
                    {
                        string recvString = "";
                        string addrString = S2MBuf[nLine].Substring(4, 8);
                        int length = System.Convert.ToInt16(S2MBuf[nLine].Substring(2, 2), 16) - 5;
                        sLine = "93" + sRecovery + addrString + "," + length.ToString() + ",";
                        if (bUseTcp)
                        {
                            nRtn = HandleBootloaderCommand(sock, sLine, out recvString);
                        }
                        else
                        {
                            nRtn = HandleBootloaderCommand(serPort, sLine, out recvString);
                        }
                        if (nRtn == -2)
                        {
                            uploadState = FirmwareUploadStates.UploadFailed;
                            err = FirmwareErrorCodes.UploadInterrupted;
                            if (fn_Status != null)
                                fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                            return;
                        }
                        string[] recvData = recvString.Split(",".ToCharArray());
                        if (recvData.Length >= 2)
                        {
                            if (recvData[1] != S2MBuf[nLine])
                            {
                                uploadState = FirmwareUploadStates.UploadFailed;
                                err = FirmwareErrorCodes.UploadInterrupted;
                                if (fn_Status != null)
                                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                                return;
                            }
                        }
                        if (fn_Status != null)
                        {
                            int i = nLine * 100 / S2MBuf.Length;
                            if (i != nLast)
                            {
                                time_diff = DateTime.Now - timer;
                                timer = DateTime.Now;
                                nLast = i;
                                nLeftoverTime = (int)(time_diff.TotalSeconds * (100 - i));
                            }
                            fn_Status.Invoke(new FirmwareStatusReport(i, nLeftoverTime, uploadState, err, null));
                        }

                    }
                }
                Console.WriteLine("\nProgramming completed!");
                uploadState = FirmwareUploadStates.UploadComplete;
                err = FirmwareErrorCodes.NoError;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(100, 0, uploadState, err, null));
                serPort.Close();
                sock.Close();
            }
        }

        public static void AlteraUploadFirmware(string portName, int baud, string S2File, FirmwareProgressUpdate fn_Status = null, bool bPauseBetweenFrames = false)
        {
            string[] S2MBuf = new string[262140]; // maximum file length. See MEX file specification, Section 5.1.19
            string sLine, rData;
            string erasedData = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
            int nSLen;
            int nLine = 0;
            int nTimeout = 0;
            int nPerLine = 0;
            int nResend = 0;
            int ckSum = 0;
            Stopwatch timer = Stopwatch.StartNew();
            long time;
            Stopwatch timeout = Stopwatch.StartNew();
            FirmwareUploadStates uploadState = FirmwareUploadStates.WaitingForBootloader;
            FirmwareErrorCodes err = FirmwareErrorCodes.NoError;

            SerialPort serPort = new SerialPort();

            #region File Reading
            StreamReader fileReader;
            try
            {
                fileReader = new StreamReader(S2File);
                while (fileReader.Peek() >= 0)
                {
                    sLine = fileReader.ReadLine();
                    nSLen = sLine.Length;
                    // Lines of 44 characters or more are dropped when their 32 data characters are
                    // all "F": the first 10 characters and the two after the data are removed
                    // before comparing. Example: a 44-character line is 10 leading characters, 32
                    // data characters and a 2-character tail, so only a block of all-FF data is
                    // skipped. Shorter lines are always kept.
                    if (nSLen >= 44)
                    {
                        rData = sLine;
                        rData = rData.Remove(0, 10);
                        rData = rData.Remove(32, 2);
                        if (rData != erasedData)
                        {
                            S2MBuf[nLine++] = sLine;
                        }
                    }
                    else
                    {
                        S2MBuf[nLine++] = sLine;
                    }
                    
                }
                System.Array.Resize(ref S2MBuf, nLine);
                fileReader.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed to read: {0}", S2File);
                Console.Error.WriteLine("\t-- {0}", e.Message);
                Console.Error.WriteLine("While reading line: " + (nLine - 1));
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.FileLoadError;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }
            Console.WriteLine("Loaded {0} lines from {1}", S2MBuf.Length, S2File);
            #endregion

            Console.Write("Opening {0} at {1}: ", portName, baud);
            try
            {
                serPort = new SerialPort(portName, baud, System.IO.Ports.Parity.None);
                serPort.Open();
                if (serPort.IsOpen)
                {
                    Console.WriteLine("Success!");
                }
                else
                {
                    Console.WriteLine("Failed!");
                    uploadState = FirmwareUploadStates.UploadFailed;
                    err = FirmwareErrorCodes.PortOpenFail;
                    if (fn_Status != null)
                        fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                    return;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed! {0}", e.Message);
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.PortOpenFail;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }

            char STX = (char)0x02;
            char ETX = (char)0x03;
            char WAITING = (char)0x00;
            char[] recvBuf = new char[256];

            Console.WriteLine("Beginning download...");
            nTimeout = 0;
            nPerLine = 0;

            for (nLine = 0; nLine < S2MBuf.Length; nLine++)
            {
                timer.Restart();
                sLine = S2MBuf[nLine];
                uploadState = FirmwareUploadStates.UploadingFile;
                ckSum = 0;
                // wrap the command into a frame
                recvBuf[0] = STX;
                // Frame layout: STX, "92,", the line, a comma, one checksum character and ETX, 7
                // characters more than the line.
                recvBuf[1] = '9';
                recvBuf[2] = '2';
                recvBuf[3] = ',';
                Array.Copy(sLine.ToCharArray(), 0, recvBuf, 4, sLine.Length);
                recvBuf[sLine.Length + 4] = ',';
                // The sum covers everything between STX and the checksum slot. In C# subtraction
                // binds tighter than & and & tighter than |, so the next line computes ((256 -
                // sum) & 0x7F) | 0x40, the same formula as BuildCommand.
                for (int i = 1; i < sLine.Length + 5; i++)
                {
                    ckSum += recvBuf[i];
                }
                ckSum = 256 - ckSum & 0x7F | 0x40;
                recvBuf[sLine.Length + 5] = (char)ckSum;
                recvBuf[sLine.Length + 6] = ETX;
                serPort.Write(recvBuf, 0, sLine.Length + 7);
                // The send buffer is reused for the reply, so it is cleared first; the ETX search
                // then only finds a received ETX.
                Array.Clear(recvBuf, 0, recvBuf.Length);

                nPerLine = 0;
                time = 0;
                timeout.Restart();
                // Busy-polls with no sleep, reading up to 128 characters per line, until ETX
                // appears or the stopwatch passes 30000 ms.
                while (time < 30000 && (!recvBuf.Contains(ETX)))
                {
                    if (serPort.BytesToRead > 0)
                    {
                        nPerLine += serPort.Read(recvBuf, nPerLine, 128 - nPerLine);
                    }

                    timeout.Stop();
                    time = timeout.ElapsedMilliseconds;
                    timeout.Start();
                }
                timeout.Stop();

                // A timeout is the only failure checked; the reply content is not examined.
                if (time >= 30000) //Timeout
                {
                    if (nResend < 5)
                    {
                        Console.Error.WriteLine("\nBootloader failed on line {0} of {1}!", nLine, S2MBuf.Length);
                        Console.Error.WriteLine("\n\tRestarting download!");
                        err = FirmwareErrorCodes.UploadInterrupted;
                        nLine = -1; // the loop's increment restarts at line 0
                        nResend++;
                    }
                    else
                    {
                        serPort.Close();
                        uploadState = FirmwareUploadStates.UploadFailed;
                        err = FirmwareErrorCodes.UploadInterrupted;
                        if (fn_Status != null)
                            fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                        return;
                    }
                }
                else
                {
                    err = FirmwareErrorCodes.NoError;
                    nResend = 0;
                }
                timer.Stop();
                time = timer.ElapsedMilliseconds;

                //The code past here is for generation of progress updates. It shouldn't have any effect on any bootloading/uploading errors.
                int percentage = nLine * 100 / S2MBuf.Length;
                // Estimated seconds left are the last line's milliseconds times the lines
                // remaining, divided by 1000. Example: 12 ms per line with 5000 lines left gives
                // 60 seconds.
                int leftover = (int)time * (S2MBuf.Length - nLine) / 1000;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(percentage, leftover, uploadState, err, null));
            }
            Console.WriteLine("\nProgramming completed!");
            uploadState = FirmwareUploadStates.UploadComplete;
            err = FirmwareErrorCodes.NoError;
            if (fn_Status != null)
                fn_Status.Invoke(new FirmwareStatusReport(100, 0, uploadState, err, null));

            serPort.Close();
        }

        public static void AlteraUploadFirmwareTcp(string host, int port, string S2File, FirmwareProgressUpdate fn_Status = null, bool bPauseBetweenFrames = false)
        {
            string[] S2MBuf = new string[262140]; // maximum file length. See MEX file specification, Section 5.1.19
            int nLine = 0;
            int nTimeout = 0;
            int nPerLine = 0;
            int nResend = 0;
            FirmwareUploadStates uploadState = FirmwareUploadStates.WaitingForBootloader;
            FirmwareErrorCodes err = FirmwareErrorCodes.NoError;
            var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            string sLine;

            #region File Reading
            StreamReader fileReader;
            try
            {
                fileReader = new StreamReader(S2File);
                while (fileReader.Peek() >= 0)
                {
                    S2MBuf[nLine++] = fileReader.ReadLine();
                }
                System.Array.Resize(ref S2MBuf, nLine);
                fileReader.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed to read: {0}", S2File);
                Console.Error.WriteLine("\t-- {0}", e.Message);
                Console.Error.WriteLine("While reading line: " + (nLine - 1));
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.FileLoadError;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }
            Console.WriteLine("Loaded {0} lines from {1}", S2MBuf.Length, S2File);
            #endregion

            Console.Write("Opening {0} at {1}: ", host, port);
            try
            {
                sock.Connect(host, port);
                if (sock.Connected)
                {
                    Console.WriteLine("Success!");
                }
                else
                {
                    // This branch always reports PortOpenFail, whatever the second Connect does.
                    sock.Connect(host, port);

                    uploadState = FirmwareUploadStates.UploadFailed;
                    err = FirmwareErrorCodes.PortOpenFail;
                    if (fn_Status != null)
                        fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                    return;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed! {0}", e.Message);
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.PortOpenFail;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }

            byte STX = 0x02;
            byte ETX = 0x03;
            byte WAITING = 0x00;
            byte[] sendBuf = new byte[256];
            byte[] recvBuf = new byte[32];

            Console.WriteLine("Beginning download...");
            nTimeout = 0;
            nPerLine = 0;
            Array.Clear(sendBuf, 0, sendBuf.Length);
            Array.Clear(recvBuf, 0, recvBuf.Length);

            int iDivisor = Math.Max(1, S2MBuf.Length / 100);

            for (nLine = 0; nLine < S2MBuf.Length; nLine++)
            {
                sLine = S2MBuf[nLine];
                uploadState = FirmwareUploadStates.UploadingFile;
                // wrap the command into a frame
                sendBuf[0] = STX;
                sendBuf[1] = (byte)'9';
                sendBuf[2] = (byte)'2';
                sendBuf[3] = (byte)',';
                nPerLine = 4;
                foreach (char c in sLine.ToCharArray())
                {
                    sendBuf[nPerLine++] = (byte)c;
                }
                // The frame is STX, "92,", the line, a comma, 'B' and ETX, 7 bytes more than the
                // line.
                sendBuf[sLine.Length + 4] = (byte)',';
                sendBuf[sLine.Length + 5] = (byte)'B';
                sendBuf[sLine.Length + 6] = ETX;

                sock.Send(sendBuf, 0, sLine.Length + 7, SocketFlags.None);

                Array.Clear(sendBuf, 0, sLine.Length + 7);
                nPerLine = 0;
                // Each Receive blocks until data arrives, so nTimeout counts receives, at most
                // 6000 per line, rather than elapsed time.
                while (nTimeout < 6000 && (!recvBuf.Contains(ETX)))
                {
                    nPerLine += sock.Receive(recvBuf, nPerLine, 32 - nPerLine, SocketFlags.None);
                    nTimeout++;
                }
                // Only the bytes just received are cleared, which removes this reply's ETX before
                // the next line.
                Array.Clear(recvBuf, 0, nPerLine);

                if (nTimeout >= 6000)
                {
                    if (nResend < 5)
                    {
                        Console.Error.WriteLine("\nBootloader failed on line {0} of {1}!", nLine, S2MBuf.Length);
                        Console.Error.WriteLine("\n\tRestarting download!");
                        err = FirmwareErrorCodes.UploadInterrupted;
                        nLine = -1; // the loop's increment restarts at line 0
                        nResend++;
                    }
                    else
                    {
                        sock.Close();
                        uploadState = FirmwareUploadStates.UploadFailed;
                        err = FirmwareErrorCodes.UploadInterrupted;
                        if (fn_Status != null)
                            fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                        return;
                    }
                }
                else
                {
                    err = FirmwareErrorCodes.NoError;
                    nResend = 0;
                }
                if ((nLine % iDivisor) == 0 || nLine == S2MBuf.Length - 1)
                {
                    int i = nLine * 100 / S2MBuf.Length;
                    // The estimate is the receive count for this line times the lines left,
                    // divided by 200. Example: 1 receive with 2000 lines left gives 10.
                    int leftover = nTimeout * (S2MBuf.Length - nLine) / 200; //how long each loop takes (avg)
                    if (fn_Status != null)
                        fn_Status.Invoke(new FirmwareStatusReport(i, leftover, uploadState, err, null));
                }
                nTimeout = 0;
            }
            Console.WriteLine("\nProgramming completed!");
            uploadState = FirmwareUploadStates.UploadComplete;
            err = FirmwareErrorCodes.NoError;
            if (fn_Status != null)
                fn_Status.Invoke(new FirmwareStatusReport(100, 0, uploadState, err, null));
            sock.Close();
        }

        /// <summary>
        /// TCP upload that first sends the start frame STX "91," ETX and waits for an ETX reply,
        /// then sends each line as STX "092," line "," ETX. Each line reply is parsed and any
        /// problem is only logged; only a timeout stops the upload.
        /// </summary>
        public static void TIUploadFirmwareTCP(string host, int port, string S2File, FirmwareProgressUpdate fn_Status = null)
        {
            string[] S2MBuf = new string[65535]; // maximum file length. See MEX file specification, Section 5.2.5
            int nLine = 0;
            int nTimeout = 0;
            int nPerLine = 0;
            FirmwareUploadStates uploadState = FirmwareUploadStates.WaitingForBootloader;
            FirmwareErrorCodes err = FirmwareErrorCodes.NoError;
            var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            #region File Reading
            StreamReader fileReader;
            try
            {
                fileReader = new StreamReader(S2File);
                while (fileReader.Peek() >= 0)
                {
                    S2MBuf[nLine++] = fileReader.ReadLine();
                }
                System.Array.Resize(ref S2MBuf, nLine);
                fileReader.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed to read: {0}", S2File);
                Console.Error.WriteLine("\t-- {0}", e.Message);
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.FileLoadError;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }
            Console.WriteLine("Loaded {0} lines from {1}", S2MBuf.Length, S2File);
            #endregion

            Console.Write("Opening {0} port {1}: ", host, port);
            try
            {
                sock.Connect(host, port);
                if (sock.Connected)
                {
                    Console.WriteLine("Success!");
                }
                else
                {
                    Console.WriteLine("Failed!");
                    uploadState = FirmwareUploadStates.UploadFailed;
                    err = FirmwareErrorCodes.PortOpenFail;
                    if (fn_Status != null)
                        fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                    return;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed! {0}", e.Message);
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.PortOpenFail;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }

            byte STX = 0x02;
            byte ETX = 0x03;
            byte WAITING = 0x00;
            byte[] sendBuf = new byte[256];
            sendBuf[0] = STX;
            sendBuf[1] = (byte)'9';
            sendBuf[2] = (byte)'1';
            sendBuf[3] = (byte)',';
            sendBuf[4] = ETX;
            sock.Send(sendBuf, 0, 5, SocketFlags.None);
            // The ETX just sent is overwritten with 0 so the wait loop below can only find an ETX
            // that came from the device.
            sendBuf[4] = WAITING;
            nPerLine = 0;
            // Up to 200 passes, each a blocking receive plus a 50 ms sleep.
            while (nTimeout < 200 && (!sendBuf.Contains(ETX))) // 10 second timeout
            {
                nPerLine += sock.Receive(sendBuf, nPerLine, 128 - nPerLine, SocketFlags.None);
                System.Threading.Thread.Sleep(50);
                nTimeout++;
            }
            if (nTimeout >= 200)
            {
                Console.Error.WriteLine("Bootloader did not come back, chip may be a brick!");
                sock.Close();
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.BootloaderNotResponding;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }

            Console.WriteLine("Bootloader started, beginning download...");

            nTimeout = 0;
            nPerLine = 0;
            nLine = 1;
            foreach (string sLine in S2MBuf)
            {
                uploadState = FirmwareUploadStates.UploadingFile;
                Array.Clear(sendBuf, 0, sendBuf.Length);
                // wrap the command into a frame
                sendBuf[0] = STX;
                sendBuf[1] = (byte)'0';
                sendBuf[2] = (byte)'9';
                sendBuf[3] = (byte)'2';
                sendBuf[4] = (byte)',';
                nPerLine = 5;
                foreach (char c in sLine.ToCharArray())
                {
                    sendBuf[nPerLine++] = (byte)c;
                }
                sendBuf[sLine.Length + 5] = (byte)',';
                sendBuf[sLine.Length + 6] = ETX;
                sock.Send(sendBuf, 0, sLine.Length + 7, SocketFlags.None);
                nPerLine = 0;
                Array.Clear(sendBuf, 0, sendBuf.Length);
                // After a fixed 150 ms pause, receives continue with 5 ms sleeps until ETX arrives
                // or 6000 passes have run.
                System.Threading.Thread.Sleep(150);
                while (nTimeout < 6000 && (!sendBuf.Contains(ETX)))
                {
                    nPerLine += sock.Receive(sendBuf, nPerLine, 128 - nPerLine, SocketFlags.None);
                    System.Threading.Thread.Sleep(5);
                    nTimeout++;
                }
                if (nTimeout >= 6000)
                {
                    Console.Error.WriteLine("\nBootloader timed out on line {0} of {1}!", nLine, S2MBuf.Length);
                    sock.Close();
                    uploadState = FirmwareUploadStates.UploadFailed;
                    err = FirmwareErrorCodes.UploadInterrupted;
                    if (fn_Status != null)
                        fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                    return;
                }
                string recvVal = "";
                foreach (byte b in sendBuf)
                {
                    recvVal += (char)b;
                }
                // STX and ETX are trimmed from the ends before splitting on commas; the first
                // field is parsed as an integer and compared with the fixed code 0x5C.
                string[] recvChunks = recvVal.Trim(new char[] { (char)STX, (char)ETX }).Split(",".ToCharArray());
                uint nUploadRev = 0;
                uint.TryParse(recvChunks[0], out nUploadRev);
                // A wrong code or a second field other than "$" is written to the console, and the
                // upload still moves on to the next line.
                if (nUploadRev != 0x5C)
                {
                    Console.Error.WriteLine("\nBootloader sent invalid response on line {0} of {1}!", nLine, S2MBuf.Length);
                    Console.Error.Write("\tReceived: ");
                    foreach (string s in recvChunks)
                    {
                        Console.Write("{0},", s);
                    }
                    Console.WriteLine();
                }
                else if (recvChunks[1] != "$")
                {
                    Console.Error.WriteLine("\nBootloader failed on line {0} of {1}!", nLine, S2MBuf.Length);
                    Console.Error.WriteLine("\tError code: {0}", recvChunks[2]);
                }
                int percentage = nLine * 100 / S2MBuf.Length;
                int leftover = nTimeout * (S2MBuf.Length - nLine) / 200; // how long each loop takes (avg)
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(percentage, leftover, uploadState, err, null));
                int minutes = leftover / 60;
                int seconds = leftover % 60;
                // The "0#" format pads to two digits. Example: 125 seconds left gives "02m 05s".
                string timeString = minutes.ToString("0#") + "m " + seconds.ToString("0#") + "s";
                nTimeout = 0;
                Console.Write("\rProgramming: {0}%", percentage);
                Console.Write(" Estimated time remaining: " + timeString + "      ");
                nLine++;
            }
            Console.WriteLine("\nProgramming completed!");
            uploadState = FirmwareUploadStates.UploadComplete;
            err = FirmwareErrorCodes.NoError;
            if (fn_Status != null)
                fn_Status.Invoke(new FirmwareStatusReport(100, 0, uploadState, err, null));
            sock.Close();
        }

        /// <summary>
        /// Serial upload with a start handshake, a revision query and per-line replies that are
        /// checked, plus a full restart on any failed line. Each line goes out as STX "092," line
        /// "," ETX without a checksum, and the bootloader revision text is passed to every later
        /// status report.
        /// </summary>
        public static void TIUploadFirmware(string portName, int baud, string S2File, FirmwareProgressUpdate fn_Status = null)
        {
            string[] S2MBuf = new string[65535]; // maximum file length. See MEX file specification, Section 5.2.5
            int nLine = 0;
            int nTimeout = 0;
            int nPerLine = 0;
            int nResend = 0;
            string bootloader_rev = "";
            FirmwareUploadStates uploadState = FirmwareUploadStates.WaitingForBootloader;
            FirmwareErrorCodes err = FirmwareErrorCodes.NoError;
            SerialPort serPort = new SerialPort();

            #region File Reading
            StreamReader fileReader;
            try
            {
                fileReader = new StreamReader(S2File);
                while (fileReader.Peek() >= 0)
                {
                    S2MBuf[nLine++] = fileReader.ReadLine();
                }
                System.Array.Resize(ref S2MBuf, nLine);
                fileReader.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed to read: {0}", S2File);
                Console.Error.WriteLine("\t-- {0}", e.Message);
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.FileLoadError;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }
            Console.WriteLine("Loaded {0} lines from {1}", S2MBuf.Length, S2File);
            #endregion

            Console.Write("Opening {0} at {1}: ", portName, baud);
            try
            {
                serPort = new SerialPort(portName, baud, System.IO.Ports.Parity.None);
                serPort.Open();
                if (serPort.IsOpen)
                {
                    Console.WriteLine("Success!");
                }
                else
                {
                    Console.WriteLine("Failed!");
                    uploadState = FirmwareUploadStates.UploadFailed;
                    err = FirmwareErrorCodes.PortOpenFail;
                    if (fn_Status != null)
                        fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                    return;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed! {0}", e.Message);
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.PortOpenFail;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }

            char STX = (char)0x02;
            char ETX = (char)0x03;
            char WAITING = (char)0x00;
            char[] recvBuf = new char[256];
            recvBuf[0] = STX;
            recvBuf[1] = '9';
            recvBuf[2] = '1';
            recvBuf[3] = ',';
            recvBuf[4] = 'j';
            recvBuf[5] = ETX;
            // The start frame is STX, "91,", 'j', ETX; then up to 20 polls 500 ms apart, about 10
            // seconds, wait for ETX.
            serPort.Write(recvBuf, 0, 6);
            // The sent ETX is replaced with 0 so only a received ETX ends the wait.
            recvBuf[5] = WAITING;
            nPerLine = 0;
            while (nTimeout < 20 && (!recvBuf.Contains(ETX))) // 10 second timeout
            {
                if (serPort.BytesToRead > 0)
                {
                    nPerLine += serPort.Read(recvBuf, nPerLine, 128 - nPerLine);
                }
                System.Threading.Thread.Sleep(500);
                nTimeout++;
            }
            if (nTimeout >= 20)
            {
                Console.Error.WriteLine("Bootloader did not come back, chip may be a brick!");
                serPort.Close();
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.BootloaderNotResponding;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, "ALEX"));
                return;
            }

            // request firmware rev
            recvBuf[0] = STX;
            // Revision query frame STX, "23,", 'o', ETX, answered within up to 100 polls 5 ms
            // apart.
            recvBuf[1] = '2';
            recvBuf[2] = '3';
            recvBuf[3] = ',';
            recvBuf[4] = 'o';
            recvBuf[5] = ETX;
            serPort.Write(recvBuf, 0, 6);
            recvBuf[5] = WAITING;
            Array.Clear(recvBuf, 0, recvBuf.Length);
            nTimeout = 0;
            nPerLine = 0;
            Console.WriteLine("Query Start");
            while (nTimeout < 100 && (!recvBuf.Contains(ETX)))
            {
                if (serPort.BytesToRead > 0)
                {
                    nPerLine += serPort.Read(recvBuf, nPerLine, 128 - nPerLine);
                }
                System.Threading.Thread.Sleep(5);
                nTimeout++;
            }

            if (nTimeout >= 100)
            {
                Console.Error.WriteLine("Bootloader Revisions did not come back!");
                serPort.Close();
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.BootloaderNotResponding;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }

            string recvVal = "";
            foreach (byte b in recvBuf)
            {
                recvVal += (char)b;
            }
            // Padding zeros are trimmed together with STX and ETX before splitting; when the first
            // field equals the fixed code 0x17, fields 1 and 2 joined by a space become the
            // revision text.
            string[] recvChunks = recvVal.Trim(new char[] { STX, ETX, '\0' }).Split(",".ToCharArray());
            uint nUploadRev = 0;
            uint.TryParse(recvChunks[0], out nUploadRev);
            if (nUploadRev == 0x17)
            {
                bootloader_rev = recvChunks[1] + " " + recvChunks[2];
            }
            if (fn_Status != null)
                fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, bootloader_rev));

            Console.WriteLine("Bootloader started, beginning download...");
            nTimeout = 0;
            nPerLine = 0;
            nLine = 0;
            while (nLine < S2MBuf.Length)
            {
                string sLine = S2MBuf[nLine];
                uploadState = FirmwareUploadStates.UploadingFile;
                Array.Clear(recvBuf, 0, recvBuf.Length);
                // wrap the command into a frame
                recvBuf[0] = STX;
                recvBuf[1] = '0';
                recvBuf[2] = '9';
                recvBuf[3] = '2';
                recvBuf[4] = ',';
                Array.Copy(sLine.ToCharArray(), 0, recvBuf, 5, sLine.Length);
                recvBuf[sLine.Length + 5] = ',';
                recvBuf[sLine.Length + 6] = ETX;
                serPort.Write(recvBuf, 0, sLine.Length + 7);
                Array.Clear(recvBuf, 0, recvBuf.Length);
                nPerLine = 0;
                // Up to 6000 polls 5 ms apart, about 30 seconds, for the ETX of each line reply;
                // the counter is reset at the end of every line.
                while (nTimeout < 6000 && (!recvBuf.Contains(ETX)))
                {
                    if (serPort.BytesToRead > 0)
                    {
                        nPerLine += serPort.Read(recvBuf, nPerLine, 128 - nPerLine);
                    }
                    System.Threading.Thread.Sleep(5);
                    nTimeout++;
                }
                if (nTimeout >= 6000)
                {
                    uploadState = FirmwareUploadStates.UploadRetry;
                }
                else
                {
                    recvVal = "";
                    foreach (byte b in recvBuf)
                    {
                        recvVal += (char)b;
                    }
                    recvChunks = recvVal.Trim(new char[] { STX, ETX, '\0' }).Split(",".ToCharArray());
                    nUploadRev = 0;
                    uint.TryParse(recvChunks[0], out nUploadRev);
                    // The first field must equal the fixed code 0x5C, or the line is retried.
                    if (nUploadRev != 0x5C)
                    {
                        Console.Error.WriteLine("\nBootloader sent invalid response on line {0} of {1}!", nLine, S2MBuf.Length);
                        Console.Error.Write("\tReceived: ");
                        foreach (string s in recvChunks)
                        {
                            Console.Write("{0},", s);
                        }
                        Console.WriteLine();
                        uploadState = FirmwareUploadStates.UploadRetry;
                    }
                    else
                    {
                        // A second field other than "$" triggers a retry on every line except the
                        // last, whose error is ignored.
                        if (recvChunks[1] != "$" && nLine < S2MBuf.Length - 1)
                        {
                            Console.Error.WriteLine("\nBootloader failed on line {0} of {1}!", nLine, S2MBuf.Length);
                            Console.Error.WriteLine("\tError code: {0}", recvChunks[2]);
                            uploadState = FirmwareUploadStates.UploadRetry;
                        }
                    }
                }
                if (uploadState == FirmwareUploadStates.UploadRetry)
                {
                    if (nResend < 5)
                    {
                        Console.Error.WriteLine("\nBootloader failed on line {0} of {1}!", nLine, S2MBuf.Length);
                        Console.Error.WriteLine("\n\tRestarting download!");
                        err = FirmwareErrorCodes.UploadInterrupted;
                        nLine = -1; // the loop's increment restarts at line 0
                        //The next lines are the complete erase and flash programming descriptor calls
                        recvBuf[0] = STX;
                        recvBuf[1] = '0';
                        recvBuf[2] = '9';
                        recvBuf[3] = '1';
                        recvBuf[4] = ',';
                        recvBuf[5] = 'j';
                        recvBuf[6] = ETX;
                        serPort.Write(recvBuf, 0, 7);
                        recvBuf[6] = WAITING;
                        nPerLine = 0;
                        nTimeout = 0;
                        while (nTimeout < 20 && (!recvBuf.Contains(ETX)))
                        {
                            if (serPort.BytesToRead > 0)
                            {
                                nPerLine += serPort.Read(recvBuf, nPerLine, 128 - nPerLine);
                            }
                            System.Threading.Thread.Sleep(500);
                            nTimeout++;
                        }
                        if (nTimeout >= 20)
                        {
                            Console.Error.WriteLine("Failed to restart download!");
                            serPort.Close();
                            uploadState = FirmwareUploadStates.UploadFailed;
                            err = FirmwareErrorCodes.BootloaderNotResponding;
                            if (fn_Status != null)
                                fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, bootloader_rev));
                            return;
                        }
                        nResend++;
                    }
                    else
                    {
                        serPort.Close();
                        uploadState = FirmwareUploadStates.UploadFailed;
                        err = FirmwareErrorCodes.UploadInterrupted;
                        if (fn_Status != null)
                            fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, bootloader_rev));
                        return;
                    }
                }
                else
                {
                    err = FirmwareErrorCodes.NoError;
                    nResend = 0;
                }

                // The same receive-count estimate as the TCP upload: passes for this line times
                // the lines left, divided by 200.
                int percentage = nLine * 100 / S2MBuf.Length;
                int leftover = nTimeout * (S2MBuf.Length - nLine) / 200; // how long each loop takes (avg)
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(percentage, leftover, uploadState, err, bootloader_rev));

                int minutes = leftover / 60;
                int seconds = leftover % 60;
                string timeString = minutes.ToString("0#") + "m " + seconds.ToString("0#") + "s";
                nTimeout = 0;

                Console.Write("\rProgramming: {0}%", percentage);
                Console.Write(" Estimated time remaining: " + timeString + "      ");
                nLine++;
            }
            Console.WriteLine("\nProgramming completed!");
            uploadState = FirmwareUploadStates.UploadComplete;
            err = FirmwareErrorCodes.NoError;
            if (fn_Status != null)
                fn_Status.Invoke(new FirmwareStatusReport(100, 0, uploadState, err, bootloader_rev));
            serPort.Close();
        }

        /// <summary>
        /// Serial upload for a bootloader that greets with a fixed 12-character string and then
        /// takes file lines raw, with no framing and no line ending added. Flow control uses the
        /// standard XON (0x11) and XOFF (0x13) characters: after each line a brief XOFF means wait
        /// for XON before the next line. The file may hold at most 2048 lines.
        /// </summary>
        public static void Freescale56kUploadFirmware(string portName, int baud, string S2File, FirmwareProgressUpdate fn_Status = null)
        {
            string[] S2MBuf = new string[2048]; // maximum file length. See MEX file specification, Section 5.1.19
            int nLine = 0;
            int nTimeout = 0;
            int nPerLine = 0;
            FirmwareUploadStates uploadState = FirmwareUploadStates.WaitingForBootloader;
            FirmwareErrorCodes err = FirmwareErrorCodes.NoError;
            SerialPort serPort = new SerialPort();

            #region File Reading
            StreamReader fileReader;
            try
            {
                fileReader = new StreamReader(S2File);
                while (fileReader.Peek() >= 0)
                {
                    S2MBuf[nLine++] = fileReader.ReadLine();
                }
                System.Array.Resize(ref S2MBuf, nLine);
                fileReader.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed to read: {0}", S2File);
                Console.Error.WriteLine("\t-- {0}", e.Message);
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.FileLoadError;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }
            Console.WriteLine("Loaded {0} lines from {1}", S2MBuf.Length, S2File);
            #endregion

            Console.Write("Opening {0} at {1}: ", portName, baud);
            try
            {
                serPort = new SerialPort(portName, baud, System.IO.Ports.Parity.None);
                serPort.Open();
                if (serPort.IsOpen)
                {
                    Console.WriteLine("Success!");
                }
                else
                {
                    Console.WriteLine("Failed!");
                    uploadState = FirmwareUploadStates.UploadFailed;
                    err = FirmwareErrorCodes.PortOpenFail;
                    if (fn_Status != null)
                        fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                    return;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed! {0}", e.Message);
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.PortOpenFail;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }

            char XON = (char)0x11;
            char XOFF = (char)0x13;
            char[] recvBuf = new char[256];
            if (fn_Status != null)
                fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));

            // wait for the bootloader greeting, then download
            Console.Write("Waiting for bootloader: ");
            Array.Clear(recvBuf, 0, recvBuf.Length);
            // Collects at least 12 characters within 6000 polls 5 ms apart, then compares the
            // first 12 with the expected greeting; anything else stops the upload.
            while (nTimeout < 6000 && (nPerLine < 12))
            {
                if (serPort.BytesToRead > 0)
                {
                    nPerLine += serPort.Read(recvBuf, nPerLine, 128 - nPerLine);
                }
                System.Threading.Thread.Sleep(5);
                nTimeout++;
            }
            if (nTimeout >= 6000)
            {
                Console.Error.WriteLine("Bootloader did not come back, chip may be a brick!");
                serPort.Close();
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.UploadInterrupted;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }
            string recvVal = (new String(recvBuf, 0, 12));
            if (recvVal == "\n\rRENLARIX\n\r")
            {
                Console.WriteLine("Success!");
            }
            else
            {
                Console.Error.WriteLine("Invalid response!");
                Console.Error.WriteLine("Received: " + recvVal);
                serPort.Close();
                uploadState = FirmwareUploadStates.UploadFailed;
                err = FirmwareErrorCodes.UploadInterrupted;
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                return;
            }

            Console.WriteLine("Bootloader started, beginning download...");
            nTimeout = 0;
            nPerLine = 0;
            nLine = 1;

            foreach (string sLine in S2MBuf)
            {
                uploadState = FirmwareUploadStates.UploadingFile;
                Array.Clear(recvBuf, 0, recvBuf.Length);
                // send one line
                Array.Copy(sLine.ToCharArray(), 0, recvBuf, 0, sLine.Length);
                // ReadLine removed the line terminator, so only the line's own characters are
                // written.
                serPort.Write(recvBuf, 0, sLine.Length);
                Array.Clear(recvBuf, 0, recvBuf.Length);
                // wait for a response - the serial buffers seem to be real small so small timeout is relative
                // long timeout should be a failure
                while (nTimeout < 4 && (!recvBuf.Contains(XOFF)))
                {
                    // Only four polls 5 ms apart look for XOFF; a line with no XOFF in that window
                    // counts as accepted and the loop moves on.
                    if (serPort.BytesToRead > 0)
                    {
                        nPerLine = serPort.Read(recvBuf, nPerLine, 128 - nPerLine);
                    }
                    System.Threading.Thread.Sleep(5);
                    nTimeout++;
                }
                if (recvBuf.Contains(XOFF))
                {
                    Array.Clear(recvBuf, 0, recvBuf.Length);
                    nTimeout = 0;
                    // After an XOFF, up to 1000 polls 5 ms apart, about 5 seconds, wait for XON;
                    // no XON fails the upload.
                    while (nTimeout < 1000 && (!recvBuf.Contains(XON)))
                    {
                        if (serPort.BytesToRead > 0)
                        {
                            nPerLine = serPort.Read(recvBuf, nPerLine, 128 - nPerLine);
                        }
                        System.Threading.Thread.Sleep(5);
                        nTimeout++;
                    }
                    if (nTimeout >= 1000)
                    {
                        Console.Error.WriteLine("\nBootloader failed on line {0} of {1}!", nLine, S2MBuf.Length);
                        serPort.Close();
                        uploadState = FirmwareUploadStates.UploadFailed;
                        err = FirmwareErrorCodes.UploadInterrupted;
                        if (fn_Status != null)
                            fn_Status.Invoke(new FirmwareStatusReport(0, 0, uploadState, err, null));
                        return;
                    }
                    nTimeout = 0;
                    // if we're here we got an XOFF/XON pair for good -- clear the receive buffer and go to the next line
                    Array.Clear(recvBuf, 0, recvBuf.Length);
                }
                int percentage = nLine * 100 / S2MBuf.Length;
                // Because nTimeout is reset after the XON wait, this estimate reflects only the
                // XOFF polls of the current line.
                int leftover = nTimeout * (S2MBuf.Length - nLine) / 200; // how long each loop takes (avg)
                if (fn_Status != null)
                    fn_Status.Invoke(new FirmwareStatusReport(percentage, leftover, uploadState, err, null));

                int minutes = leftover / 60;
                int seconds = leftover % 60;
                string timeString = minutes.ToString("0#") + "m " + seconds.ToString("0#") + "s";
                nTimeout = 0;
                Console.Write("\rProgramming: {0}%", percentage);
                Console.Write(" Estimated time remaining: " + timeString + "      ");
                nLine++;
            }
            Console.WriteLine("\nProgramming completed!");
            uploadState = FirmwareUploadStates.UploadComplete;
            err = FirmwareErrorCodes.NoError;
            if (fn_Status != null)
                fn_Status.Invoke(new FirmwareStatusReport(100, 0, uploadState, err, null));
            serPort.Close();
        }

        /// <summary>
        /// Returns the shared dictionary itself, which the next command clears and refills.
        /// </summary>
        public OrderedDictionary GetReceivedData()
        {
            return ReceivedData;
        }

        public CommState GetCommState()
        {
            return commState;
        }

        /// <summary>
        /// Returns only the Build part, the third component, of this assembly's version.
        /// </summary>
        public static int GetDLLVersion()
        {
            Version dllVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return dllVersion.Build;
        }

        /// <summary>
        /// Simulator step every 100 ms. Over-temperature is checked first and shuts high voltage
        /// off. While on, readbacks rise toward the setpoints by at most 10% of the maximum per
        /// tick, but fall to a lower setpoint in one step, with small random noise. Example:
        /// maximum 60 and setpoint 50 from 0 gives 6 per tick, so about 50 after nine ticks.
        /// </summary>
        void simTimer_Tick(object sender, EventArgs e)
        {
            if (simTMRdbk > Config.tmCritical)
            {
                simFaultCode = (byte)FltCode.CriticallyHot;
                simHVOn = false;
            }
                

            if (simHVOn)
            {
                double delta = simKVSetpoint - simKVRdbk;
                if (delta > Config.simMaxKV * 0.1)
                    delta = Config.simMaxKV * 0.1;
                simKVRdbk += delta;
                simKVRdbk += (fairDiceRoll.NextDouble() - 0.5) * 0.0125;

                delta = simMASetpoint - simMARdbk;
                if (delta > Config.simMaxmA * 0.1)
                    delta = Config.simMaxmA * 0.1;
                simMARdbk += delta;
                simMARdbk += (fairDiceRoll.NextDouble() - 0.5) * 0.00125;

                // Temperature rises each tick by the mean of the kV and mA fractions of their
                // maxima. Example: both at half scale add 0.5 per tick, 5 per second.
                delta = (simKVRdbk / Config.simMaxKV + simMARdbk / Config.simMaxmA) / 2.0;
                simTMRdbk += delta;

                // A readback above 90% of the maximum raises a fault and turns high voltage off,
                // so a setpoint above 90% always trips once reached; kV is checked before mA.
                if(simKVRdbk > Config.simMaxKV*0.9)
                {
                    simFaultCode = (byte)FltCode.OverVoltage;
                    simHVOn = false;
                }
                else if (simMARdbk > Config.simMaxmA*0.9)
                {
                    simFaultCode = (byte)FltCode.OverCurrent;
                    simHVOn = false;
                }
                
            }
            else
            {
                // With high voltage off, kV falls about 10 per tick with ±0.5 noise and mA falls
                // 0.2 per tick, both held at 0 or above, while temperature returns to 25 at once.
                if (simKVRdbk > 0.0)
                {
                    simKVRdbk -= 10.0 + fairDiceRoll.NextDouble() - 0.5;
                }
                if (simKVRdbk <= 0.0)
                {
                    simKVRdbk = 0.0;
                }
                if (simMARdbk > 0.0)
                {
                    simMARdbk -= 0.2f;
                }
                if (simMARdbk <= 0.0)
                {
                    simMARdbk = 0.0;
                }
                simTMRdbk = 25.0;
            }
        }

        /// <summary>
        /// Raises PacketSent on the calling thread with the buffer passed by reference into the
        /// event arguments.
        /// </summary>
        private void OnPacketSent(ref byte[] buf, CommResult result, CommState state)
        {
            if (PacketSent != null)
                PacketSent.Invoke(this, new PacketEventArgs(ref buf, result, state));
        }

        /// <summary>
        /// Raises PacketRecv on the calling thread; callers raise it for timeouts and errors as
        /// well as for data.
        /// </summary>
        private void OnPacketRecv(ref byte[] buf, CommResult result, CommState state)
        {
            if (PacketRecv != null)
                PacketRecv.Invoke(this, new PacketEventArgs(ref buf, result, state));
        }

        /// <summary>
        /// Opens a serial port, sends STX "96,," with a checksum and ETX, busy-waits 10 seconds,
        /// then copies up to 64 reply characters into bt_device as integer codes. bt_device must
        /// hold at least 64 entries. Example checksum: the characters sum to 199, so 256 - 199 =
        /// 57, masked 57, with bit 6 set 0x79.
        /// </summary>
        public static void BT_Scan(string portName, int baud, int[] bt_device)
        {
            int nPerLine = 0;
            int nTimeout = 0;
            Stopwatch timer = Stopwatch.StartNew();
            long time;
            Stopwatch timeout = Stopwatch.StartNew();
            FirmwareErrorCodes err = FirmwareErrorCodes.NoError;
            SerialPort serPort = new SerialPort();

            #region Open Serial Port
            try
            {
                serPort = new SerialPort(portName, baud, System.IO.Ports.Parity.None);
                serPort.Open();
                if (serPort.IsOpen)
                {
                    Console.WriteLine("Success!");
                }
                else
                {
                    Console.WriteLine("Failed!");
                    err = FirmwareErrorCodes.PortOpenFail;
                    return;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed! {0}", e.Message);
                err = FirmwareErrorCodes.PortOpenFail;
                return;
            }
            #endregion

            char STX = (char)0x02;
            char ETX = (char)0x03;
            char WAITING = (char)0x00;
            char[] recvBuf = new char[256];

            #region Scan Command

            nPerLine = 0;
            timer.Restart();

            nTimeout = 0;
            recvBuf[0] = STX;
            recvBuf[1] = '9';
            recvBuf[2] = '6';
            recvBuf[3] = ',';
            recvBuf[4] = ',';
            int ckSum = 0;
            for (int i = 1; i < 5; i++)
            {
                ckSum += recvBuf[i];
            }
            ckSum = 256 - ckSum & 0x7F | 0x40;
            recvBuf[5] = (char)ckSum;
            recvBuf[6] = ETX;
            serPort.Write(recvBuf, 0, 7);
            Array.Clear(recvBuf, 0, recvBuf.Length);
            nPerLine = 0;
            time = 0;
            timeout.Restart();
            // A busy loop that re-reads the stopwatch until 10000 ms have passed, without
            // sleeping.
            while (time < 10000)
            {
                timeout.Stop();
                time = timeout.ElapsedMilliseconds;
                timeout.Start();
            }
            // One read with the port's default timeout, taking at most 64 characters; the copy
            // below always moves all 64 slots, zeros included.
            nPerLine = serPort.Read(recvBuf, nPerLine, 64 - nPerLine);
            for (int i = 0; i < 64; i++)
            {
                bt_device[i] = recvBuf[i];
            }

            timeout.Stop();
            timer.Stop();
            time = timer.ElapsedMilliseconds;

            #endregion

            err = FirmwareErrorCodes.NoError;
            serPort.Close();
        }

        /// <summary>
        /// Sends STX "97,", the item number as a raw character code, ",", checksum and ETX, waits
        /// 10 seconds, then reads up to 4 characters. Item 2 is sent as character code 2, not as
        /// the digit '2'.
        /// </summary>
        public static void BT_Open(string portName, int baud, int cbx_item, int[] bt_confirm)
        {
            int nPerLine = 0;
            int nTimeout = 0;
            Stopwatch timer = Stopwatch.StartNew();
            long time;
            Stopwatch timeout = Stopwatch.StartNew();
            FirmwareErrorCodes err = FirmwareErrorCodes.NoError;
            SerialPort serPort = new SerialPort();

            #region Open Serial Port
            try
            {
                serPort = new SerialPort(portName, baud, System.IO.Ports.Parity.None);
                serPort.Open();
                if (serPort.IsOpen)
                {
                    Console.WriteLine("Success!");
                }
                else
                {
                    Console.WriteLine("Failed!");
                    err = FirmwareErrorCodes.PortOpenFail;
                    return;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed! {0}", e.Message);
                err = FirmwareErrorCodes.PortOpenFail;
                return;
            }
            #endregion

            char STX = (char)0x02;
            char ETX = (char)0x03;
            char WAITING = (char)0x00;
            char[] recvBuf = new char[256];

            #region Open Command

            nPerLine = 0;
            timer.Restart();

            nTimeout = 0;
            recvBuf[0] = STX;
            recvBuf[1] = '9';
            recvBuf[2] = '7';
            recvBuf[3] = ',';
            recvBuf[4] = (char)cbx_item;
            recvBuf[5] = ',';
            int ckSum = 0;
            for (int i = 1; i < 6; i++)
            {
                ckSum += recvBuf[i];
            }
            ckSum = 256 - ckSum & 0x7F | 0x40;
            recvBuf[6] = (char)ckSum;
            recvBuf[7] = ETX;

            serPort.Write(recvBuf, 0, 8);
            Array.Clear(recvBuf, 0, recvBuf.Length);
            nPerLine = 0;
            time = 0;
            timeout.Restart();
            while (time < 10000)
            {
                timeout.Stop();
                time = timeout.ElapsedMilliseconds;
                timeout.Start();
            }
            nPerLine = serPort.Read(recvBuf, 0, 4);
            // Only a second reply character of '9' sets bt_confirm[0] to 1; otherwise the array is
            // left unchanged, so callers should preset it to 0.
            if (recvBuf[1] == '9')
            {
                bt_confirm[0] = 1;
            }

            timeout.Stop();
            timer.Stop();
            time = timer.ElapsedMilliseconds;

            #endregion

            err = FirmwareErrorCodes.NoError;
            serPort.Close();
        }

    }
}
