// Stand-in for IIS and for the host part of the native filter_isapi.dll. It loads the filter
// domain through the real ProxySetup and ProxyInstance exactly as that DLL does, then serves
// HTTP/1.x on 127.0.0.1 from a web root, one request per connection, raising for each request the
// notifications that the filters registered. The per-request records live in the native stand-in
// (stubs/filter_isapi), loaded from the given path.
//
// Usage: mono IisHost.exe <port, 0 for any> <web root> <path of filter_isapi.dll>
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using MivaVia.Web;
using MivaVia.Web.Hosting;

namespace IisHost
{
	/// <summary>
	/// Lives in the filter domain and hands the calls on to ProxyInstance, which is not a
	/// MarshalByRefObject; sessions stay in that domain under a number.
	/// </summary>
	public class Bridge : MarshalByRefObject
	{
		private readonly IProxyInstance _proxy = new ProxyInstance();
		private readonly Dictionary<int, IProxySession> _sessions = new Dictionary<int, IProxySession>();

		public FilterEvent Register()
		{
			return _proxy.Register();
		}

		public void Shutdown()
		{
			_proxy.Shutdown();
		}

		public void CreateSession(int id)
		{
			_sessions[id] = _proxy.CreateSession();
		}

		public void EndSession(int id)
		{
			_sessions.Remove(id);
		}

