/*
 * Runs the registration program under mono as a separate process against a metabase XML file in a
 * fresh temporary folder, which the IIS_METABASE environment variable points to, and then inspects
 * that XML. The filter name is read from the program's private constant by reflection, so the
 * tests match whatever name it installs. Run returns the program's standard output. The tests
 * check messages in that output along with the filter entries and the FilterLoadOrder the program
 * leaves in the metabase.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace MivaVia.Web.Tests
{
	public class RegistrationTests
	{
		private static readonly string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MivaVia.Web.Registration.exe");

		/// <summary>The name the program installs the filter under.</summary>
		private static readonly string FilterName = (string)Assembly.LoadFrom(Program).GetType("MivaVia.Web.Registration.Program")
			.GetField("ISAPI_NAME", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();

		/// <summary>
		/// Each test instance gets its own random folder, because xUnit creates a new class
		/// instance for every test.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public RegistrationTests()
		{
			Directory.CreateDirectory(_folder);
		}

		private string Metabase
		{
			get { return Path.Combine(_folder, "metabase.xml"); }
		}

		private XElement[] Filters(XElement node)
		{
			// Names are matched ignoring case, so entries stored in upper case, as one test seeds
			// them, are still found.
			return node.Elements("IIsFilters").Elements("IIsFilter").Where(f => f.Attribute("name").Value.Equals(FilterName, StringComparison.OrdinalIgnoreCase)).ToArray();
		}

		/// <summary>Runs the program in the temporary folder, as a user runs it from the folder of filter_isapi.dll.</summary>
		private string Run(params string[] args)
		{
			// The program path is quoted so that a temporary path containing spaces stays one
			// argument; the remaining arguments are joined with single spaces.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Program + "\" " + string.Join(" ", args));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.WorkingDirectory = _folder;
			start.EnvironmentVariables["IIS_METABASE"] = Metabase;
			using (Process process = Process.Start(start))
			{
				// Reading all the output before WaitForExit keeps the child process from blocking
				// on a full pipe.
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
			string output = Run(args);
			Assert.Contains(error, output);
			Assert.DoesNotContain("IIS:", output);
			// No metabase file appears, which shows that argument errors stop the program before
			// anything is written.
			Assert.False(File.Exists(Metabase));
		}

		[Fact]
		public void InstallAtServerScopePutsTheFilterFirstOnceOnly()
		{
			// Seeds an upper-case entry with an old path, plus a load order that has empty items
			// and the filter's name placed last.
			File.WriteAllText(Metabase, "<IIsWebService name=\"W3SVC\"><IIsWebServer name=\"1\" /><IIsFilters name=\"Filters\" FilterLoadOrder=\",Other,," + FilterName.ToUpper() + "\">"
				+ "<IIsFilter name=\"" + FilterName.ToUpper() + "\" FilterPath=\"old\" /></IIsFilters></IIsWebService>");
			Run("-i");
			// Installing twice checks that the second run replaces the entry rather than adding
			// another.
			string output = Run("-i");
			Assert.Contains("ACL: ", output);
			Assert.Contains("to /LM/W3SVC ... done", output);
			Assert.Contains("stop ... stopped", output);
			Assert.Contains("start ... running", output);
			XElement root = XDocument.Load(Metabase).Root;
			XElement filter = Filters(root).Single();
			Assert.Equal(Path.Combine(_folder, "filter_isapi.dll"), filter.Attribute("FilterPath").Value);
			Assert.Equal("true", filter.Attribute("FilterEnabled").Value, ignoreCase: true);
			// The name moves to the front exactly once, and the empty items and the upper-case
			// copy are dropped, which leaves FilterName,Other.
			Assert.Equal(FilterName + ",Other", root.Element("IIsFilters").Attribute("FilterLoadOrder").Value);
		}

		[Fact]
		public void InstallAtOneSiteNeedsAnExistingSite()
		{
			// The first run creates the metabase and site 1's entry; the second run then names a
			// site that does not exist.
			Run("-i", "-s", "1");
			string before = File.ReadAllText(Metabase);
			Assert.Contains("There is no web site with Id = 9", Run("-i", "-s", "9"));
			// The file is unchanged, which shows that the failed install wrote nothing.
			Assert.Equal(before, File.ReadAllText(Metabase));
			XElement root = XDocument.Load(Metabase).Root;
			Assert.Single(Filters(root.Element("IIsWebServer")));
			Assert.Empty(Filters(root));
		}

		[Fact]
		public void UninstallRemovesTheFilterFromTheServerAndEverySite()
		{
			File.WriteAllText(Metabase, "<IIsWebService name=\"W3SVC\"><IIsWebServer name=\"1\" /><IIsWebServer name=\"2\" /></IIsWebService>");
			Run("-i");
			// Installing at both server scope and site 2 gives the uninstall two places to clear.
			Run("-i", "-s", "2");
			string output = Run("-u");
			Assert.Contains("start ... running", output);
			XElement root = XDocument.Load(Metabase).Root;
			Assert.Empty(root.DescendantsAndSelf().SelectMany(Filters));
			// Every IIsFilters node left behind must keep an empty FilterLoadOrder.
			Assert.All(root.Descendants("IIsFilters"), filters => Assert.Equal("", filters.Attribute("FilterLoadOrder").Value));
		}
	}
}
