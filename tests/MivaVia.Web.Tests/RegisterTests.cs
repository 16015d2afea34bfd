/*
 * Checks that Register, run inside the filter AppDomain that ProxySetup loads, creates the
 * configured filters in configuration order and returns the union of the events they subscribe to.
 * Each filter's constructor appends its name to the static RegisterProbe.Created list. Statics are
 * held per AppDomain, so every reloaded domain starts with an empty list.
 */
using System;
using System.Collections.Generic;
using MivaVia.Web.Hosting;
using Xunit;

namespace MivaVia.Web.Tests
{
	public class RawAndLogFilter : IHttpFilter
	{
		public RawAndLogFilter() { RegisterProbe.Created.Add("RawAndLog"); }
		/// <summary>
		/// Subscribing empty handlers to two events forces Register to OR both flags into its
		/// result.
		/// </summary>
		public void Init(IFilterEvents events) { events.ReadRawData += delegate { }; events.Log += delegate { }; }
		public void Dispose() { }
	}

	public class UrlMapFilter : IHttpFilter
	{
		public UrlMapFilter() { RegisterProbe.Created.Add("UrlMap"); }
		public void Init(IFilterEvents events) { events.UrlMap += delegate { }; }
		public void Dispose() { }
	}

	/// <summary>Runs Register inside the filter domain, as the native host does.</summary>
	public class RegisterProbe : MarshalByRefObject
	{
		public static List<string> Created = new List<string>();

		/// <summary>
		/// Created is read after Register, so the out string shows the creation order inside this
		/// domain.
		/// </summary>
		public FilterEvent Register(out string created)
		{
			FilterEvent events = ((IProxyInstance)new ProxyInstance()).Register();
			created = string.Join(",", Created);
			return events;
		}
	}

	public class RegisterTests
	{
		[Fact]
		public void RegisterReturnsTheUnionOfSubscribedEventsWithFiltersCreatedInConfigurationOrder()
		{
			string native = Layout.Create(Layout.Filter(typeof(UrlMapFilter)) + Layout.Filter(typeof(RawAndLogFilter)));
			IProxySetup setup = new ProxySetup();
			// The second pass loads the domain again after the host unloaded it
			for (int pass = 0; pass < 2; pass++)
			{
				AppDomain domain = (AppDomain)setup.LoadDomain(native);
				try
				{
					// Creating the probe through the domain runs its code in the filter domain. It
					// comes back as a proxy because it derives from MarshalByRefObject.
					RegisterProbe probe = (RegisterProbe)domain.CreateInstanceFromAndUnwrap(typeof(RegisterProbe).Assembly.Location, typeof(RegisterProbe).FullName);
					string created;
					Assert.Equal(FilterEvent.UrlMap | FilterEvent.ReadRawData | FilterEvent.Log, probe.Register(out created));
					// The order follows the configuration, with UrlMap listed first. Getting the
					// same string on the second pass shows that the list started empty in the
					// reloaded domain.
					Assert.Equal("UrlMap,RawAndLog", created);
				}
				finally
				{
					// Unloading in finally lets the next pass load a fresh domain even when an
					// assertion failed.
					setup.UnloadDomain();
				}
			}
		}
	}
}