		public FilterStatus Notify(int id, FilterEvent type, IntPtr record, int[] n)
		{
			IProxySession session = _sessions[id];
			switch (type)
			{
				case FilterEvent.ReadRawData:
				case FilterEvent.SendRawData:
					return _proxy.OnRawData(session, record, record, type, n[0]);
				case FilterEvent.PreProcHeaders:
					return _proxy.OnPreProcHeaders(session, record, record, type);
				case FilterEvent.UrlMap:
					return _proxy.OnUrlMap(session, record, record, type, n[0], n[1]);
				case FilterEvent.Authentication:
					return _proxy.OnAuthentication(session, record, record, type);
				case FilterEvent.AccessDenied:
					return _proxy.OnAccessDenied(session, record, record, type, n[0], n[1], (AccessDeniedReason)n[2]);
				case FilterEvent.AuthComplete:
					return _proxy.OnAuthComplete(session, record, record, type, new IntPtr(n[0]));
				case FilterEvent.SendResponse:
					return _proxy.OnSendResponse(session, record, record, type, n[0]);
				case FilterEvent.Log:
					return _proxy.OnLog(session, record, record, type, n[0], n[1], n[2], n[3], n[4], n[5], n[6], n[7], n[8], n[9], n[10]);
				default:
					return _proxy.OnEndRequest(session, record, type);
			}
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	/// <summary>
	/// The native stand-in's record calls, bound from the library at the given path.
	/// </summary>
	internal static class Native
	{
		[DllImport("libdl.so.2")]
		private static extern IntPtr dlopen(string file, int mode);

		[DllImport("libdl.so.2")]
		private static extern IntPtr dlsym(IntPtr handle, string name);

		[DllImport("libc")]
		internal static extern int getuid();

		internal delegate IntPtr OpenRecord();
		internal delegate void CloseRecord(IntPtr record);
		internal delegate void SetValue(IntPtr record, string key, byte[] value, int length);
		internal delegate int GetValue(IntPtr record, string key, byte[] buffer, int size);

		internal static OpenRecord Open;
		internal static CloseRecord Close;
		internal static SetValue Set;
		internal static GetValue Get;

		internal static void Load(string path)
		{
			IntPtr library = dlopen(path, 2);
			if (library == IntPtr.Zero)
				throw new DllNotFoundException(path);
			Open = (OpenRecord)Marshal.GetDelegateForFunctionPointer(dlsym(library, "Stub_Open"), typeof(OpenRecord));
			Close = (CloseRecord)Marshal.GetDelegateForFunctionPointer(dlsym(library, "Stub_Close"), typeof(CloseRecord));
			Set = (SetValue)Marshal.GetDelegateForFunctionPointer(dlsym(library, "Stub_Set"), typeof(SetValue));
			Get = (GetValue)Marshal.GetDelegateForFunctionPointer(dlsym(library, "Stub_Get"), typeof(GetValue));
		}
	}

	/// <summary>
	/// One connection and its one request.
	/// </summary>
	internal class Connection
	{
		private static readonly Encoding Text = Encoding.UTF8;
		private static int _lastId;

		private readonly Bridge _bridge;
		private readonly FilterEvent _mask;
		private readonly string _root;
		private readonly TcpClient _client;
		private readonly NetworkStream _stream;
		private readonly IntPtr _record = Native.Open();
		private readonly int _id = ++_lastId;
		private int _status;
		private int _bytesSent;

		internal Connection(Bridge bridge, FilterEvent mask, string root, TcpClient client)
		{
			_bridge = bridge;
			_mask = mask;
			_root = root;
			_client = client;
			_stream = client.GetStream();
		}

		private byte[] GetBytes(string key)
		{
			int length = Native.Get(_record, key, null, 0);
			if (length < 0)
				return null;
			byte[] bytes = new byte[length];
			Native.Get(_record, key, bytes, length);
			return bytes;
		}

		private string Get(string key)
		{
			byte[] bytes = GetBytes(key);
			return bytes == null ? null : Text.GetString(bytes);
		}

		private void Set(string key, byte[] value)
		{
			Native.Set(_record, key, value, value.Length);
		}

		private void Set(string key, string value)
		{
			Set(key, Text.GetBytes(value ?? string.Empty));
		}

		private void Send(byte[] bytes)
		{
			_stream.Write(bytes, 0, bytes.Length);
			_bytesSent += bytes.Length;
		}

		/// <summary>
		/// Raises one notification when a filter registered it, and sends what filters wrote to the
		/// client. False when a filter ended the request.
		/// </summary>
		private bool Notify(FilterEvent type, params int[] n)
		{
			if ((_mask & type) == 0)
				return true;
			FilterStatus status = _bridge.Notify(_id, type, _record, n);
			byte[] written = GetBytes("client");
			if (written != null && written.Length > 0)
			{
				Send(written);
				Set("client", new byte[0]);
			}
			if (status == FilterStatus.Error)
			{
				_status = 500;
				Send(Text.GetBytes("HTTP/1.1 500 Internal Server Error\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
			}
			return status != FilterStatus.Finished && status != FilterStatus.FinishedKeepConn && status != FilterStatus.Error;
		}

		private static int Length(string value)
		{
			return Text.GetByteCount(value ?? string.Empty) + 1;
		}

		internal void Run()
		{
			Stopwatch watch = Stopwatch.StartNew();
			IPEndPoint remote = (IPEndPoint)_client.Client.RemoteEndPoint;
			IPEndPoint local = (IPEndPoint)_client.Client.LocalEndPoint;
			_bridge.CreateSession(_id);
			Set("var:REMOTE_ADDR", remote.Address.ToString());
			Set("var:LOCAL_ADDR", local.Address.ToString());
			Set("var:SERVER_NAME", local.Address.ToString());
			Set("var:SERVER_PORT", local.Port.ToString());
			Set("var:SERVER_SOFTWARE", "IisHost/1.0");
			// HTTPS is fixed at off because this host speaks plain HTTP only; IIS sets it to on
			// for requests over TLS.
			Set("var:HTTPS", "off");
			Set("var:AUTH_TYPE", "");
			Set("var:AUTH_USER", "");
			Set("var:LOGON_USER", "");

			byte[] raw = ReadRequest();
			Set("raw", raw);
			string method = "", url = "", query = "", user = "";
			if (Notify(FilterEvent.ReadRawData, raw.Length))
			{
				Parse(Text.GetString(GetBytes("raw")));
				if (Notify(FilterEvent.PreProcHeaders))
				{
					method = Get("req:method") ?? "";
					url = Get("req:URL") ?? "/";
					int mark = url.IndexOf('?');
					query = mark < 0 ? "" : url.Substring(mark + 1);
					url = mark < 0 ? url : url.Substring(0, mark);
					Set("var:REQUEST_METHOD", method);
					Set("var:URL", url);
					Set("var:QUERY_STRING", query);
					user = Serve(url);
				}
			}

			Notify(FilterEvent.EndOfRequest);
			string[] log = { remote.Address.ToString(), user, local.Address.ToString(), method, url, query };
			// The second number is always 0 here, whereas IIS puts the request's Win32 status in
			// that place of its log record.
			int[] numbers = { _status, 0, _bytesSent, raw.Length, (int)watch.ElapsedMilliseconds };
			for (int i = 0; i < log.Length; i++)
				Set("log:" + i, log[i]);
			for (int i = 0; i < numbers.Length; i++)
				Set("number:" + i, numbers[i].ToString());
			Notify(FilterEvent.Log, Length(log[0]), Length(log[1]), Length(log[2]), Length(log[3]), Length(log[4]), Length(log[5]),
				numbers[0], numbers[1], numbers[2], numbers[3], numbers[4]);
			StringBuilder line = new StringBuilder("LOG");
			for (int i = 0; i < log.Length; i++)
				line.Append(' ').Append(Get("log:" + i));
			for (int i = 0; i < numbers.Length; i++)
				line.Append(' ').Append(Get("number:" + i));

			_client.Close();
			Notify(FilterEvent.EndOfNetSession);
			Console.WriteLine(line);
			_bridge.EndSession(_id);
			Native.Close(_record);
		}

		private byte[] ReadRequest()
		{
			MemoryStream received = new MemoryStream();
			byte[] buffer = new byte[8192];
			// Reading stops at the blank line that ends the head, so a request body is never read
			// or passed to ReadRawData; IIS raises that notification for body data too.
			_client.ReceiveTimeout = 10000;
			while (true)
			{
				int count = _stream.Read(buffer, 0, buffer.Length);
				received.Write(buffer, 0, count);
				if (count == 0 || Text.GetString(received.ToArray()).Contains("\r\n\r\n"))
					return received.ToArray();
			}
		}

		/// <summary>
		/// The request line gives the method, URL and version pseudo-headers; each header line is
		/// kept under its name with the colon.
		/// </summary>
		private void Parse(string request)
		{
			string[] lines = request.Split(new string[] { "\r\n" }, StringSplitOptions.None);
			string[] first = lines[0].Split(' ');
			Set("req:method", first[0]);
			Set("req:URL", first.Length > 1 ? first[1] : "/");
			Set("req:version", first.Length > 2 ? first[2] : "HTTP/1.0");
			for (int i = 1; i < lines.Length && lines[i].Length > 0; i++)
			{
				int colon = lines[i].IndexOf(':');
				if (colon > 0)
					Set("req:" + lines[i].Substring(0, colon + 1), lines[i].Substring(colon + 1).Trim());
			}
		}

		/// <summary>
		/// UrlMap, Authentication, AuthComplete, AccessDenied, SendResponse and SendRawData; returns
		/// the request's user.
		/// </summary>
		private string Serve(string url)
		{
			Set("url", url);
			Set("path", Path.Combine(_root, Uri.UnescapeDataString(url).TrimStart('/')));
			if (!Notify(FilterEvent.UrlMap, Length(url), Length(Get("path"))))
				return "";
			string path = Get("path");

			string authorization = Get("req:Authorization:") ?? "";
			string[] credentials = { "", "" };
			// The Basic credentials are only decoded and passed on, never checked against any
			// account, whereas IIS logs the user on with them.
			if (authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
				credentials = Text.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())).Split(new char[] { ':' }, 2);
			Set("user", credentials[0]);
			Set("password", credentials.Length > 1 ? credentials[1] : "");
			if (!Notify(FilterEvent.Authentication))
				return "";
			string user = Get("user") ?? "";
			if (user.Length > 0)
			{
				Set("var:AUTH_TYPE", "Basic");
				Set("var:AUTH_USER", user);
				Set("var:LOGON_USER", user);
			}
			if (!Notify(FilterEvent.AuthComplete, Native.getuid()))
				return user;

			byte[] body;
			_status = 200;
			if (!File.Exists(path))
			{
				_status = 404;
				body = Text.GetBytes("<html><body>404 Not Found</body></html>");
			}
			else if (Get("readable") != "1")
			{
				_status = 401;
				body = Text.GetBytes("<html><body>401 Unauthorized</body></html>");
				if (!Notify(FilterEvent.AccessDenied, Length(url), Length(path), (int)AccessDeniedReason.DeniedResource))
					return user;
			}
			else
			{
				body = File.ReadAllBytes(path);
			}

			string[] reasons = { "200 OK", "401 Unauthorized", "404 Not Found" };
			Set("resp:status", Array.Find(reasons, r => r.StartsWith(_status.ToString())));
			// Content-Type depends only on an .htm or .html ending and is application/octet-stream
			// otherwise; IIS takes it from its MIME map.
			Set("resp:Content-Type:", _status != 200 || path.EndsWith(".htm") || path.EndsWith(".html") ? "text/html" : "application/octet-stream");
			Set("resp:Content-Length:", body.Length.ToString());
			Set("resp:Date:", DateTime.UtcNow.ToString("r"));
			Set("resp:Server:", "IisHost/1.0");
			if (!Notify(FilterEvent.SendResponse, _status))
				return user;

			MemoryStream response = new MemoryStream();
			byte[] head = Text.GetBytes("HTTP/1.1 " + Get("resp:status") + "\r\n" + Get("response") + "\r\n");
			response.Write(head, 0, head.Length);
			response.Write(body, 0, body.Length);
			Set("raw", response.ToArray());
			if (Notify(FilterEvent.SendRawData, (int)response.Length))
				Send(GetBytes("raw"));
			return user;
		}
	}

	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.WriteLine("Usage: mono IisHost.exe <port, 0 for any> <web root> <path of filter_isapi.dll>");
				return 2;
			}
			string root = Path.GetFullPath(args[1]);
			string native = Path.GetFullPath(args[2]);
			Native.Load(native);

			IProxySetup setup = new ProxySetup();
			AppDomain domain = (AppDomain)setup.LoadDomain(native);
			Bridge bridge = (Bridge)domain.CreateInstanceFromAndUnwrap(typeof(Bridge).Assembly.Location, typeof(Bridge).FullName);
			FilterEvent mask;
			try
			{
				mask = bridge.Register();
			}
			catch (Exception e)
			{
				Console.WriteLine("The filters could not be loaded: " + e.Message);
				setup.UnloadDomain();
				return 1;
			}

			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			object gate = new object();
			// Ctrl+C (SIGINT), or SIGTERM: handled from here on, before "Listening on" is printed
			UnixSignal[] signals = { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
			new Thread(delegate ()
			{
				UnixSignal.WaitAny(signals);
				lock (gate)
				{
					Console.WriteLine("Stopping");
					try
					{
						bridge.Shutdown();
					}
					catch (Exception e)
					{
						Console.WriteLine("Shutdown failed: " + e.Message);
					}
					setup.UnloadDomain();
					Environment.Exit(0);
				}
			}).Start();
			Console.WriteLine("Listening on http://127.0.0.1:{0}/ for {1}", ((IPEndPoint)listener.LocalEndpoint).Port, mask);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				// The lock runs requests one at a time and keeps the shutdown thread from
				// unloading the domain mid-request; IIS serves requests concurrently.
				lock (gate)
				{
					try
					{
						new Connection(bridge, mask, root, client).Run();
					}
					catch (Exception e)
					{
						Console.WriteLine("Request failed: " + e);
						client.Close();
					}
				}
			}
		}
	}
}
