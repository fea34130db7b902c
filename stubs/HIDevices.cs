/*
 * Stand-in for the HIDevices library: lists the attached HID devices with a given vendor and
 * product id. On Linux the kernel names each one under /sys/bus/hid/devices as BUS:VID:PID.N.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace HIDevices
{
    public class HIDevice
    {
        public string Path;

        public static HIDevice[] Enumerate(int vendorId, int productId)
        {
            List<HIDevice> found = new List<HIDevice>();
            string root = "/sys/bus/hid/devices";
            if (!Directory.Exists(root))
                return found.ToArray();
            string ids = string.Format(":{0:X4}:{1:X4}.", vendorId, productId);
            foreach (string dir in Directory.GetDirectories(root))
            {
                if (System.IO.Path.GetFileName(dir).ToUpperInvariant().Contains(ids))
                    found.Add(new HIDevice { Path = dir });
            }
            return found.ToArray();
        }
    }
}
