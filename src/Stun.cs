/*
 * Sends one STUN Binding Request from the caller's UDP socket and extracts the mapped public
 * address from the reply. Any failure, including DNS, the send or a timeout, yields null rather
 * than an exception.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace GarteDor.Common
{
    // STUN minimal : découvre VOTRE candidat public (même socket UDP que la
    // session, pour que le NAT mappe le même port).
    public static class Stun
    {
        public static IPEndPoint Query(UdpClient udp, string server = "stun.l.google.com", int port = 19302, int timeoutMs = 3000)
        {
            try
            {
                var addrs = Dns.GetHostAddresses(server);
                IPEndPoint target = null;
                foreach (var a in addrs)
                    if (a.AddressFamily == AddressFamily.InterNetwork) { target = new IPEndPoint(a, port); break; }
                if (target == null) return null;

                var req = new byte[20];
                req[0] = 0x00; req[1] = 0x01; // Binding Request
                req[2] = 0; req[3] = 0;
                req[4] = 0x21; req[5] = 0x12; req[6] = 0xA4; req[7] = 0x42; // magic cookie
                var rnd = new Random(Environment.TickCount ^ udp.Client.LocalEndPoint.GetHashCode());
                for (int i = 8; i < 20; i++) req[i] = (byte)rnd.Next(256); // txid
                udp.Send(req, req.Length, target);

                // The timeout is set on the caller's socket and stays in effect after Query
                // returns.
                udp.Client.ReceiveTimeout = timeoutMs;
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var r = udp.Receive(ref remote);
                return ParseMappedAddress(r);
            }
            catch { return null; }
        }

        private static IPEndPoint ParseMappedAddress(byte[] r)
        {
            if (r == null || r.Length < 20) return null;
            // The header's length field bounds the attribute walk; each attribute is a 4-byte
            // type/length header followed by its value.
            int msgLen = (r[2] << 8) | r[3];
            int p = 20;
            int end = Math.Min(r.Length, 20 + msgLen);
            while (p + 4 <= end)
            {
                int type = (r[p] << 8) | r[p + 1];
                int len = (r[p + 2] << 8) | r[p + 3];
                int v = p + 4;
                if (v + len > r.Length) break;
                if (type == 0x0020 || type == 0x0001) // XOR-MAPPED / MAPPED
                {
                    // Value byte 1 is the address family, where 0x01 means IPv4; bytes 2–3 carry
                    // the port and bytes 4–7 the address.
                    if (len >= 8 && r[v + 1] == 0x01) // IPv4
                    {
                        int port = (r[v + 2] << 8) | r[v + 3];
                        var ip = new byte[4];
                        Array.Copy(r, v + 4, ip, 0, 4);
                        if (type == 0x0020)
                        {
                            // XOR-MAPPED values are masked with the magic cookie: the port with
                            // its top 16 bits, the address with all four bytes.
                            port ^= 0x2112;
                            ip[0] ^= 0x21; ip[1] ^= 0x12; ip[2] ^= 0xA4; ip[3] ^= 0x42;
                        }
                        return new IPEndPoint(new IPAddress(ip), port);
                    }
                }
                // Values are padded to a 4-byte boundary, so a 5-byte value advances p by 4 + 8;
                // the first matching attribute of either type wins.
                p = v + len + (len % 4 == 0 ? 0 : 4 - (len % 4));
            }
            return null;
        }
    }
}
