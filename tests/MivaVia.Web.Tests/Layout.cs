/*
 * Builds a throwaway filter folder in the temp directory from the built one: the native DLL at the
 * top, the built bin files together with this test assembly in bin/, and a generated
 * filter.config. The path of the copied filter_isapi.dll is returned for the host to load.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MivaVia.Web.Tests
{
	/// <summary>
	/// Lays out a filter folder as the build does (filter_isapi.dll beside bin/), with this test
	/// assembly's filters in bin/ and a filter.config that lists the given ones.
	/// </summary>
	internal static class Layout
	{
		internal static string Create(string filters, string sectionAttributes = "")
		{
			string built = typeof(Layout).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "FilterFolder").Value;
			// A new GUID per call keeps each test's folder apart.
			string folder = Path.Combine(Path.GetTempPath(), "filter-" + Guid.NewGuid().ToString("N"));
			string bin = Path.Combine(folder, "bin");
			Directory.CreateDirectory(bin);
			File.Copy(Path.Combine(built, "filter_isapi.dll"), Path.Combine(folder, "filter_isapi.dll"));
			foreach (string file in Directory.GetFiles(Path.Combine(built, "bin")))
				File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
			File.Copy(typeof(Layout).Assembly.Location, Path.Combine(bin, Path.GetFileName(typeof(Layout).Assembly.Location)));
			// sectionAttributes and filters go into the XML unescaped, so callers pass well-formed
			// markup.
			File.WriteAllText(Path.Combine(bin, "filter.config"), "<configuration><configSections><section name=\"httpFilters\" type=\"MivaVia.Web.Configuration.HttpFiltersSection, MivaVia.Web\" /></configSections>"
				+ "<httpFilters " + sectionAttributes + ">" + filters + "</httpFilters></configuration>");
			return Path.Combine(folder, "filter_isapi.dll");
		}

		internal static string Filter(Type type, string name = null)
		{
			// Filter(typeof(LogFilter)) gives an add element named LogFilter whose type is the
			// assembly-qualified name.
			return string.Format("<add name=\"{0}\" type=\"{1}\" />", name ?? type.Name, type.AssemblyQualifiedName);
		}
	}
}
