// Stand-in for a networked power instrument (a device): it only answers the finder's mDNS query
// for the LXI service, with a reply built from its arguments.
// Usage: RpsInstrument.exe <model> <serial> <firmware> <ipv4>
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RpsInstrument
{
    static class Program
    {
        // The question name _lxi._tcp.local as DNS labels.
        private static readonly byte[] LxiName = { 4, 0x5f, 0x6c, 0x78, 0x69, 4, 0x5f, 0x74, 0x63, 0x70, 5, 0x6c, 0x6f, 0x63, 0x61, 0x6c, 0 };

        static void Main(string[] args)
        {
            byte[] text = Encoding.ASCII.GetBytes("Model=" + args[0] + "SerialNumber=" + args[1] + "FirmwareVersion=" + args[2]);
            List<byte> reply = new List<byte> { 0, 0, 0x84, 0, 0, 0, 0, 2, 0, 0, 0, 0 };
            // TXT record for the service with the instrument's identity.
            reply.AddRange(LxiName);
            reply.AddRange(new byte[] { 0, 16, 0, 1, 0, 0, 0, 120, 0, (byte)(text.Length + 1), (byte)text.Length });
            reply.AddRange(text);
            // A record with the instrument's address, the name pointing back to the first one.
            reply.AddRange(new byte[] { 0xc0, 12, 0, 1, 0, 1, 0, 0, 0, 120, 0, 4 });
            reply.AddRange(IPAddress.Parse(args[3]).GetAddressBytes());

            string lxiQuery = Encoding.ASCII.GetString(LxiName);
            using (UdpClient udp = new UdpClient(5353))
            {
                while (true)
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] packet = udp.Receive(ref sender);
                    if (Encoding.ASCII.GetString(packet).Contains(lxiQuery))
                    {
                        udp.Send(reply.ToArray(), reply.Count, sender);
                    }
                }
            }
        }
    }
}
