/*
 * Test filters, each subscribing its handlers to the IFilterEvents it gets in Init. Most print a
 * marker line such as REQUEST, MAP or LOGGED that tests match in the host's output, and many also
 * change the request, response or log values to show that the change is carried on. RecorderFilter
 * subscribes by reflection to the events listed in TEST_EVENTS and counts them in the request's
 * session, so the count spans the whole connection. ThrowingFilter and ThrowingInitFilter throw,
 * from a handler and from Init.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace MivaVia.Web.Tests
{
	// Filters the tests list in filter.config; each prints what it sees to the stand-in's output.

	public class LifeFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			// The base directory and configuration file show where the filter domain was set up
			// and which config it read.
			Console.WriteLine("Init base={0} config={1}", AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
		}

		public void Dispose()
		{
			Console.WriteLine("Disposed");
		}
	}

	/// <summary>
	/// Subscribes the events named in TEST_EVENTS and prints each it receives with a count kept in
	/// the request's session.
	/// </summary>
	public class RecorderFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			// Host sets TEST_EVENTS to an empty string by default, which subscribes nothing; a
			// name that is not an event of IFilterEvents gives a null EventInfo and fails on the
			// next line.
			foreach (string name in Environment.GetEnvironmentVariable("TEST_EVENTS").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				EventInfo info = typeof(IFilterEvents).GetEvent(name);
				// Handler<T> is closed over the event's EventArgs type, so for an EventHandler<X>
				// event T is X and the delegate matches the event exactly.
				MethodInfo handler = GetType().GetMethod("Handler").MakeGenericMethod(info.EventHandlerType.GetGenericArguments());
				info.AddEventHandler(events, (Delegate)handler.Invoke(this, new object[] { name }));
			}
		}

		public EventHandler<T> Handler<T>(string name)
		{
			return delegate (object sender, T e)
			{
				// Context is read by reflection because T is only known at run time; the cast
				// requires each event's Context to be a ContextEvent.
				ContextEvent context = (ContextEvent)e.GetType().GetProperty("Context").GetValue(e, null);
				// The session lives for the connection, so counts run on across events: with
				// ReadRawData and PreProcHeaders subscribed, the lines are "EVENT ReadRawData 1"
				// and then "EVENT PreProcHeaders 2".
				int count = context.Session.ContainsKey("count") ? (int)context.Session["count"] + 1 : 1;
				context.Session["count"] = count;
				Console.WriteLine("EVENT {0} {1}", name, count);
			};
		}

		public void Dispose()
		{
		}
	}

	public class RawFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			// Rewrites the raw request before it is parsed, so a request for /old.html is served
			// as /index.html.
			events.ReadRawData += (sender, e) => e.Context.SetData(Replace(e.Context.GetData(), "/old.html", "/index.html"));
			// "hello" and "HELLO" have the same length, so the Content-Length the host already
			// wrote stays correct.
			events.SendRawData += (sender, e) => e.Context.SetData(Replace(e.Context.GetData(), "hello", "HELLO"));
		}

		private static byte[] Replace(byte[] data, string from, string to)
		{
			return Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(data).Replace(from, to));
		}

		public void Dispose()
		{
		}
	}

	public class RequestHeadersFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			events.PreProcHeaders += (sender, e) =>
			{
				RequestHeadersEvent request = e.Context;
				// Header names carry their colon, the way the host stores them ("req:X-Go:").
				Console.WriteLine("REQUEST {0} {1} {2} {3}", request.Method, request.Url, request.Version, request.Headers["X-Go:"]);
				request.Url = "/index.html";
				request.Headers.Remove("X-Go:");
				request.Headers.Add("X-Added:", "yes");
			};
			// Shows whether the header edits reached the server variables; a variable that is
			// absent prints as "null".
			events.UrlMap += (sender, e) => Console.WriteLine("VARIABLES {0} {1}", e.Context.ServerVariables["HTTP_X_ADDED"], e.Context.ServerVariables["HTTP_X_GO"] ?? "null");
		}

		public void Dispose()
		{
		}
	}

	public class HeaderEdgesFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			events.PreProcHeaders += (sender, e) =>
			{
				HttpHeaders headers = e.Context.Headers;
				Console.WriteLine("LONG {0}", headers["X-Long:"].Length);
				Console.WriteLine("MISSING {0} {1}", headers["X-None:"] == null, e.Context.ServerVariables["NO_SUCH_VARIABLE"] == null);
				try
				{
					// Unlike the other header names, this one has no trailing colon; if Set
					// rejects it with MalformedHeaderException, the rejected name is printed.
					headers.Set("X-Bad", "value");
				}
				catch (MalformedHeaderException exception)
				{
					Console.WriteLine("MALFORMED " + exception.HeaderName);
				}
			};
		}

		public void Dispose()
		{
		}
	}

	public class MapFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			events.UrlMap += (sender, e) =>
			{
				Console.WriteLine("MAP {0} {1}", e.Context.MappedUrl, e.Context.MappedPath);
				// Every URL is mapped to index.html in the mapped file's folder: www/a/b.html
				// becomes www/a/index.html.
				e.Context.MappedPath = Path.Combine(Path.GetDirectoryName(e.Context.MappedPath), "index.html");
			};
		}

		public void Dispose()
		{
		}
	}

	public class AuthenticationFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			events.Authentication += (sender, e) =>
			{
				Console.WriteLine("USER {0}:{1}", e.Context.Username, e.Context.Password);
				// The host reads the user back after Authentication, so AUTH_USER and LOGON_USER
				// become bob.
				e.Context.Username = "bob";
				e.Context.Password = "pw";
			};
		}

		public void Dispose()
		{
		}
	}

	public class AuthCompleteFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			events.AuthComplete += (sender, e) => Console.WriteLine("LOGON {0} {1} {2} {3}", e.Context.LogonUser.Name, e.Context.LogonUser.IsAuthenticated, e.Context.Url, e.Context.Headers["Host:"]);
		}

		public void Dispose()
		{
		}
	}

	public class DeniedFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			events.AccessDenied += (sender, e) => Console.WriteLine("DENIED {0} {1} {2}", e.Context.MappedUrl, e.Context.MappedPath, e.Context.Reason);
		}

		public void Dispose()
		{
		}
	}

	public class ResponseFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			events.SendResponse += (sender, e) =>
			{
				Console.WriteLine("RESPONSE {0} {1} {2}", e.Context.HttpStatus, e.Context.ResponseLine, e.Context.Headers["Server:"]);
				// Only the status line changes; the body and its length stay those of the original
				// response.
				e.Context.ResponseLine = "404 Not Found";
				e.Context.Headers["X-Filtered:"] = "yes";
				e.Context.Headers.Remove("Server:");
			};
		}

		public void Dispose()
		{
		}
	}

	public class LogFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			events.Log += (sender, e) =>
			{
				Console.WriteLine("LOGGED {0} {1} {2}", e.Context.Operation, e.Context.Target, e.Context.LogHttpStatus);
				e.Context.ClientUserName = "logged";
				e.Context.Target = "/changed";
				// The host builds its LOG line from the record after this notification, so it
				// shows whatever these setters write back.
				e.Context.LogHttpStatus = 299;
			};
		}

		public void Dispose()
		{
		}
	}

	public class ContextFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			events.PreProcHeaders += (sender, e) =>
			{
				Console.WriteLine("CONTEXT {0} {1} {2}", e.Context.ServerVariables["REMOTE_ADDR"], e.Context.IsLocal, e.Context.IsSecureConnection);
				// The host sends bytes written to the client after the notification returns, so
				// this head and "hi" form the whole reply once TerminateRequest finishes the
				// request.
				e.Context.WriteClient(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n"));
				e.Context.WriteClient(Encoding.ASCII.GetBytes("Content-Length: 2\r\n\r\nhi"));
				e.Context.TerminateRequest(false);
			};
		}

		public void Dispose()
		{
		}
	}

	public class ThrowingFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			// The host answers 500 only when the notification comes back as Error.
			events.PreProcHeaders += (sender, e) => { throw new InvalidOperationException("boom at " + e.Context.Url); };
		}

		public void Dispose()
		{
		}
	}

	public class ThrowingInitFilter : IHttpFilter
	{
		public void Init(IFilterEvents events)
		{
			throw new InvalidOperationException("no init");
		}

		public void Dispose()
		{
		}
	}
}
