// Stand-in for the PBX: console entry point. Usage: mono Wx3Server.exe PORT [pbx.json] [cert.p12]
// (the certificate for mobileapp.example may also come from WX3_CERT, its password from WX3_CERT_PASSWORD).
using System;
using System.IO;
using System.Threading;

namespace Wx3Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: mono Wx3Server.exe PORT [pbx.json] [cert.p12]");
                return 2;
            }
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pbx.json");
            var server = new PbxServer { Verbose = true };
            if (args.Length > 2) server.CertificatePath = args[2];
            server.Start(port, data);
            Console.WriteLine("Stand-in PBX listening on 127.0.0.1:" + server.Port + " (data " + data + ", certificate "
                + (string.IsNullOrEmpty(server.CertificatePath) ? "none: CONNECT refused" : server.CertificatePath) + ")");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
