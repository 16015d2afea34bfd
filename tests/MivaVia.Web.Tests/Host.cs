using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MivaVia.Web.Tests
{
	/// <summary>
	/// Starts the IIS stand-in on a filter folder, as a user does, and talks HTTP to it on loopback.
	/// The web root holds index.html, and secret.html that others may not read.
	/// </summary>
	internal sealed class Host : IDisposable
	{
		internal readonly string Native;
		internal readonly string Root;
		private readonly string _eventLog;
		private readonly Process _process;
		private readonly StringBuilder _output = new StringBuilder();
		private readonly int _port;

		internal Host(string filters, string sectionAttributes = "", string events = "")
		{
			Native = Layout.Create(filters, sectionAttributes);
			string folder = Path.GetDirectoryName(Native);
			Root = Path.Combine(folder, "www");
			Directory.CreateDirectory(Root);
			File.WriteAllText(Path.Combine(Root, "index.html"), "<p>hello</p>");
			File.WriteAllText(Path.Combine(Root, "secret.html"), "secret");
			Process.Start("chmod", "600 \"" + Path.Combine(Root, "secret.html") + "\"").WaitForExit();
			_eventLog = Path.Combine(folder, "eventlog");

			string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IisHost.exe");
			ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" 0 \"{1}\" \"{2}\"", host, Root, Native));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + _eventLog;
			start.EnvironmentVariables["TEST_EVENTS"] = events;
			_process = Process.Start(start);
			_process.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
			_process.BeginOutputReadLine();
			WaitFor(() => Output.Contains("Listening on") || _process.HasExited);
			Match port = Regex.Match(Output, @"127\.0\.0\.1:(\d+)/");
			_port = port.Success ? int.Parse(port.Groups[1].Value) : 0;
		}

		internal string Output
		{
			get { lock (_output) return _output.ToString(); }
		}

		internal string EventLog
		{
			get
			{
				StringBuilder text = new StringBuilder();
				if (Directory.Exists(_eventLog))
					foreach (string file in Directory.GetFiles(_eventLog, "*", SearchOption.AllDirectories))
						text.Append(File.ReadAllText(file));
				return text.ToString();
			}
		}

		private static void WaitFor(Func<bool> done)
		{
			for (int i = 0; i < 1500 && !done(); i++)
				Thread.Sleep(20);
		}

		/// <summary>
		/// Sends the request from the given address and returns all the server sent; returns once
		/// the stand-in has logged the request.
		/// </summary>
		internal string Request(string request, string from = "127.0.0.1")
		{
			int logged = Regex.Matches(Output, "^LOG ", RegexOptions.Multiline).Count;
			MemoryStream received = new MemoryStream();
			using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				socket.Bind(new IPEndPoint(IPAddress.Parse(from), 0));
				socket.Connect(IPAddress.Loopback, _port);
				socket.Send(Encoding.UTF8.GetBytes(request));
				byte[] buffer = new byte[8192];
				for (int count; (count = socket.Receive(buffer)) > 0; )
					received.Write(buffer, 0, count);
			}
			WaitFor(() => Regex.Matches(Output, "^LOG ", RegexOptions.Multiline).Count > logged);
			return Encoding.UTF8.GetString(received.ToArray());
		}

		internal string Get(string url, string headers = "", string from = "127.0.0.1")
		{
			return Request("GET " + url + " HTTP/1.1\r\nHost: localhost\r\n" + headers + "\r\n", from);
		}

		/// <summary>
		/// Ctrl+C, as a user stops it; returns the exit code.
		/// </summary>
		internal int Stop()
		{
			if (!_process.HasExited)
				Process.Start("kill", "-INT " + _process.Id).WaitForExit();
			// The wait without a bound flushes the redirected output; ExitCode throws when it is still running.
			if (_process.WaitForExit(30000))
				_process.WaitForExit();
			return _process.ExitCode;
		}

		public void Dispose()
		{
			if (!_process.HasExited)
				_process.Kill();
		}
	}
}
