using System.Diagnostics;
using System.IO;
using Xunit;

namespace MivaVia.Web.Tests
{
	public class RegistrationTests
	{
		internal static string Run(string workingDirectory, string metabase, params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "MivaVia.Web.Registration.exe") + "\" " + string.Join(" ", args));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.WorkingDirectory = workingDirectory;
			if (metabase != null)
				start.EnvironmentVariables["IIS_METABASE"] = metabase;
			using (Process process = Process.Start(start))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		[Theory]
		[InlineData("", "Usage: ")]
		[InlineData("-x", "Wrong option specified. Please use [-i] or [-u]")]
		[InlineData("-i -s", "Too few arguments.")]
		[InlineData("-i -x 1", "Wrong option specified. Please use [-s] for a site ID.")]
		[InlineData("-i -s abc", "the site ID must numeric")]
		[InlineData("-u extra", "Too many arguments")]
		public void ArgumentErrorsPrintTheErrorAndChangeNothing(string args, string error)
		{
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			string output = Run(folder, Path.Combine(folder, "metabase.xml"), args);
			Assert.Contains(error, output);
			Assert.DoesNotContain("IIS:", output);
			Assert.False(File.Exists(Path.Combine(folder, "metabase.xml")));
		}
	}
}
