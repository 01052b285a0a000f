// The https port of the online-service stand-in. The dashboard sends a password only to an https
// address, so this port takes TLS with a development certificate for localhost and relays the
// plain bytes to the stand-in's http port. The certificate is made once with the openssl tool and
// kept in the user's application data; like a development certificate, it is trusted for this
// user only, in Mono's store of trusted roots.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace OnlineService
{
    internal static class Tls
    {
        public static TcpListener Start(int tlsPort, int port)
        {
            var certificate = DevelopmentCertificate();
            var listener = new TcpListener(IPAddress.Loopback, tlsPort);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    Task.Run(() => Relay(client, certificate, port));
                }
            }) { IsBackground = true, Name = "https " + tlsPort }.Start();
            return listener;
        }

        private static void Relay(TcpClient client, X509Certificate2 certificate, int port)
        {
            try
            {
                using (client)
                using (var tls = new SslStream(client.GetStream()))
                using (var plain = new TcpClient("localhost", port))
                {
                    tls.AuthenticateAsServer(certificate);
                    var stream = plain.GetStream();
                    Task.WaitAny(tls.CopyToAsync(stream), stream.CopyToAsync(tls));
                }
            }
            catch (Exception)
            {
                // The client went away or refused the handshake.
            }
        }

        private static X509Certificate2 DevelopmentCertificate()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OnlineServiceStandIn");
            string pem = Path.Combine(folder, "localhost.pem"), pfx = Path.Combine(folder, "localhost.pfx"), key = Path.Combine(folder, "localhost.key");
            if (!File.Exists(pfx))
            {
                Directory.CreateDirectory(folder);
                OpenSsl($"req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost -addext basicConstraints=critical,CA:FALSE -keyout \"{key}\" -out \"{pem}\"");
                // Mono reads PKCS#12 only in its older SHA-1 and 3DES form.
                OpenSsl($"pkcs12 -export -in \"{pem}\" -inkey \"{key}\" -out \"{pfx}\" -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
                File.Delete(key);
            }

            // Mono's TLS reads the user's trusted roots from .mono/new-certs/Trust, each file named by its subject hash.
            string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            File.Copy(pem, Path.Combine(trust, OpenSsl($"x509 -subject_hash -noout -in \"{pem}\"").Trim() + ".0"), true);
            return new X509Certificate2(pfx, "");
        }

        private static string OpenSsl(string arguments)
        {
            var start = new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                var errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("openssl " + arguments.Split(' ')[0] + ": " + errors.Result);
                return output;
            }
        }
    }
}
