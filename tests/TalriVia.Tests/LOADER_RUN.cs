using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Xunit;

namespace TalriVia.Tests
{
	// The Loader program in a process of its own, as the tests of its overlays run it.
	static class LOADER_RUN
	{
		static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;

		public static int free_port()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			return port;
		}

		public static int free_udp_port()
		{
			using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
				return ((IPEndPoint)u.Client.LocalEndPoint).Port;
		}

		// Writes the config as <name>.xml beside a copy of Loader.exe named <name>.exe (the names
		// LOADER_CLIENT pairs), starts it and waits until every module has loaded.
		public static LOADER_CLIENT start(string name, string config)
		{
			string cfg = Path.Combine(dir, name + ".xml");
			File.WriteAllText(cfg, config);
			File.Copy(Path.Combine(dir, "Loader.exe"), Path.ChangeExtension(cfg, ".exe"), true);
			File.Delete(LOADER_SERVER.cvt_loader_cfg_name_to_log_name(cfg));

			LOADER_CLIENT loader = new LOADER_CLIENT(cfg);
			Assert.Null(loader.load_server_exe(""));
			bool in_memory;
			XmlNode failed = null;
			LOADER_SERVER_STATE state = LOADER_SERVER_STATE.NotLoaded;
			for (int i = 0; i < 300 && (state = LOADER_CLIENT.get_load_state(cfg, out in_memory, out failed)) != LOADER_SERVER_STATE.Loaded; i++)
				Thread.Sleep(100);
			Assert.Equal(LOADER_SERVER_STATE.Loaded, state);
			Assert.Null(failed);
			return loader;
		}

		public static void unload(LOADER_CLIENT loader)
		{
			loader.signal_server_to_unload();
			for (int i = 0; i < 300 && loader.is_server_in_memory(); i++)
				Thread.Sleep(100);
		}
	}
}
