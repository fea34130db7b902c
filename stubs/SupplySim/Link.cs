/*
 * Links for the device stand-ins: a TCP listener on 127.0.0.1, or the device end of a serial
 * pseudo-terminal, and a reader that hands each STX...ETX frame to the device and writes its answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SupplySim
{
    public static class Link
    {
        public static void Tcp(int port, string device, Action<Stream, Stream> session)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine(device + " stand-in on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => { using (client) session(client.GetStream(), client.GetStream()); }) { IsBackground = true }.Start();
            }
        }

        public static void Serial(string path, string device, Action<Stream, Stream> session)
        {
            Console.WriteLine(device + " stand-in on " + path);
            // One stream each way: a read-write FileStream would write its unread read-ahead back out.
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
            using (FileStream output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                session(input, output);
        }

        public static void Frames(Stream input, Stream output, Func<byte[], byte[]> answer)
        {
            List<byte> frame = new List<byte>();
            int b;
            try
            {
                while ((b = input.ReadByte()) >= 0)
                {
                    if (b == Supply.STX)
                        frame.Clear();
                    frame.Add((byte)b);
                    if (b == Supply.ETX && frame[0] == Supply.STX)
                    {
                        byte[] reply = answer(frame.ToArray());
                        if (reply != null)
                        {
                            output.Write(reply, 0, reply.Length);
                            output.Flush();
                        }
                        frame.Clear();
                    }
                }
            }
            catch (IOException) { }
        }
    }
}
