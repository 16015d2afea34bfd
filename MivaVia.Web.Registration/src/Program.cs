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
			// num is the index of the next argument to read; flag means install; flag2 means
			// server-wide scope; result holds the site ID.
			int num = 0;
			int num2 = args.Length;
			bool flag = false;
			bool flag2 = true;
			int result = 0;
			if (num2 == 0) {
				Usage();
				return;
			}
			if (num >= num2) {
				Usage();
				Console.WriteLine("Too few arguments.\r\n");
				return;
			}
			if (!args[num].ToLower().Equals("-i") && !args[num].ToLower().Equals("-u")) {
				Usage();
				Console.WriteLine("Wrong option specified. Please use [-i] or [-u] to install or uninstall Filter.NET.\r\n");
				return;
			}
			flag = args[num].ToLower().Equals("-i");
			num++;
			// Any argument after -i must be "-s <ID>"; -u accepts no further arguments, and any
			// extras are rejected just below.
			if (flag && num < num2) {
				flag2 = false;
				if (!args[num].ToLower().Equals("-s")) {
					Usage();
					Console.WriteLine("Wrong option specified. Please use [-s] for a site ID.\r\n");
					return;
				}
				num++;
				if (num >= num2) {
					Usage();
					Console.WriteLine("Too few arguments.\r\n");
					return;
				}
				string value = args[num];
				if (!int.TryParse(value, out result)) {
					Console.WriteLine("Wrong option specified. When using the [-s] option, the site ID must numeric.");
					return;
				}
				num++;
			}
			if (num < num2) {
				Usage();
				Console.WriteLine("Too many arguments\r\n");
				return;
			}
			if (flag) {
				// The module is taken from the current directory, so the tool must be run from the
				// folder that holds filter_isapi.dll.
				string currentDirectory = Directory.GetCurrentDirectory();
				// Both worker accounts are attempted; an account missing on this machine is
				// reported and skipped.
				Ntfs.AddDirectoryACL("IIS_WPG", currentDirectory);
				Ntfs.AddDirectoryACL("ASPNET", currentDirectory);
				if (flag2) {
					Iis.AddFilter("Filter.NET_v1.0.1", Path.Combine(currentDirectory, "filter_isapi.dll"));
				} else {
					Iis.AddFilter(result, "Filter.NET_v1.0.1", Path.Combine(currentDirectory, "filter_isapi.dll"));
				}
			} else {
				Iis.RemoveFilter("Filter.NET_v1.0.1", isRecursive: true);
			}
			// IIS is restarted even when an earlier step printed an error, so the filter
			// configuration is reloaded either way.
			Iis.StopIis();
			Iis.StartIis();
		}
	}
}
