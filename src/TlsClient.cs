/*
 * Opens a TCP connection with a timeout, runs a BouncyCastle TLS handshake over it, and returns
 * the decrypted stream inside a TlsConn that owns both layers. The handshake sends SNI, offers a
 * fixed set of RSA-authenticated AES suites and checks the server certificate itself. Each
 * certificate must be signed by the next one, the last by the embedded root, all must be in date,
 * and the leaf must name the host. Any failed check throws out of Connect and nothing is returned.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace GarteDor.Common
{
    // Connexion TLS managée : valide manuellement contre une racine BUNDLÉE
    // (ISRG Root X1) avec chaîne + date + hostname.
    public sealed class TlsConn : IDisposable
    {
        /// <summary>
        /// Connect fills these in order. Stream is the decrypted application stream that callers
        /// use, and it stays null until the handshake succeeds.
        /// </summary>
        public TcpClient Tcp;
        public TlsClientProtocol Proto;
        public Stream Stream;

        public void Dispose()
        {
            // Closes the TLS layer before the socket and swallows errors from each; the null
            // checks let Dispose run on a half-built connection.
            try { if (Proto != null) Proto.Close(); } catch { }
            try { if (Tcp != null) Tcp.Close(); } catch { }
        }
    }

    public static class ManagedTls
    {
        public static TlsConn Connect(string host, int port, int timeoutMs)
        {
            var c = new TlsConn();
            c.Tcp = new TcpClient();
            c.Tcp.SendTimeout = timeoutMs;
            c.Tcp.ReceiveTimeout = timeoutMs;
            // The connect is started asynchronously so the wait can be bounded; on timeout the
            // client is closed and an IOException is thrown.
            var ar = c.Tcp.BeginConnect(host, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
            {
                c.Dispose();
                throw new IOException("connect timeout " + host);
            }
            c.Tcp.EndConnect(ar);
            var ns = c.Tcp.GetStream();
            // The same timeout limits each read and write on the stream, so a long timeout
            // (Signaling passes ten minutes) keeps idle streams open.
            ns.ReadTimeout = timeoutMs;
            ns.WriteTimeout = timeoutMs;
            c.Proto = new TlsClientProtocol(ns, new SecureRandom());
            c.Proto.Connect(new SniTlsClient(host)); // valide ou jette
            c.Stream = c.Proto.Stream;
            return c;
        }

        private sealed class SniTlsClient : DefaultTlsClient
        {
            private readonly string _host;
            public SniTlsClient(string host) { _host = host; }

            public override int[] GetCipherSuites()
            {
                // Every suite authenticates the server with RSA, so a server that offers only an
                // ECDSA certificate cannot complete the handshake.
                return new int[] {
                    CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384, CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256,
                    CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384, CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256,
                    CipherSuite.TLS_RSA_WITH_AES_256_GCM_SHA384, CipherSuite.TLS_RSA_WITH_AES_128_GCM_SHA256
                };
            }

            public override IDictionary GetClientExtensions()
            {
                // The base extensions are kept, and the server name is added so the server can
                // pick the certificate for _host.
                IDictionary ext = base.GetClientExtensions() ?? new Hashtable();
                var names = new ArrayList();
                names.Add(new ServerName(NameType.host_name, _host));
                TlsExtensionsUtilities.AddServerNameExtension(ext, new ServerNameList(names));
                return ext;
            }

            public override TlsAuthentication GetAuthentication()
            {
                return new PinnedAuth(_host);
            }
        }

        private sealed class PinnedAuth : TlsAuthentication
        {
            // ISRG Root X1 (DER, base64), racine unique acceptée.
            private const string RootX1B64 =
                "MIIFazCCA1OgAwIBAgIRAIIQz7DSQONZRGPgu2OCiwAwDQYJKoZIhvcN" +
                "AQELBQAwTzELMAkGA1UEBhMCVVMxKTAnBgNVBAoTIEludGVybmV0IFNl" +
                "Y3VyaXR5IFJlc2VhcmNoIEdyb3VwMRUwEwYDVQQDEwxJU1JHIFJvb3Qg" +
                "WDEwHhcNMTUwNjA0MTEwNDM4WhcNMzUwNjA0MTEwNDM4WjBPMQswCQYD" +
                "VQQGEwJVUzEpMCcGA1UEChMgSW50ZXJuZXQgU2VjdXJpdHkgUmVzZWFy" +
                "Y2ggR3JvdXAxFTATBgNVBAMTDElTUkcgUm9vdCBYMTCCAiIwDQYJKoZI" +
                "hvcNAQEBBQADggIPADCCAgoCggIBAK3oJHP0FDfzm54rVygch77ct984" +
                "kIxuPOZXoHj3dcKi/vVqbvYATyjb3miGbESTtrFj/RQSa78f0uoxmyF+" +
                "0TM8ukj13Xnfs7j/EvEhmkvBioZxaUpmZmyPfjxwv60pIgbz5MDmgK7i" +
                "S4+3mX6UA5/TR5d8mUgjU+g4rk8Kb4Mu0UlXjIB0ttov0DiNewNwIRt1" +
                "8jA8+o+u3dpjq+sWT8KOEUt+zwvo/7V3LvSye0rgTBIlDHCNAymg4VMk" +
                "7BPZ7hm/ELNKjD+Jo2FR3qyHB5T0Y3HsLuJvW5iB4YlcNHlsdu87kGJ5" +
                "5tukmi8mxdAQ4Q7e2RCOFvu396j3x+UCB5iPNgiV5+I3lg02dZ77DnKx" +
                "HZu8A/lJBdiB3QW0KtZB6awBdpUKD9jf1b0SHzUvKBds0pjBqAlkd25H" +
                "N7rOrFleaJ1/ctaJxQZBKT5ZPt0m9STJEadao0xAH0ahmbWnOlFuhjuef" +
                "XKnEgV4We0+UXgVCwOPjdAvBbI+e0ocS3MFEvzG6uBQE3xDk3SzynTnj" +
                "h8BCNAw1FtxNrQHusEwMFxIt4I7mKZ9YIqioymCzLq9gwQbooMDQaHWB" +
                "fEbwrbwqHyGO0aoSCqI3Haadr8faqU9GY/rOPNk3sgrDQoo//fb4hVC1" +
                "CLQJ13hef4Y53CIrU7m2Ys6xt0nUW7/vGT1M0NPAgMBAAGjQjBAMA4GA1Ud" +
                "DwEB/wQEAwIBBjAPBgNVHRMBAf8EBTADAQH/MB0GA1UdDgQWBBR5tFnme7bl" +
                "5AFzgAiIyBpY9umbbjANBgkqhkiG9w0BAQsFAAOCAgEAVR9YqbyyqFDQDLHY" +
                "GmkgJykIrGF1XIpu+ILlaS/V9lZLubhzEFnTIZd+50xx+7LSYK05qAvqFyFW" +
                "hfFQDlnrzuBZ6brJFe+GnY+EgPbk6ZGQ3BebYhtF8GaV0nxvwuo77x/Py9a" +
                "uJ/GpsMiu/X1+mvoiBOv/2X/qkSsisRcOj/KKNFtY2PwByVS5uCbMiogziUw" +
                "thDyC3+6WVwW6LLv3xLfHTjuCvjHIInNzktHCgKQ5ORAzI4JMPJ+GslWYHb4" +
                "phowim57iaztXOoJwTdwJx4nLCgdNbOhdjsnvzqvHu7UrTkXWStAmzOVyygh" +
                "qpZXjFaH3pO3JLF+l+/+sKAIuvtd7u+Nxe5AW0wdeRlN8NwdCjNPElpzVmbU" +
                "q4JUagEiuTDkHzsxHpFKVK7q4+63SM1N95R1NbdWhscdCb+ZAJzVcoyi3B43" +
                "njTOQ5yOf+1CceWxG1bQVs5ZufpsMljq4Ui0/1lvh+wjChP4kqKOJ2qxq4Rg" +
                "qsahDYVvTH9w7jXbyLeiNdd8XM2w9U/t7y0Ff/9yi0GE44Za4rF2LN9d11TP" +
                "AmRGunUHBcnWEvgJBQl9nJEiU0Zsnvgc/ubhPgXRR4Xq37Z0j4r7g1SgEEzw" +
                "xA57demyPxgcYxn/eR44/KJ4EBs+lVDR3veyJm+kXQ99b21/+jh5Xos1AnX5" +
                "iItreGCc=";

            private readonly string _host;
            public PinnedAuth(string host) { _host = host; }

            /// <summary>
            /// No client certificate is offered, so a server that requests one receives none.
            /// </summary>
            public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest) { return null; }

            public void NotifyServerCertificate(Certificate serverCertificate)
            {
                var p = new X509CertificateParser();
                var root = p.ReadCertificate(Convert.FromBase64String(RootX1B64));
                var list = serverCertificate.GetCertificateList();
                // The list is in the order the server sent it, and chain[0] is treated as the leaf
                // for the hostname check.
                if (list == null || list.Length == 0) throw new Exception("TLS: aucun certificat serveur");
                var chain = new X509Certificate[list.Length];
                for (int i = 0; i < list.Length; i++)
                    chain[i] = p.ReadCertificate(list[i].GetDerEncoded());

                var now = DateTime.UtcNow;
                for (int i = 0; i < chain.Length; i++)
                {
                    // CheckValidity throws if now falls outside the certificate's validity period.
                    chain[i].CheckValidity(now);
                    AsymmetricKeyParameter issuerKey;
                    if (i + 1 < chain.Length)
                    {
                        if (!chain[i].IssuerDN.Equivalent(chain[i + 1].SubjectDN, true))
                            throw new Exception("TLS: chaîne incohérente");
                        // l'émetteur doit être une CA dont la longueur de chemin couvre les i intermédiaires sous elle
                        if (chain[i + 1].GetBasicConstraints() < i)
                            throw new Exception("TLS: émetteur non CA");
                        issuerKey = chain[i + 1].GetPublicKey();
                    }
                    else
                    {
                        // The last certificate sent must be issued by the bundled root, matched by
                        // name. If the server sends the root itself, it matches as self-issued and
                        // is verified with the root's key.
                        if (!chain[i].IssuerDN.Equivalent(root.SubjectDN, true))
                            throw new Exception("TLS: racine non fiable");
                        issuerKey = root.GetPublicKey();
                    }
                    // Verify throws when the signature does not check against the issuer's key,
                    // which ends the handshake.
                    chain[i].Verify(issuerKey);
                }
                root.CheckValidity(now);

                if (!HostMatches(chain[0], _host))
                    throw new Exception("TLS: hostname non couvert (" + _host + ")");
            }

            private static bool HostMatches(X509Certificate leaf, string host)
            {
                host = host.ToLowerInvariant();
                // Only the DNS entries among the subject alternative names are checked. The
                // subject common name is never consulted, so a leaf without DNS names always
                // fails.
                var san = leaf.GetSubjectAlternativeNames();
                if (san != null)
                {
                    foreach (IList entry in san)
                    {
                        if (entry == null || entry.Count < 2) continue;
                        if (Convert.ToInt32(entry[0]) != GeneralName.DnsName) continue;
                        var d = entry[1] as string;
                        if (d != null && WildMatch(d.ToLowerInvariant(), host)) return true;
                    }
                }
                return false;
            }

            private static bool WildMatch(string pattern, string host)
            {
                if (pattern == host) return true;
                // A wildcard covers exactly one leftmost label: "*.example.com" matches
                // "a.example.com" but not "a.b.example.com" (suffix ".b.example.com") nor
                // "example.com" (suffix ".com").
                if (pattern.StartsWith("*."))
                {
                    var suffix = pattern.Substring(1); // ".example.com"
                    var dot = host.IndexOf('.');
                    // dot > 0 rejects hosts that start with a dot.
                    return dot > 0 && host.Substring(dot) == suffix;
                }
                return false;
            }
        }
    }
}
