using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GalteNoStandIn;

namespace GalteNoTests
{
    // Starts the stand-in of stubs/ on a free loopback port for the tests that need the outside services.
    public sealed class StandInFixture : IDisposable
    {
        public readonly StandIn Server;
        public readonly string Origin;
        public string PanelUrl { get { return Origin + "/api/Getappuser.php"; } }

        public StandInFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new StandIn(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin-data.json"));
            Origin = Server.BaseAddress.TrimEnd('/');
        }

        public void Dispose() { Server.Dispose(); }
    }
}
