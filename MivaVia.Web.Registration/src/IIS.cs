using System;
using System.DirectoryServices;
using System.ServiceProcess;

namespace MivaVia.Web.Registration
{
	internal static class Iis
	{
		private const string IIsWebService = "IIsWebService";
		private const string IIsWebServer = "IIsWebServer";
		private const string IIsFilters = "IIsFilters";
		private const string IIsFilter = "IIsFilter";
		private const string AdsPath_IisRoot = "IIS://localhost/W3SVC";
		private const string AdsMethod_Create = "Create";
		private const string AdsMethod_Delete = "Delete";
		
		internal static void StopIis()
		{
			try {
				Console.Write("IIS: Wait 30s for IIS to stop ... ");
				ServiceController serviceController = new ServiceController("W3SVC");
				serviceController.Stop();
				serviceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
				Console.WriteLine("stopped");
			} catch (Exception ex) {
				Console.WriteLine("\n     Error: " + ex.Message);
			}
		}
		
		internal static void StartIis()
		{
			try {
				Console.Write("IIS: Wait 30s for IIS to start ... ");
				ServiceController serviceController = new ServiceController("W3SVC");
				serviceController.Start();
				serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
				Console.WriteLine("running");
			} catch (Exception ex) {
				Console.WriteLine("\n     Error: " + ex.Message);
			}
		}
		
		internal static void AddFilter(string filterName, string filterPath)
		{
			try {
				Console.Write("IIS: Add ISAPI Filter {0} to /LM/W3SVC ... ", filterName);
				DirectoryEntry entry = new DirectoryEntry(AdsPath_IisRoot);
				DirectoryEntry filtersNode = GetFiltersNode(entry);
				// Removing any existing entry before creating it makes a repeated install replace
				// the filter instead of failing on a duplicate name.
				RemoveFilterNode(filtersNode, filterName);
				UnsetFilterName(filtersNode, filterName);
				AddFilterNode(filtersNode, filterName, filterPath);
				// The name goes first in FilterLoadOrder, so this filter loads ahead of filters
				// already listed.
				SetFilterName(filtersNode, filterName);
				Console.WriteLine("done");
			} catch (Exception ex) {
				Console.WriteLine("\n     Error: " + ex.Message);
			}
		}
		
		/// <summary>
		/// With isRecursive the filter is also removed from every site, so one uninstall clears
		/// both server-wide and per-site installs.
		/// </summary>
		internal static void RemoveFilter(string filterName, bool isRecursive)
		{
			try {
				Console.Write("IIS: Remove ISAPI Filter {0} from /LM/W3SVC ... ", filterName);
				DirectoryEntry entry = new DirectoryEntry(AdsPath_IisRoot);
				DirectoryEntry filtersNode = GetFiltersNode(entry);
				RemoveFilterNode(filtersNode, filterName);
				UnsetFilterName(filtersNode, filterName);
				Console.WriteLine("done");
				if (isRecursive) {
					foreach (DirectoryEntry item in entry.Children) {
						if (item.SchemaClassName.Equals(IIsWebServer)) {
							// Site entries under W3SVC are named by their numeric site ID, which
							// is why the name is parsed back into an int.
							RemoveFilter(int.Parse(item.Name), filterName);
						}
					}
				}
			} catch (Exception ex) {
				Console.WriteLine("\n     Error: " + ex.Message);
			}
		}
		
		internal static void AddFilter(int siteId, string filterName, string filterPath)
		{
			try {
				Console.Write("IIS: Add ISAPI Filter {0} to /LM/W3SVC/{1} ... ", filterName, siteId);
				DirectoryEntry webService = new DirectoryEntry(AdsPath_IisRoot);
				DirectoryEntry webServer = FindWebServer(webService, siteId);
				if (webServer == null) {
					Console.WriteLine("\n     There is no web site with Id = " + siteId);
				} else {
					DirectoryEntry filtersNode = GetFiltersNode(webServer);
					RemoveFilterNode(filtersNode, filterName);
					UnsetFilterName(filtersNode, filterName);
					AddFilterNode(filtersNode, filterName, filterPath);
					SetFilterName(filtersNode, filterName);
					Console.WriteLine("done");
				}
			} catch (Exception ex) {
				Console.WriteLine("\n     Error: " + ex.Message);
			}
		}
		
