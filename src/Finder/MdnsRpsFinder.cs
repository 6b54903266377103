using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace cytelio.Finder
{
    /// <summary>
    /// Finds instruments by sending a fixed query to the broadcast address of every active Ethernet
    /// IPv4 subnet, then collecting the addresses carried in replies that match.
    /// </summary>
    internal class MdnsRpsFinder
    {
        // These values are sent via broadcast to find mDNS devices.
        private const int MDNS_PORT = 5353;

        private readonly byte[] requestDataLxi = 
            new byte[] {
                0x00, 0x00, 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x04, 0x5f, 0x6c, 0x78, 0x69, 0x04, 0x5f, 0x74, 0x63, 0x70,
                0x05, 0x6c, 0x6f, 0x63, 0x61, 0x6c, 0x00, 0x00, 0x0c, 0x00, 0x01
                };

        /// <summary>
        /// Adds one address per matching reply, so a device that answers on two subnets or answers
        /// twice appears more than once. The list is empty when no interface qualifies or nothing
        /// answers.
        /// </summary>
        public IList<IPAddress> FindMdnsLxiDevices()
        {
            IList<IPAddress> instrumentAddresses = new List<IPAddress>();

            IList<IPEndPoint> broadcastEndPoints = this.GetAllBroadcastEndpoints();

            for (int i = 0; i < broadcastEndPoints.Count; i++)
            {
                IList<byte[]> response = this.SendBroadcast(broadcastEndPoints[i], MDNS_PORT);

                for (int j = 0; j < response.Count; j++)
                {
                    IPAddress ip = this.ParseResponseData(response[j]);

                    if (ip != null)
                    {
                        instrumentAddresses.Add(ip);
                    }
                }
            }

            return instrumentAddresses;
        }

        /// <summary>
        /// Returns null when the reply is null, lacks the model and serial pattern, or yields no
        /// parsable address.
        /// </summary>
        private IPAddress ParseResponseData(byte[] response)
        {
            // The device always responds with a string that contains model, version, serial and other stuff.
            // The model is the first 7 characters in the device name, i.e. RP7978A, RP7979A.

            string ipAddressAsString = "";
            IPAddress ip = null;

            Regex regex = new Regex("Model=(RP7978A|RP7979A)SerialNumber=MY[0-9]+FirmwareVersion=");

            // Find the data of the LXI device and just to regexp so far for safety against other accidentally messages.
            if (response != null && regex.IsMatch(System.Text.Encoding.ASCII.GetString(response)))
            {
                // Takes the four bytes that end at the last non-zero byte. For example, a reply
                // ending C0 A8 01 0A gives 192.168.1.10. Each byte is written as a decimal number,
                // so every part stays within 0-255.
                for (int i = response.Length - 1; i >= 0;i--)
                {
                    // Find the first non-zero character from the end of the array.
                    // At least three bytes need to be in front to form an IP address.
                    if (response[i] > 0 && i >= 3)
                    {
                        ipAddressAsString = string.Format("{0}.{1}.{2}.{3}", 
                            response[i - 3], response[i - 2], response[i - 1], response[i]);
                        break;
                    }
                }

                // Try to convert the IP address.
                try
                {
                    // If no byte qualified, the string cannot be parsed and null is returned.
                    ip = IPAddress.Parse(ipAddressAsString);
                }
                catch (FormatException)
                {
                    ip = null;
                }
            }

            return ip;
        }

        /// <summary>
        /// Send a broadcast to find all MDNS services.
        /// </summary>
        private IList<byte[]> SendBroadcast(IPEndPoint broadcastAddress, int port)
        {
            IList<byte[]> response = new List<byte[]>();

            // Each Receive overwrites this with the sender of that datagram.
            IPEndPoint localEp = new IPEndPoint(IPAddress.Any, 0);
            using (UdpClient client = new UdpClient())
            {
                client.EnableBroadcast = true;
                // Each Receive waits at most 1000 ms. Collecting ends at the first wait that gets
                // no datagram, so the total time grows with the number of replies.
                client.Client.ReceiveTimeout = 1000;

                // Sent from an ephemeral local port to port 5353 on the broadcast address, so
                // replies arrive on that ephemeral port.
                client.Send(requestDataLxi, requestDataLxi.Length, broadcastAddress);

                bool received = false;
                // Any SocketException, whether a timeout or not, ends the loop, and the replies
                // already collected are kept.
                do
                {
                    try
                    {
                        byte[] ret = client.Receive(ref localEp);
                        received = true;
                        response.Add(ret);
                    }
                    catch (SocketException)
                    {
                        received = false;
                    }
                }
                while (received);

                client.Close();
            }

            return response;
        }
            
        /// <summary>
        /// Returns a collection of all broadcast endpoints in the current subnet on each interface.
        /// Send broadcasts only when network is up and it's an Ethernet connection.
        /// </summary>
        IList<IPEndPoint> GetAllBroadcastEndpoints()
        {
            IList<IPEndPoint> broadcastScans = new List<IPEndPoint>();

            NetworkInterface[] nic = NetworkInterface.GetAllNetworkInterfaces();

            IList<NetworkInterface> upAndAdapter = new List<NetworkInterface>();
            foreach (NetworkInterface n in nic)
            {
                // Only interfaces that are up and of Ethernet type are used, so wireless and
                // loopback interfaces are skipped.
                if (n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    upAndAdapter.Add(n);
                }
            }

            for (int i = 0; i < upAndAdapter.Count; i++)
            {
                // Only IPv4 addresses are used, since IPv6 has no broadcast address.
                foreach (IPAddress broadcast in upAndAdapter[i].GetIPProperties().UnicastAddresses.Where(m => m.Address.AddressFamily == AddressFamily.InterNetwork).Select(m => this.GetBroadcastAddress(m)))
                {
                    if (broadcast != null)
                    {
                        broadcastScans.Add(new IPEndPoint(broadcast, MDNS_PORT));
                    }
                }
            }

            return broadcastScans;
        }

        // http://stackoverflow.com/questions/7700464/how-do-i-calculate-ip-broadcast-address-using-net-easily?lq=1
        private IPAddress GetBroadcastAddress(UnicastIPAddressInformation addr)
        {
            IPAddress broadcastAddr = new IPAddress(0);

            if (addr != null)
            {
                // A broadcast address cannot be derived without a mask, so null is returned and
                // the caller skips it.
                if (addr.IPv4Mask == null)
                {
                    return null;
                }

                byte[] broadcast = null;
                byte[] ip = addr.Address.GetAddressBytes();
                byte[] subnet = addr.IPv4Mask.GetAddressBytes();

                if (ip.Length == subnet.Length)
                {
                    broadcast = new byte[ip.Length];

                    for (int i = 0; i < broadcast.Length; i++)
                    {
                        broadcast[i] = (byte)(ip[i] | (subnet[i] ^ 255));
                    }
                }

                if (broadcast != null)
                {
                    broadcastAddr = new IPAddress(broadcast);
                }
            }

            return broadcastAddr;
        }
    }
}
