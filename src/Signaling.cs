/*
 * Talks to a signaling server over hand-written HTTP on TLS connections from ManagedTls. Each Send
 * opens its own connection to POST one JSON message. A background thread started by Start holds a
 * GET stream open and turns its server-sent events into callbacks, which run on that thread.
 * Dispose sets the stop flag and closes the stream connection, which ends the blocking read with
 * an error so the loop can exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace GarteDor.Common
{
    // Client signalisation (WAN) : POST /send + GET /sse en TLS MANAGÉ.
    public sealed class Signaling : IDisposable
    {
        private readonly string _host, _room, _role;
        private readonly int _port;
        private Thread _thread;
        private volatile bool _stop;
        private TlsConn _sse;

        public Action<Dictionary<string, object>> OnMessage;
        public Action OnPeerJoined;
        public Action OnPeerLeft;
        public Action<string> OnLog;

        public Signaling(string host, string room, string role, int port = 443)
        {
            // The room is upper-cased, so a code typed in any case addresses the same room in both
            // requests.
            _host = host; _port = port; _room = room.ToUpperInvariant(); _role = role;
        }

        public void Start()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "sse" };
            _thread.Start();
        }

        public void Send(object msg)
        {
            var body = Encoding.UTF8.GetBytes(Json.Stringify(msg));
            using (var t = ManagedTls.Connect(_host, _port, 15000))
            {
                var sb = new StringBuilder();
                sb.Append("POST /send?room=").Append(_room).Append("&role=").Append(_role).Append(" HTTP/1.1\r\n");
                sb.Append("Host: ").Append(_host).Append("\r\n");
                sb.Append("Content-Type: application/json\r\n");
                sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
                sb.Append("Connection: close\r\n\r\n");
                var hdr = Encoding.ASCII.GetBytes(sb.ToString());
                t.Stream.Write(hdr, 0, hdr.Length);
                t.Stream.Write(body, 0, body.Length);
                t.Stream.Flush();
                // drain la réponse (best effort)
                try { var buf = new byte[512]; t.Stream.Read(buf, 0, buf.Length); } catch { }
            }
        }

        private void Loop()
        {
            // Every end of the event stream, including a normal close by the server, is logged and
            // followed by a 3-second pause before reconnecting, until Dispose sets _stop.
            while (!_stop)
            {
                try { RunSse(); }
                catch (Exception ex) { Log("SSE: " + ex.Message); }
                if (_stop) break;
                Thread.Sleep(3000);
            }
        }

        // GET /sse en BRUT et lecture octet par octet, jusqu'à fermeture.
        private void RunSse()
        {
            // The 600000 ms timeout also limits each read, so a stream that stays silent for ten
            // minutes throws and is reopened by Loop.
            _sse = ManagedTls.Connect(_host, _port, 600000);
            var s = _sse.Stream;
            var req = Encoding.ASCII.GetBytes(
                "GET /sse?room=" + _room + "&role=" + _role + " HTTP/1.1\r\n" +
                "Host: " + _host + "\r\nAccept: text/event-stream\r\nConnection: keep-alive\r\n\r\n");
            s.Write(req, 0, req.Length); s.Flush();

            // en-têtes (le code de statut n'est que journalisé)
            string statusLine = ReadLine(s);
            Log("SSE " + statusLine);
            while (true) { var h = ReadLine(s); if (h == null || h.Length == 0) break; }

            var evName = "message";
            var data = new StringBuilder();
            while (!_stop)
            {
                var line = ReadLine(s);
                if (line == null) throw new IOException("SSE fermé");
                // A blank line ends an event. Its accumulated data is dispatched only if the event
                // had no name or was named "message", and then both the name and the data are
                // reset for the next event.
                if (line.Length == 0)
                {
                    if (data.Length > 0 && evName == "message")
                        Dispatch(data.ToString());
                    evName = "message"; data.Length = 0;
                    continue;
                }
                if (line[0] == ':') continue;
                int c = line.IndexOf(':');
                string f, v;
                if (c < 0) { f = line; v = ""; }
                else { f = line.Substring(0, c); v = line.Substring(c + 1).TrimStart(' '); }
                if (f == "event") evName = v;
                else if (f == "data") { if (data.Length > 0) data.Append('\n'); data.Append(v); }
            }
        }

        private void Dispatch(string jsonData)
        {
            Dictionary<string, object> msg;
            try { msg = Json.Parse(jsonData); } catch { return; }
            var type = Json.Str(msg, "type");
            // Room notifications are consumed here, and only other message types reach OnMessage.
            // Data that fails to parse is dropped silently.
            if (type == "peer_joined") { var a = OnPeerJoined; if (a != null) a(); return; }
            if (type == "peer_left") { var a = OnPeerLeft; if (a != null) a(); return; }
            if (type == "joined") { Log("joined room " + _room + " as " + _role); return; }
            var h = OnMessage;
            if (h != null) h(msg);
        }

        // Lecture d'une ligne (terminée par \n, \r retiré), octet par octet.
        // Renvoie null si fin de flux sans données.
        private static string ReadLine(Stream s)
        {
            var ms = new MemoryStream();
            int b;
            // Reads the stream one byte at a time, so nothing past the line end is consumed and
            // the next call starts at the following line.
            while ((b = s.ReadByte()) != -1)
            {
                if (b == '\n') { var arr = ms.ToArray(); int n = arr.Length; if (n > 0 && arr[n - 1] == '\r') n--; return Encoding.UTF8.GetString(arr, 0, n); }
                ms.WriteByte((byte)b);
            }
            if (ms.Length == 0) return null;
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private void Log(string m)
        {
            var h = OnLog;
            if (h != null) h(m);
        }

        public void Dispose()
        {
            _stop = true;
            try { if (_sse != null) _sse.Dispose(); } catch { }
        }
    }
}
