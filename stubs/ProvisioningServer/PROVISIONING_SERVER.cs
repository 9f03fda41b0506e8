// Stand-in for the SelteTra provisioning server, which is not here: an HTTP server on 127.0.0.1
// that keeps the customers' .ini files in a folder. PUT /<any path>/<name>.ini stores the body
// as <folder>/<name>.ini and keeps its query (put_query); GET returns the file of that name, or
// 404 when there is none.
// SelteTraAccountSettings downloads <SelteTraFaxSettingURL><customer id>.ini from it.
//   mono ProvisioningServer.exe <folder> [port]     (port 8085 by default)
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TalriVia.Stubs
{
	public class PROVISIONING_SERVER : IDisposable
	{
		public readonly int port;
		private readonly string folder;
		private readonly HttpListener listener = new HttpListener();
		public System.Collections.Specialized.NameValueCollection put_query;

		/// <summary>Serves folder on 127.0.0.1:port; port 0 takes a free one.</summary>
		public PROVISIONING_SERVER(string folder, int port)
		{
			if (port == 0)
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			this.port = port;
			this.folder = folder;
			Directory.CreateDirectory(folder);
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(serve) { IsBackground = true }.Start();
		}

		private void serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); }
				catch { return; }
				try { answer(ctx); }
				catch { }
				ctx.Response.Close();
			}
		}

		private void answer(HttpListenerContext ctx)
		{
			string file = Path.Combine(folder, Path.GetFileName(ctx.Request.Url.AbsolutePath));
			if (ctx.Request.HttpMethod == "PUT")
			{
				using (FileStream fs = File.Create(file))
					ctx.Request.InputStream.CopyTo(fs);
				put_query = ctx.Request.QueryString;
				ctx.Response.StatusCode = 201;
			}
			else if (File.Exists(file))
			{
				byte[] body = File.ReadAllBytes(file);
				ctx.Response.ContentType = "text/plain";
				ctx.Response.OutputStream.Write(body, 0, body.Length);
			}
			else
				ctx.Response.StatusCode = 404;
		}

		public void Dispose()
		{
			listener.Close();
		}

		static void Main(string[] args)
		{
			using (PROVISIONING_SERVER server = new PROVISIONING_SERVER(args[0], args.Length > 1 ? int.Parse(args[1]) : 8085))
			{
				Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " on http://127.0.0.1:" + server.port + "/");
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
