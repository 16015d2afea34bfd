using System;

namespace MivaVia.Web.Hosting
{
    /// <summary>
    /// Exposed to COM so that native code can create and unload the hosting domain.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IProxySetup
    {
		/// <summary>
		/// Called to instantiate in the configured domain the managed objects needed to receive and trigger events.
		/// </summary>
		/// <param name="nativeFilename">Name of the native library to bootstrap with IIS.</param>
        System._AppDomain LoadDomain(string nativeFilename);

		/// <summary>
		/// Called to dispose the configured domain.
		/// </summary>
		void UnloadDomain();
    }
}
