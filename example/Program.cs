/*
 * Prints a room code, learns this machine's public UDP endpoint over STUN, then builds and prints
 * its connection candidates. With three more arguments it also joins a signaling room, logs its
 * events and sends the candidate list until Enter is pressed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using GarteDor.Common;

namespace Example
{
    // Exemple d'appelant : code de salle, candidat public (STUN), candidats, signalisation.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe <stun-host> <stun-port> [<signaling-host> <room> <role>]");
                return 1;
            }
            // Port 0 lets the system choose the port, and STUN runs on this same socket, so the
            // public mapping it learns belongs to the port handed to Candidates.Build.
            using (var udp = new UdpClient(0))
            {
                Console.WriteLine("room " + RoomCode.Stable());
                var pub = Stun.Query(udp, args[0], int.Parse(args[1]));
                Console.WriteLine("public " + (pub == null ? "none" : pub.Address + ":" + pub.Port));
                var list = Candidates.Build(((IPEndPoint)udp.Client.LocalEndPoint).Port, pub);
                foreach (var c in list) Console.WriteLine(c);
                // With three or four arguments the program stops here, after printing, with
                // success.
                if (args.Length < 5) return 0;

                using (var sig = new Signaling(args[2], args[3], args[4]))
                {
                    sig.OnLog = Console.WriteLine;
                    sig.OnPeerJoined = () => Console.WriteLine("peer joined");
                    sig.OnPeerLeft = () => Console.WriteLine("peer left");
                    sig.OnMessage = m => Console.WriteLine(Json.Stringify(m));
                    sig.Start();
                    // A failed send is only printed, and ReadLine then keeps the signaling session
                    // open until Enter.
                    try { sig.Send(new { type = "candidates", list = list }); }
                    catch (Exception ex) { Console.WriteLine("send: " + ex.GetBaseException().Message); }
                    Console.ReadLine();
                }
            }
            return 0;
        }
    }
}
