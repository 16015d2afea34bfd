/*
 * Drives each filter notification end to end: every test builds a layout listing one or more
 * filter types, starts a Host on it, and sends HTTP requests through Host.Get. It then checks both
 * the raw response text and the lines that the filters and the host write to Host.Output or
 * Host.EventLog. Each Host is disposed by its using block, and tests call Host.Stop only when they
 * need its exit code or the output written at shutdown. The Events helper pulls the EVENT lines
 * out of the output so tests can compare which notifications arrived and in what order.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace MivaVia.Web.Tests
{
	/// <summary>
	/// Each job of the library through the IIS stand-in, as a user reaches it: filters listed in
	/// filter.config, an HTTP request on loopback.
	/// </summary>
	public class NotificationTests
	{
		[Fact]
		public void FiltersLoadFromBinBesideTheNativeDllWithItsFilterConfig()
		{
			using (Host host = new Host(Layout.Filter(typeof(LifeFilter))))
			{
				// The filter should report the bin folder next to the native DLL as its base
				// directory, and the filter.config inside that folder as its config path.
				string bin = Path.Combine(Path.GetDirectoryName(host.Native), "bin");
				Assert.Contains("Init base=" + bin, host.Output);
				Assert.Contains("config=" + Path.Combine(bin, "filter.config"), host.Output);
				// An exit code of zero from Stop means the host shut down without error after
				// loading the filter.
				Assert.Equal(0, host.Stop());
			}
		}

		[Fact]
		public void OnlySubscribedNotificationsArrive()
		{
			// The events argument limits what RecorderFilter subscribes to, and the expected EVENT
			// lines number the notifications 1 and 2. For one GET, UrlMap therefore comes first
			// and SendResponse second, and nothing else is recorded.
			using (Host host = new Host(Layout.Filter(typeof(RecorderFilter)), events: "UrlMap,SendResponse"))
			{
				host.Get("/index.html");
				Assert.Equal(new[] { "UrlMap 1", "SendResponse 2" }, Events(host.Output));
			}
		}

		[Fact]
		public void ReplacedRawDataIsWhatIsParsedAndWhatIsSent()
		{
			// Other tests receive <p>hello</p> from the site. Here /old.html still answers 200 but
			// its body arrives as <p>HELLO</p>, which shows that both the inbound and the outbound
			// raw data were replaced by the filter.
			using (Host host = new Host(Layout.Filter(typeof(RawFilter))))
			{
				string response = host.Get("/old.html");
				Assert.StartsWith("HTTP/1.1 200 OK", response);
				Assert.EndsWith("<p>HELLO</p>", response);
			}
		}

		[Fact]
		public void ChangedRequestHeadersAreWhatIsServed()
		{
			using (Host host = new Host(Layout.Filter(typeof(RequestHeadersFilter))))
			{
				// The extra header is passed as raw header text ending in CRLF, and the filter
				// acts on it so that /elsewhere serves the hello page.
				Assert.EndsWith("<p>hello</p>", host.Get("/elsewhere", "X-Go: there\r\n"));
				Assert.Contains("REQUEST GET /elsewhere HTTP/1.1 there", host.Output);
				Assert.Contains("VARIABLES yes null", host.Output);
			}
		}

		[Fact]
		public void HeaderReadsHandleLongMissingAndMalformedNames()
		{
			using (Host host = new Host(Layout.Filter(typeof(HeaderEdgesFilter))))
			{
				// A 3000-character value checks that header reads return the whole value; the
				// filter prints the length it read as LONG 3000.
				host.Get("/index.html", "X-Long: " + new string('x', 3000) + "\r\n");
				Assert.Contains("LONG 3000", host.Output);
				Assert.Contains("MISSING True True", host.Output);
				Assert.Contains("MALFORMED X-Bad", host.Output);
			}
		}

		[Fact]
		public void AMappedPathServesAnotherFile()
		{
			using (Host host = new Host(Layout.Filter(typeof(MapFilter))))
			{
				Assert.EndsWith("<p>hello</p>", host.Get("/other.html"));
				// The MAP line shows the URL and the physical path under host.Root that it maps
				// to, built with Path.Combine so the separator matches the platform.
				Assert.Contains("MAP /other.html " + Path.Combine(host.Root, "other.html"), host.Output);
			}
		}

		[Fact]
		public void AChangedUserBecomesTheRequestsUser()
		{
			using (Host host = new Host(Layout.Filter(typeof(AuthenticationFilter))))
			{
				// The filter reports the user it sees for the Authorization header and then
				// replaces that user, so the access log line names the replaced user rather than
				// the one from the header.
				host.Get("/index.html", "Authorization: Basic YWxpY2U6c2VjcmV0\r\n");
				Assert.Contains("USER alice:secret", host.Output);
				Assert.Contains("LOG 127.0.0.1 bob ", host.Output);
			}
		}

		[Fact]
		public void AuthCompleteAloneArrivesWithTheRequestsUser()
		{
			using (Host host = new Host(Layout.Filter(typeof(AuthCompleteFilter))))
			{
				host.Get("/index.html", "Authorization: Basic YWxpY2U6c2VjcmV0\r\n");
				// With only AuthComplete subscribed, the logged-on user should be the account
				// running the test process (Environment.UserName), shown together with the URL and
				// the host name.
				Assert.Contains("LOGON " + Environment.UserName + " True /index.html localhost", host.Output);
			}
		}

		[Fact]
		public void AccessDeniedNamesTheUrlPathAndReason()
		{
			using (Host host = new Host(Layout.Filter(typeof(DeniedFilter))))
			{
				// DeniedFilter denies the request, so the client receives 401, and the filter logs
				// the URL, the mapped file path and the reason.
				Assert.StartsWith("HTTP/1.1 401 Unauthorized", host.Get("/secret.html"));
				Assert.Contains("DENIED /secret.html " + Path.Combine(host.Root, "secret.html") + " DeniedResource", host.Output);
			}
		}

		[Fact]
		public void ChangedResponseHeadersAndStatusLineReachTheClient()
		{
			using (Host host = new Host(Layout.Filter(typeof(ResponseFilter))))
			{
				string response = host.Get("/index.html");
				Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", response);
				Assert.Contains("\r\nX-Filtered: yes\r\n", response);
				Assert.DoesNotContain("Server:", response);
				// The filter first sees the original status 200 and the server header; after it
				// changes them, the client gets 404 with an added X-Filtered header and no Server
				// header.
				Assert.Contains("RESPONSE 200 200 OK IisHost/1.0", host.Output);
			}
		}

		[Fact]
		public void ChangedLogFieldsShowInTheLogLine()
		{
			using (Host host = new Host(Layout.Filter(typeof(LogFilter))))
			{
				host.Get("/index.html?a=1");
				Assert.Contains("LOGGED GET /index.html 200", host.Output);
				// The filter rewrites the log fields, so the access log shows the user logged, the
				// target /changed and the status 299, while the query a=1 is kept. The trailing
				// \d+ accepts any number in the last field.
				Assert.Matches(@"LOG 127\.0\.0\.1 logged 127\.0\.0\.1 GET /changed a=1 299 0 \d+", host.Output);
			}
		}

		[Fact]
		public void EndOfRequestAndEndOfNetSessionShareTheSessionInOrder()
		{
			using (Host host = new Host(Layout.Filter(typeof(RecorderFilter)), events: "EndOfRequest,EndOfNetSession"))
			{
				host.Get("/index.html");
				// For a single request, EndOfRequest arrives before EndOfNetSession, and both are
				// recorded in the same output.
				Assert.Equal(new[] { "EndOfRequest 1", "EndOfNetSession 2" }, Events(host.Output));
			}
		}

		[Fact]
		public void WrittenBytesReachTheClientAndTheRequestEnds()
		{
			using (Host host = new Host(Layout.Filter(typeof(ContextFilter))))
			{
				// The whole response equals exactly what the filter wrote, so no other headers or
				// body follow it.
				Assert.Equal("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nhi", host.Get("/index.html"));
				Assert.Contains("CONTEXT 127.0.0.1 True False", host.Output);
			}
		}

		[Theory]
		[InlineData("errorDetail=\"On\"", "127.0.0.2", true)]
		[InlineData("errorDetail=\"LocalOnly\"", "127.0.0.1", true)]
		[InlineData("errorDetail=\"LocalOnly\"", "127.0.0.2", false)]
		[InlineData("errorDetail=\"Off\"", "127.0.0.1", false)]
		public void AThrowingFilterIsLoggedAndAnsweredWithTheConfiguredErrorPage(string attributes, string from, bool details)
		{
			using (Host host = new Host(Layout.Filter(typeof(ThrowingFilter)), attributes))
			{
				string response = host.Get("/index.html?a=1&b=2", from: from);
				// A failing filter still gets a 200 answer carrying the error page, not an error
				// status.
				Assert.StartsWith("HTTP/1.1 200 OK", response);
				// The message and stack trace show as text: the URL's "&" and the stack's "<Init>" come encoded
				Assert.Equal(details, response.Contains("InvalidOperationException: boom at /index.html?a=1&amp;b=2"));
				Assert.DoesNotContain("<Init>", response);
				Assert.Equal(!details, response.Contains("An error occurred while processing your request."));
				Assert.Contains("Unhandled exception while processing filter notification", host.EventLog);
			}
		}

		[Fact]
		public void ACustomErrorPageIsServedAndLaterFiltersMissOnlyTheFailedNotification()
		{
			// ThrowingFilter is listed before RecorderFilter. When the first one throws during
			// PreProcHeaders, the recorder misses only that notification and still receives
			// EndOfRequest.
			using (Host host = new Host(Layout.Filter(typeof(ThrowingFilter)) + Layout.Filter(typeof(RecorderFilter)), "errorDetail=\"Off\" errorPage=\"custom.html\"", "PreProcHeaders,EndOfRequest"))
			{
				// The custom page lives in bin beside the native DLL, and its $event placeholder
				// is replaced by the name of the failed notification, which gives custom
				// PreProcHeaders.
				File.WriteAllText(Path.Combine(Path.GetDirectoryName(host.Native), "bin", "custom.html"), "custom $event");
				Assert.EndsWith("\r\n\r\ncustom PreProcHeaders", host.Get("/index.html"));
				Assert.Equal(new[] { "EndOfRequest 1" }, Events(host.Output));
			}
		}

		[Fact]
		public void AFilterThatThrowsInInitStopsTheHostAndIsLoggedTwice()
		{
			using (Host host = new Host(Layout.Filter(typeof(ThrowingInitFilter))))
			{
				// A nonzero exit code shows that the host stopped because the filters could not be
				// created.
				Assert.NotEqual(0, host.Stop());
				Assert.Contains("The filters could not be loaded", host.Output);
				Assert.Contains("Unable to register managed filter events", host.EventLog);
				Assert.Contains("Unable to create the configured managed filters", host.EventLog);
			}
		}

		[Fact]
		public void EachFilterIsDisposedOnceAtStop()
		{
			using (Host host = new Host(Layout.Filter(typeof(LifeFilter), "first") + Layout.Filter(typeof(LifeFilter), "second")))
			{
				host.Get("/index.html");
				// Filters stay alive across requests, so Disposed must not appear until Stop.
				Assert.DoesNotContain("Disposed", host.Output);
				Assert.Equal(0, host.Stop());
				// There are two LifeFilter entries, so exactly two Disposed lines are expected:
				// one per filter, with none repeated.
				Assert.Equal(2, Regex.Matches(host.Output, "Disposed").Count);
			}
		}

		private static string[] Events(string output)
		{
			// Multiline makes ^ and $ match at each line. $ stops before \n but not before \r, so
			// the trailing carriage return is trimmed from each capture below.
			MatchCollection matches = Regex.Matches(output, "^EVENT (.*)$", RegexOptions.Multiline);
			string[] events = new string[matches.Count];
			for (int i = 0; i < events.Length; i++)
				events[i] = matches[i].Groups[1].Value.TrimEnd('\r');
			return events;
		}
	}
}