		internal static void RemoveFilter(int siteId, string filterName)
		{
			try {
				Console.Write("IIS: Remove ISAPI Filter {0} from /LM/W3SVC/{1} ... ", filterName, siteId);
				DirectoryEntry webService = new DirectoryEntry(AdsPath_IisRoot);
				DirectoryEntry webServer = FindWebServer(webService, siteId);
				if (webServer == null) {
					Console.WriteLine("\n     There is no web site with Id = " + siteId);
				} else {
					DirectoryEntry filtersNode = GetFiltersNode(webServer);
					RemoveFilterNode(filtersNode, filterName);
					UnsetFilterName(filtersNode, filterName);
					Console.WriteLine("done");
				}
			} catch (Exception ex) {
				Console.WriteLine("\n     Error: " + ex.Message);
			}
		}
		
		/// <summary>
		/// Returns null when no site has this ID; callers report that and change nothing.
		/// </summary>
		private static DirectoryEntry FindWebServer(DirectoryEntry webService, int siteId)
		{
			foreach (DirectoryEntry item in webService.Children) {
				if (item.SchemaClassName.Equals(IIsWebServer) && item.Name.Equals(siteId.ToString())) {
					return item;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Creates the Filters node if the entry has none, so a site without filters can still
		/// receive one.
		/// </summary>
		private static DirectoryEntry GetFiltersNode(DirectoryEntry entry)
		{
			foreach (DirectoryEntry item in entry.Children) {
				if (item.SchemaClassName.Equals(IIsFilters)) {
					return item;
				}
			}
			return entry.Invoke(AdsMethod_Create, new object[2] {
				IIsFilters,
				"Filters"
			}) as DirectoryEntry;
		}
		
		private static void AddFilterNode(DirectoryEntry webFilters, string filterName, string filterPath)
		{
			DirectoryEntry filterNode = webFilters.Invoke(AdsMethod_Create, new object[2] {
				IIsFilter,
				filterName
			}) as DirectoryEntry;
			filterNode.InvokeSet("FilterDescription", new object[1] {
				filterName
			});
			filterNode.InvokeSet("FilterEnabled", new object[1] {
				true
			});
			filterNode.InvokeSet("FilterPath", new object[1] {
				filterPath
			});
			filterNode.CommitChanges();
			filterNode.Close();
		}
		
		private static void RemoveFilterNode(DirectoryEntry webFilters, string filterName)
		{
			foreach (DirectoryEntry entry in webFilters.Children) {
				// Matching ignores case, so "Filter.NET_v1.0.1" and "filter.net_v1.0.1" are
				// treated as the same filter.
				if (entry.SchemaClassName.Equals(IIsFilter) && entry.Name.ToLower().Equals(filterName.ToLower())) {
					webFilters.Invoke(AdsMethod_Delete, new object[2] {
						entry.SchemaClassName,
						entry.Name
					});
					// Deleting changes Children during enumeration, so the search starts again
					// from a fresh enumeration and the loop is left at once; this repeats until no
					// matching entry remains.
					RemoveFilterNode(webFilters, filterName);
					break;
				}
			}
		}
		
		/// <summary>
		/// Always drops the name from FilterLoadOrder first, so adding never leaves a duplicate.
		/// Example: "a,Filter.NET_v1.0.1,b" becomes "a,b", then "Filter.NET_v1.0.1,a,b" when
		/// adding.
		/// </summary>
		private static void _SetFilterName(DirectoryEntry webFilters, string filterName, bool toAdd)
		{
			string loadOrder = webFilters.InvokeGet("FilterLoadOrder") as string;
			loadOrder = RemoveFromList(loadOrder, filterName);
			if (toAdd) {
				// When the remaining list is empty this leaves a trailing comma, as in
				// "Filter.NET_v1.0.1,"; RemoveFromList skips the empty element on the next read.
				loadOrder = filterName + "," + loadOrder;
			}
			webFilters.InvokeSet("FilterLoadOrder", new object[1] {
				loadOrder
			});
			webFilters.CommitChanges();
		}
		
		private static void SetFilterName(DirectoryEntry webFilters, string filterName)
		{
			_SetFilterName(webFilters, filterName, toAdd: true);
		}
		
		private static void UnsetFilterName(DirectoryEntry webFilters, string filterName)
		{
			_SetFilterName(webFilters, filterName, toAdd: false);
		}
		
		/// <summary>
		/// A null list gives "". Empty elements are dropped and matching ignores case, so ",a,,B,"
		/// with "b" gives "a".
		/// </summary>
		private static string RemoveFromList(string commaSeparatedList, string elementName)
		{
			string[] elements = ((commaSeparatedList != null) ? commaSeparatedList.Split(new char[1] {
				','
			}) : new string[0]);
			string list = "";
			foreach (string element in elements) {
				if (!string.IsNullOrEmpty(element) && !element.ToLower().Equals(elementName.ToLower())) {
					if (!string.IsNullOrEmpty(list)) {
						list += ",";
					}
					list += element;
				}
			}
			return list;
		}
	}
}
