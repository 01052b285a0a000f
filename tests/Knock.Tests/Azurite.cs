/*
 * Starts an azurite-blob process for the tests on a free loopback port, with storage in a new temp
 * folder, and waits until that port accepts connections before Location is used. The constructor
 * throws if the program isn't found, if the process exits early, or if the port isn't open after
 * about 30 seconds of tries. Dispose kills the process and deletes the folder, ignoring the errors
 * it expects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Knock.Tests
{
    /// <summary>
    /// Starts the Azurite blob server on loopback with a temp folder, and stops it after the tests.
    /// The program is taken from AZURITE_BLOB or found on PATH as azurite-blob.
    /// </summary>
    public sealed class Azurite : IDisposable
    {
        public const string Account = "devstoreaccount1";
        // The storage emulator's published development key.
        public const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        private readonly Process process;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "azurite-" + Guid.NewGuid().ToString("N"));

        public Azurite()
        {
            // AZURITE_BLOB wins; otherwise the first PATH folder holding a file named exactly
            // azurite-blob is used, with no extension tried.
            var program = Environment.GetEnvironmentVariable("AZURITE_BLOB") ??
                Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)
                    .Select(dir => Path.Combine(dir, "azurite-blob")).FirstOrDefault(File.Exists);
            if (program == null)
                throw new InvalidOperationException("azurite-blob not found: npm install -g azurite, or set AZURITE_BLOB");

            // Port 0 makes the OS pick a free port, which is read back and released so Azurite can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Directory.CreateDirectory(folder);
            process = Process.Start(new ProcessStartInfo(program,
                "--blobHost 127.0.0.1 --blobPort " + port + " --location \"" + folder + "\" --silent --skipApiVersionCheck --loose")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Both streams are read and discarded so the child can't block on a full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            Location = "http://127.0.0.1:" + port + "/" + Account;
            // Polls by connecting; failures sleep 200 ms each, and the 152nd failure (i = 151)
            // throws, about 30 seconds in.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) break;
                }
                catch (SocketException)
                {
                    if (i > 150 || process.HasExited) throw new InvalidOperationException("Azurite did not start");
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>The blob endpoint, ending in the account name.</summary>
        public string Location { get; private set; }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored.
            try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
