/*
 * xUnit tests for the shared library: input-event wire encoding, JSON helpers, room codes,
 * candidate building and parsing, a STUN query against a coturn process started locally, and
 * signaling's refusal of a TLS server whose certificate is self-signed. FreeUdpPort and SelfSigned
 * supply a loopback port and a throwaway certificate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using GarteDor.Common;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Tests
{
    public class JobTests
    {
        [Fact]
        public void InputEventRoundTripsAndRefusesShortBuffers()
        {
            var e = new InputEvent { Kind = InputKind.Wheel, X = 1920, Y = 1080, Aux = -120 };
            var wire = e.Encode();
            InputEvent d;
            // The encoded event is seven bytes, so the six-byte buffer below is one byte short and
            // must be refused, as must null.
            Assert.Equal(7, wire.Length);
            Assert.True(InputEvent.TryDecode(wire, out d));
            Assert.Equal(e, d);
            Assert.False(InputEvent.TryDecode(null, out d));
            Assert.False(InputEvent.TryDecode(new byte[6], out d));
        }

        [Fact]
        public void JsonRoundTripsAndReadsFieldsWithDefaults()
        {
            var d = Json.Parse(Json.Stringify(new { type = "offer", n = 42 }));
            Assert.Equal("offer", Json.Str(d, "type"));
            Assert.Equal(42, Json.Int(d, "n"));
            Assert.Empty(Json.Parse(null));
            Assert.Empty(Json.Parse(""));
            // Null, empty text and a top-level array all give an empty result rather than an
            // exception.
            Assert.Empty(Json.Parse("[1,2]"));
            Assert.Null(Json.Str(d, "missing"));
            Assert.Equal(-1, Json.Int(d, "missing", -1));
            // Int returns the default both for a missing key and for a key whose value is a
            // string.
            Assert.Equal(-1, Json.Int(d, "type", -1));
        }

        [Fact]
        public void RoomCodeIsSixStableCharacters()
        {
            var code = RoomCode.Stable();
            // The character class leaves out I, O, 0 and 1, and the second call must give the same
            // code.
            Assert.Matches("^[A-HJ-NP-Z2-9]{6}$", code);
            Assert.Equal(code, RoomCode.Stable());
        }

        [Fact]
        public void CandidatesPutPublicFirstAndParseIpPort()
        {
            // The public endpoint comes first; every later entry must be a non-loopback local
            // address with port 5000.
            var list = Candidates.Build(5000, new IPEndPoint(IPAddress.Parse("203.0.113.7"), 40000));
            Assert.Equal("203.0.113.7:40000", list[0]);
            foreach (var c in list.Skip(1))
            {
                Assert.EndsWith(":5000", c);
                Assert.False(IPAddress.IsLoopback(Candidates.Parse(c).Address));
            }
            Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.2"), 5000), Candidates.Parse("10.0.0.2:5000"));
            // Rejected inputs: empty text, no port, a non-IP host, port zero and a non-numeric
            // port.
            foreach (var bad in new[] { "", "10.0.0.2", "nope:5000", "10.0.0.2:0", "10.0.0.2:x" })
                Assert.Null(Candidates.Parse(bad));
        }

        [Fact]
        public void StunQueryLearnsTheMappedEndpointFromCoturn()
        {
            int port = FreeUdpPort();
            // coturn runs STUN-only on loopback at the chosen port, with no command-line
            // interface.
            var psi = new ProcessStartInfo("turnserver", "-n --stun-only --no-cli --listening-ip=127.0.0.1 --listening-port=" + port)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var server = Process.Start(psi))
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                try
                {
                    IPEndPoint ep = null;
                    // Polls up to 50 times, sleeping 100 ms between 500 ms queries, so the server
                    // has time to start; the loop ends at the first answer.
                    for (int i = 0; i < 50 && ep == null; i++, Thread.Sleep(100))
                        ep = Stun.Query(udp, "127.0.0.1", port, 500);
                    // Over loopback there is no NAT, so the mapped endpoint must equal the
                    // socket's own local endpoint.
                    Assert.Equal(udp.Client.LocalEndPoint, ep);
                }
                finally { server.Kill(); }
            }
            // Nothing listens on a freshly freed port, so the 300 ms query must return null
            // instead of throwing.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                Assert.Null(Stun.Query(udp, "127.0.0.1", FreeUdpPort(), 300));
        }

        [Fact]
        public void SignalingRefusesACertificateOutsideThePinnedRoot()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var cert = SelfSigned();
            // Background server thread: it completes a TLS 1.2 handshake with the self-signed
            // certificate, ignores handshake errors, and exits once Stop makes AcceptTcpClient
            // throw.
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = listener.AcceptTcpClient(); } catch { return; }
                    try { using (var ssl = new SslStream(c.GetStream())) ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false); }
                    catch { }
                    c.Close();
                }
            }) { IsBackground = true }.Start();
            var sig = new Signaling("localhost", "abc123", "host", ((IPEndPoint)listener.LocalEndpoint).Port);
            try
            {
                var ex = Assert.ThrowsAny<Exception>(() => sig.Send(new { type = "ping" }));
                bool refused = false;
                // The refusal may be wrapped, so the whole InnerException chain is searched for
                // the library's exact message.
                for (var e = ex; e != null; e = e.InnerException) refused |= e.Message == "TLS: racine non fiable";
                Assert.True(refused, ex.ToString());

                var logged = new ManualResetEvent(false);
                // After Start, a connection failure must surface through OnLog with the "SSE: "
                // prefix within ten seconds.
                sig.OnLog = m => { if (m.StartsWith("SSE: ")) logged.Set(); };
                sig.Start();
                Assert.True(logged.WaitOne(10000));
            }
            finally { sig.Dispose(); listener.Stop(); }
        }

        private static int FreeUdpPort()
        {
            // Binding to port 0 and releasing the socket yields a port number that was free a
            // moment ago.
            using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        private static X509Certificate2 SelfSigned()
        {
            // Builds an RSA 2048 certificate for CN=localhost, valid from a day ago to a day
            // ahead, whose issuer is itself and so lies outside any pinned root.
            var kg = new RsaKeyPairGenerator();
            kg.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var keys = kg.GenerateKeyPair();
            var name = new X509Name("CN=localhost");
            var g = new X509V3CertificateGenerator();
            g.SetSerialNumber(BigInteger.One);
            g.SetIssuerDN(name);
            g.SetSubjectDN(name);
            g.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            g.SetNotAfter(DateTime.UtcNow.AddDays(1));
            g.SetPublicKey(keys.Public);
            var c = g.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));
            // The key and certificate go through a password-protected PKCS#12 blob so that the
            // loaded X509Certificate2 carries the private key that AuthenticateAsServer needs.
            var store = new Pkcs12Store();
            store.SetKeyEntry("k", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(c) });
            var ms = new MemoryStream();
            store.Save(ms, "pw".ToCharArray(), new SecureRandom());
            return new X509Certificate2(ms.ToArray(), "pw");
        }
    }
}
