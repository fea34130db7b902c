/*
 * Holds two fixed sizes for USB traffic: a report size and a larger message size.
 */
using System.Timers;
using System.Runtime.CompilerServices;
using System.Windows;

namespace MiriTra
{
    internal static class usbconst
    {
        public const int rpt_size = 64;
        public const int msg_size = 256;
    }
}
