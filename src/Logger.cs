/*
 * Writes timestamped lines to one of three log files chosen by number. Each file opens on first
 * use, and its writer stays in a static field for the rest of the process.
 */
using System;
using System.IO;

namespace MiriTra
{
    public class Logger
    {
        public const int ErrLog = 0x0;
        public const int GenLog = 0x1;
        public const int PsuLog = 0x2;

        static StreamWriter error;
        static StreamWriter general;
        static StreamWriter supply;

        /// <summary>
        /// A log number other than the three constants writes nothing. The paths are relative to
        /// the current working directory.
        /// </summary>
        public static void Write(int log, String entry)
        {
            switch (log)
            {
                case ErrLog:
                    if (error == null)
                    {
                        // Only the error log appends to an existing file. The general and supply
                        // writers use the overwrite constructor, so each run starts them empty.
                        error = new StreamWriter(".\\error.log", true);
                        // AutoFlush sends each line to disk as it is written, so entries survive a
                        // crash.
                        error.AutoFlush = true;
                        error.WriteLine("Log opened at " + DateTime.Now.ToString());
                    }
                    error.WriteLine("[" + DateTime.Now.ToString() + "] " + entry);
                    break;
                case GenLog:
                    if (general == null)
                    {
                        general = new StreamWriter(".\\general.log");
                        general.AutoFlush = true;
                        general.WriteLine("Log opened at " + DateTime.Now.ToString());
                    }
                    general.WriteLine("[" + DateTime.Now.ToString() + "] " + entry);
                    break;
                case PsuLog:
                    if (supply == null)
                    {
                        supply = new StreamWriter(".\\supply.log");
                        supply.AutoFlush = true;
                        supply.WriteLine("Log opened at " + DateTime.Now.ToString());
                    }
                    supply.WriteLine("[" + DateTime.Now.ToString() + "] " + entry);
                    break;
            }
        }
    }
}
