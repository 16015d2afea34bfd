using System;
using System.Diagnostics;
using System.IO;

namespace MivaVia.Web.Registration
{
	internal class Program
	{
		internal const string ISAPI_DLL = "filter_isapi.dll";

		internal const string ISAPI_NAME = "Filter.NET_v1.0.1";

		private static void Usage()
		{
			string fileName = Path.GetFileName(Process.GetCurrentProcess().Modules[0].FileName);
			Console.WriteLine("Administration utility (1.0.1) to install and uninstall Filter.NET on the local machine.");
			Console.WriteLine();
			Console.WriteLine("Usage: " + fileName + " -i [-s <path>] | -u ");
			Console.WriteLine();
			Console.WriteLine("-i            Install Filter.NET at global or site scope");
			Console.WriteLine();
			Console.WriteLine("-s <ID>       Install Filter.NET at the specified site ID.");
			Console.WriteLine();
			Console.WriteLine("-u            Uninstall Filter.NET.");
			Console.WriteLine();
		}
		
		private static void Main(string[] args)
		{
			int index = 0;
			int count = args.Length;
			bool install = false;
			bool serverScope = true;
			int siteId = 0;
			if (count == 0) {
				Usage();
				return;
			}
			if (index >= count) {
				Usage();
				Console.WriteLine("Too few arguments.\r\n");
				return;
			}
			if (!args[index].ToLower().Equals("-i") && !args[index].ToLower().Equals("-u")) {
				Usage();
				Console.WriteLine("Wrong option specified. Please use [-i] or [-u] to install or uninstall Filter.NET.\r\n");
				return;
			}
			install = args[index].ToLower().Equals("-i");
			index++;
			// Any argument after -i must be "-s <ID>"; -u accepts no further arguments, and any
			// extras are rejected just below.
			if (install && index < count) {
				serverScope = false;
				if (!args[index].ToLower().Equals("-s")) {
					Usage();
					Console.WriteLine("Wrong option specified. Please use [-s] for a site ID.\r\n");
					return;
				}
				index++;
				if (index >= count) {
					Usage();
					Console.WriteLine("Too few arguments.\r\n");
					return;
				}
				if (!int.TryParse(args[index], out siteId)) {
					Console.WriteLine("Wrong option specified. When using the [-s] option, the site ID must numeric.");
					return;
				}
				index++;
			}
			if (index < count) {
				Usage();
				Console.WriteLine("Too many arguments\r\n");
				return;
			}
			if (install) {
				// The module is taken from the current directory, so the tool must be run from the
				// folder that holds filter_isapi.dll.
				string currentDirectory = Directory.GetCurrentDirectory();
				// Both worker accounts are attempted; an account missing on this machine is
				// reported and skipped.
				Ntfs.AddDirectoryACL("IIS_WPG", currentDirectory);
				Ntfs.AddDirectoryACL("ASPNET", currentDirectory);
				if (serverScope) {
					Iis.AddFilter(ISAPI_NAME, Path.Combine(currentDirectory, ISAPI_DLL));
				} else {
					Iis.AddFilter(siteId, ISAPI_NAME, Path.Combine(currentDirectory, ISAPI_DLL));
				}
			} else {
				Iis.RemoveFilter(ISAPI_NAME, isRecursive: true);
			}
			// IIS is restarted even when an earlier step printed an error, so the filter
			// configuration is reloaded either way.
			Iis.StopIis();
			Iis.StartIis();
		}
	}
}
