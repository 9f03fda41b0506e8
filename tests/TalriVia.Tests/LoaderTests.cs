using System;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;

namespace TalriVia.Tests
{
	public class LoaderTests
	{
		static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;

		// A loader config of its own (its own unload event and log) beside the Loader, and an
		// exe of the same base name.
		static string make_loader(string name, string ipfs_section)
		{
			string cfg = Path.Combine(dir, name + ".xml");
			File.WriteAllText(cfg, "<Configuration><Loader><Module><FileName>TalriVia.dll</FileName>"
				+ "<Overlay>TalriVia.IPFS_CLIENT_INIT_OVERLAY</Overlay></Module></Loader>" + ipfs_section + "</Configuration>");
			// Overwrites any copy left by an earlier run.
			File.Copy(Path.Combine(dir, "Loader.exe"), Path.ChangeExtension(cfg, ".exe"), true);
			// Drops the log of an earlier run, so every state read below comes from this one.
			File.Delete(LOADER_SERVER.cvt_loader_cfg_name_to_log_name(cfg));
			return cfg;
		}

		/// <summary>
		/// Polls up to 300 times at 100 ms, about 30 seconds. It returns the last state read, so on
		/// timeout the assert shows the state actually reached.
		/// </summary>
		static LOADER_SERVER_STATE wait_for(string cfg, LOADER_SERVER_STATE state, out bool in_memory, out XmlNode failed)
		{
			LOADER_SERVER_STATE now = LOADER_SERVER_STATE.NotLoaded;
			in_memory = false;
			failed = null;
			for (int i = 0; i < 300 && (now = LOADER_CLIENT.get_load_state(cfg, out in_memory, out failed)) != state; i++)
				Thread.Sleep(100);
			return now;
		}

		[Fact]
		public void Loader_loads_the_ipfs_overlay_and_unloads_it_when_a_second_process_says_so()
		{
			string cfg = make_loader("LdrTestRun", "<IPFS><LogName>LdrTestRun.ipfs.log</LogName></IPFS>");
			string ipfs_log = Path.Combine(dir, "LdrTestRun.ipfs.log");
			File.Delete(ipfs_log);
			LOADER_CLIENT client = new LOADER_CLIENT(cfg);
			bool in_memory;
			XmlNode failed;

			// A null result means the Loader process was started.
			Assert.Null(client.load_server_exe(""));
			try
			{
				Assert.Equal(LOADER_SERVER_STATE.Loaded, wait_for(cfg, LOADER_SERVER_STATE.Loaded, out in_memory, out failed));
				Assert.True(in_memory);
				Assert.Null(failed);
				string output = client.get_server_module_info().SelectSingleNode("ModuleInfo/Module/Output").InnerText;
				Assert.Contains("IPFS fax client", output);
				Assert.Contains("Loaded", output);
			}
			finally
			{
				// In finally, so the process is told to unload even when an assert above fails.
				client.signal_server_to_unload();
			}
			// The process may take up to about 30 seconds to leave memory after the signal.
			for (int i = 0; i < 300 && client.is_server_in_memory(); i++)
				Thread.Sleep(100);
			Assert.False(client.is_server_in_memory());
			XmlDocument log = new XmlDocument();
			log.Load(LOADER_SERVER.cvt_loader_cfg_name_to_log_name(cfg));
			Assert.Equal("NotLoaded", log.SelectSingleNode("ModuleInfo/State").InnerText);
			Assert.Equal("Unloaded", log.SelectSingleNode("ModuleInfo/Module/State").InnerText);
			Assert.Contains("Client log closed", File.ReadAllText(ipfs_log));
		}

		[Fact]
		public void Module_info_of_a_loader_not_in_memory_comes_from_its_config()
		{
			string cfg = make_loader("LdrTestInfo", "<IPFS/>");
			XmlDocument info = new LOADER_CLIENT(cfg).get_server_module_info();

			Assert.Equal("NotLoaded", info.SelectSingleNode("ModuleInfo/State").InnerText);
			Assert.Equal("TalriVia.dll", info.SelectSingleNode("ModuleInfo/Module/FileName").InnerText);
			Assert.Equal("Unknown", info.SelectSingleNode("ModuleInfo/Module/State").InnerText);
		}

		[Fact]
		public void An_overlay_that_fails_to_load_is_the_loaders_first_error()
		{
			// With no IPFS section the overlay's init fails. The loader still reaches Loaded and
			// reports that module as failed.
			string cfg = make_loader("LdrTestFail", "");        // no <IPFS> section
			// Runs in this process, so no exe is started and it is in memory while loaded.
			LOADER_SERVER server = new LOADER_SERVER();
			server.load_loader_config(cfg, "");
			server.load_all_modules();
			try
			{
				bool in_memory;
				XmlNode failed;
				Assert.Equal(LOADER_SERVER_STATE.Loaded, LOADER_CLIENT.get_load_state(cfg, out in_memory, out failed));
				Assert.True(in_memory);
				Assert.Contains("Missing element IPFS", failed.SelectSingleNode("Output").InnerText);
			}
			finally
			{
				server.unload_all_modules();
			}
			// Once its modules are unloaded, the loader is no longer seen as in memory.
			Assert.False(new LOADER_CLIENT(cfg).is_server_in_memory());
		}
	}
}
