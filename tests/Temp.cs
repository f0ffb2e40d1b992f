/*
 * Gives tests a new empty folder, named by a GUID under a shared websetup-tests temp folder, and a
 * loopback port the system has just handed out.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace CyneRex.WebSetup.Tests
{
    internal static class Temp
    {
        public static string Folder()
        {
            string path = Path.Combine(Path.GetTempPath(), "websetup-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose, and the listener is stopped so the caller can bind
            // that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
