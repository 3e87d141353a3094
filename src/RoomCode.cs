/*
 * Derives a six-character code that stays the same for one machine across runs. Also builds and
 * parses the "address:port" candidate strings that a peer can try in order to reach this host.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GarteDor.Common
{
    public static class RoomCode
    {
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public static string Stable()
        {
            // If the registry value can't be read, MachineGuid returns the machine name, so the
            // seed becomes "name|name".
            var seed = MachineGuid() + "|" + Environment.MachineName;
            using (var sha = SHA1.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
                var sb = new StringBuilder(6);
                for (int i = 0; i < 6; i++)
                    sb.Append(Alphabet[h[i] & 0x1F]);
                return sb.ToString();
            }
        }

        private static string MachineGuid()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (k != null)
                    {
                        var v = k.GetValue("MachineGuid");
                        if (v != null) return v.ToString();
                    }
                }
            }
            catch { }
            return Environment.MachineName;
        }
    }

    // Énumère les IP IPv4 locales + port local d'écoute.
    public static class Candidates
    {
        public static List<string> Build(int localPort, IPEndPoint publicEp)
        {
            var list = new List<string>();
            if (publicEp != null) list.Add(publicEp.Address + ":" + publicEp.Port); // public en tête
            try
            {
                var host = Dns.GetHostName();
                // A DNS failure is swallowed, which leaves only the public entry, or an empty list
                // when publicEp is null.
                var addrs = Dns.GetHostAddresses(host);
                foreach (var ip in addrs)
                    if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                        list.Add(ip + ":" + localPort);
            }
            catch { }
            return list;
        }

        public static IPEndPoint Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            int i = s.LastIndexOf(':');
            if (i <= 0) return null;
            IPAddress ip;
            if (!IPAddress.TryParse(s.Substring(0, i), out ip)) return null;
            int port;
            if (!int.TryParse(s.Substring(i + 1), out port) || port <= 0) return null;
            return new IPEndPoint(ip, port);
        }
    }
}
