/*
 * Creates, on first request, one AppDomain for the filters, rooted at the bin folder beside the
 * native module, with filter.config as its configuration and shadow copying on. Later loads return
 * that same domain until UnloadDomain clears it; a failed creation is logged and rethrown, leaving
 * _domain null so the next call tries again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Policy;

namespace MivaVia.Web.Hosting
{
	[ClassInterface(ClassInterfaceType.None)]
	public sealed class ProxySetup : IProxySetup
	{
		private AppDomain _domain;
		_AppDomain IProxySetup.LoadDomain(string nativeFilename)
		{
			if (_domain == null)
			{
				try
				{
					AppDomainSetup setup	= new AppDomainSetup();
					String binPath				= Path.Combine(Path.GetDirectoryName(nativeFilename), "bin");
					setup.ApplicationName	= "httpFilters";
					setup.ApplicationBase	= binPath;
					setup.ConfigurationFile	= "filter.config";
					setup.PrivateBinPath		= binPath;
					setup.ShadowCopyFiles	= "true";
					_domain						= AppDomain.CreateDomain("httpFilters", null, setup);
				}
				catch(Exception exp)
				{				
					EventHelper.Write("Unable to create AppDomain", exp);
					throw;
				}		
			}
			return _domain;
		}

		void IProxySetup.UnloadDomain()
		{
			if (_domain != null)
			{
				try
				{
					AppDomain.Unload(_domain);
					// The reference is cleared only after a successful unload; a failed unload is
					// logged and the old domain stays cached.
					_domain = null;
				}
				catch(Exception exp)
				{
					EventHelper.Write("Unable to unload AppDomain", exp);
				}
			}
		}
	}
}
