using System;
using System.IO;

namespace MivaVia.Web.Tests
{
	/// <summary>
	/// Lays out a filter folder as the native host finds it: filter_isapi.dll beside bin/, which
	/// holds MivaVia.Web.dll, this test assembly (its filters) and filter.config.
	/// </summary>
	internal static class Layout
	{
		internal static string Create(string filters, string sectionAttributes = "")
		{
			string folder = Path.Combine(Path.GetTempPath(), "filter-" + Guid.NewGuid().ToString("N"));
			string bin = Path.Combine(folder, "bin");
			Directory.CreateDirectory(bin);
			File.Copy(typeof(Hosting.ProxySetup).Assembly.Location, Path.Combine(bin, "MivaVia.Web.dll"));
			File.Copy(typeof(Layout).Assembly.Location, Path.Combine(bin, Path.GetFileName(typeof(Layout).Assembly.Location)));
			File.WriteAllText(Path.Combine(bin, "filter.config"), "<configuration><configSections><section name=\"httpFilters\" type=\"MivaVia.Web.Configuration.HttpFiltersSection, MivaVia.Web\" /></configSections>"
				+ "<httpFilters " + sectionAttributes + ">" + filters + "</httpFilters></configuration>");
			return Path.Combine(folder, "filter_isapi.dll");
		}

		internal static string Filter(Type type)
		{
			return string.Format("<add name=\"{0}\" type=\"{1}\" />", type.Name, type.AssemblyQualifiedName);
		}
	}
}
