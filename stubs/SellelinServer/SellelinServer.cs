// STAND-IN for the Sellelin file-transfer and registration server that the transport manager
// reaches over the VPN. It serves the same requests on 127.0.0.1 over a folder that holds one
// folder a registered device, each with an INBOX (files for the device) and an OUTBOX (files
// from it), and the VPN password that it was given (vpn-password), which the coredll
// stand-in's RasDial checks.
//   SellelinServer <folder> [port] [--closed]      --closed: registration refused
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Stubs
{
	public class SellelinServer
	{
		readonly string root;
		readonly HttpListener listener = new HttpListener();
		readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
		readonly Random random = new Random();
		public bool RegistrationClosed;
		public readonly string Address;

		public SellelinServer(string root, int port)
		{
			this.root = root;
			Directory.CreateDirectory(root);
			Address = "http://127.0.0.1:" + port;
			listener.Prefixes.Add(Address + "/");
		}

		public static void Main(string[] args)
		{
			SellelinServer server = new SellelinServer(args[0], args.Length > 1 && args[1] != "--closed" ? int.Parse(args[1]) : 8080);
			server.RegistrationClosed = Array.IndexOf(args, "--closed") >= 0;
			server.Start();
			Console.WriteLine("Sellelin server stand-in on " + server.Address + "/ over " + Path.GetFullPath(args[0]));
			System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
		}

		public void Start()
		{
			listener.Start();
			listener.BeginGetContext(OnRequest, null);
		}

		public void Stop()
		{
			listener.Close();
		}

		void OnRequest(IAsyncResult ar)
		{
			HttpListenerContext context;
			try
			{
				context = listener.EndGetContext(ar);
				listener.BeginGetContext(OnRequest, null);
			}
			catch (Exception)
			{
				return;
			}
			int status = 200;
			byte[] body;
			try
			{
				body = Serve(context.Request);
			}
			catch (Refusal e)
			{
				status = e.Status;
				body = Encoding.ASCII.GetBytes(e.Message);
			}
			catch (Exception e)
			{
				status = 500;
				body = Encoding.ASCII.GetBytes(e.Message);
			}
			Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, context.Request.Url.PathAndQuery, status);
			context.Response.StatusCode = status;
			context.Response.AddHeader("X-Sellelin-Server", "stand-in");
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		class Refusal : Exception
		{
			public readonly int Status;
			public Refusal(int status, string message) : base(message) { Status = status; }
		}

		static Exception Refuse(int status, string message)
		{
			return new Refusal(status, message);
		}

		byte[] Serve(HttpListenerRequest request)
		{
			string q(string key) { return request.QueryString[key]; }
			switch (request.Url.AbsolutePath.ToLowerInvariant())
			{
				case "/":
					return Text("Sellelin file-transfer server");
				case "/registration":
					return Text(Register(q("deviceID")));
				case "/getsession.aspx":
					lock (sessions)
					{
						if (q("dv") == null || !Directory.Exists(DeviceFolder(q("dv")))) throw Refuse(403, "Unknown device");
						string session = Guid.NewGuid().ToString("N");
						sessions[session] = q("dv");
						return Text(session + "\r\n");
					}
			}
			string folder = Box(q("sn"), q("drName"));
			string file = q("flName") == null ? null : Path.Combine(folder, FileName(q("flName")));
			switch (request.Url.AbsolutePath.ToLowerInvariant())
			{
				case "/getdirectory.aspx":
					StringBuilder list = new StringBuilder();
					foreach (string f in Directory.GetFiles(folder))
						list.Append(Path.GetFileName(f) + "?" + new FileInfo(f).Length + "\r\n");
					return Text(list.ToString());
				case "/putfile.aspx":
					using (FileStream output = File.Create(file))
						request.InputStream.CopyTo(output);
					return Text("OK");
				case "/getfile.aspx":
					if (!File.Exists(file)) throw Refuse(404, "No such file");
					return File.ReadAllBytes(file);
				case "/deletefile.aspx":
					File.Delete(file);
					return Text("OK");
			}
			throw Refuse(404, "Not found");
		}

		string Register(string deviceId)
		{
			if (RegistrationClosed) throw Refuse(403, "Registration refused");
			lock (sessions)
			{
				if (string.IsNullOrEmpty(deviceId) || deviceId.StartsWith("ERROR") || !Directory.Exists(DeviceFolder(deviceId)))
				{
					int n = 1;
					while (Directory.Exists(DeviceFolder("DV" + n.ToString("D5")))) n++;
					deviceId = "DV" + n.ToString("D5");
				}
				Directory.CreateDirectory(Path.Combine(DeviceFolder(deviceId), "INBOX"));
				Directory.CreateDirectory(Path.Combine(DeviceFolder(deviceId), "OUTBOX"));
				string key = random.Next(0x10000000, int.MaxValue).ToString("X8");
				string password = random.Next(0x10000000, int.MaxValue).ToString("x8");
				File.WriteAllText(Path.Combine(DeviceFolder(deviceId), "registration-key"), key);
				File.WriteAllText(Path.Combine(DeviceFolder(deviceId), "vpn-password"), password);
				return key + "\r\n" + deviceId + "\r\n" + password + "\r\n";
			}
		}

		string DeviceFolder(string device)
		{
			return Path.Combine(root, FileName(device));
		}

		/// <summary>The server folder of a session's device, INBOX or OUTBOX.</summary>
		string Box(string session, string name)
		{
			string device;
			lock (sessions)
			{
				if (session == null || !sessions.TryGetValue(session, out device)) throw Refuse(403, "Unknown session");
			}
			if (name != "INBOX" && name != "OUTBOX") throw Refuse(404, "No such directory");
			return Path.Combine(DeviceFolder(device), name);
		}

		/// <summary>The last part of a name the device sends: a file name, never a path.</summary>
		static string FileName(string name)
		{
			name = name.Substring(name.LastIndexOfAny(new[] { '\\', '/' }) + 1);
			if (name == "" || name == "." || name == "..") throw Refuse(400, "Bad name");
			return name;
		}

		static byte[] Text(string s)
		{
			return Encoding.ASCII.GetBytes(s);
		}
	}
}
