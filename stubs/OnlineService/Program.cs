// The online-service stand-in as a program of its own (see Service.cs), for the README's start.
using System;
using System.Threading;

namespace OnlineService
{
    /// <summary>
    /// Runs the stand-in until Ctrl+C: OnlineService.exe [port] [https port], by default 2013 and
    /// 2014, the addresses the host's settings name.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 2013;
            int tlsPort = args.Length > 1 ? int.Parse(args[1]) : 2014;
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            using (var service = Service.Start(port, tlsPort))
            {
                Console.WriteLine($"Online service stand-in on {service.Url} and {service.TlsUrl}");
                stop.WaitOne();
            }
        }
    }
}
