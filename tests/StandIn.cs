using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ArcGISServer;

namespace Tests
{
	/// <summary>
	/// Runs the stand-in ArcGIS Server in-process with the shipped layers, on a free port of 127.0.0.1.
	/// </summary>
	public class StandIn : IDisposable
	{
		private Server m_server;

		public string Url { get; private set; }

		public string ConnectionString
		{
			get { return "url=" + Url + ";username=demo;password=demo"; }
		}

		public StandIn()
		{
			// Port 0 makes the OS pick a free loopback port; the probe is stopped so the server
			// can then bind that port.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			// Read from the test binaries' directory, not the current working directory.
			var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "layers.json");
			m_server = new Server(File.ReadAllText(data));
			m_server.Start(port);
			Url = "http://127.0.0.1:" + port + "/arcgis/rest/services/Demo/MapServer";
		}

		public void Dispose()
		{
			m_server.Stop();
		}
	}
}
