using System.Runtime.InteropServices;

namespace MivaVia.Web.Registration
{
	/// <summary>
	/// Native entry points for adding and removing filters; strings are marshalled as ANSI.
	/// </summary>
	internal static class NativeMethods
	{
		[DllImport("metalib.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		internal static extern bool AddIsapiFilter(string metaPath, string isapiName, string isapiPath);

		[DllImport("metalib.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		internal static extern bool RemoveIsapiFilter(string metaPath, string isapiName);
	}
}
