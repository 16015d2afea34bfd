/*
 * Builds the HTML body returned when a filter fails. GetErrorPage picks a template from the
 * filters configuration section: a detailed built-in page, or a reduced page that can come from a
 * custom file, with LocalOnly choosing by whether the request is local. GetPayload then replaces
 * the template's $-placeholders with exception, process and assembly details.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Configuration;
using System.Reflection;

namespace MivaVia.Web
{
	internal static class ErrorPage
	{
		private static string GetErrorWithDetails()
		{
			return MivaVia.Web.Properties.Resources.errorWithDetails;
		}
		
		private static string GetErrorWithoutDetails(Configuration.HttpFiltersSection filtersSection)
		{
			if (string.IsNullOrEmpty(filtersSection.ErrorPage))
			{
				return MivaVia.Web.Properties.Resources.errorWithoutDetails;
			}

			try
			{
				// Setting the current directory to the application base makes a relative ErrorPage
				// path resolve there.
				Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
				return File.ReadAllText(filtersSection.ErrorPage);
			}
			catch(Exception exp)
			{
				// Any read failure is logged and the built-in reduced page is returned instead.
				EventHelper.Write(string.Format("Unable to read from the custom error page located at '{0}'", filtersSection.ErrorPage), exp);
				return MivaVia.Web.Properties.Resources.errorWithoutDetails;
			}			
		}

		private static string GetErrorPage(ContextEvent context)
		{
			Configuration.HttpFiltersSection filtersSection	= ConfigurationManager.GetSection(Configuration.HttpFiltersSection.FiltersSectionName) as Configuration.HttpFiltersSection;

			if (Configuration.ErrorDetail.On == filtersSection.ErrorDetail)
			{
				return GetErrorWithDetails();
			}
			else if (Configuration.ErrorDetail.Off == filtersSection.ErrorDetail)
			{
				return GetErrorWithoutDetails(filtersSection);
			}
			else if (Configuration.ErrorDetail.LocalOnly == filtersSection.ErrorDetail)
			{
				// If the locality check throws, the failure is logged and the request is handled
				// as remote; an ErrorDetail value outside the three handled also falls through to
				// the reduced page.
				try
				{
					if (context.IsLocal)
					{
						return GetErrorWithDetails();
					}
				}
				catch (Exception exp)
				{
					EventHelper.Write("Unable to determine if the current request is local", exp);
				}
			}

			return GetErrorWithoutDetails(filtersSection);
		}

		internal static string GetPayload(ContextEvent context, FilterEvent filterEvent, Type type, Exception exp)
		{
			// Only the message, exception text and stack are HTML-encoded; the other values go in
			// unencoded.
			string exceptionMessage		= string.Format("{0}: {1}", exp.GetType().Name, exp.Message);
			Process currProcess			= Process.GetCurrentProcess();			

			StringBuilder payload		= new StringBuilder(ErrorPage.GetErrorPage(context));
			payload	= payload.Replace("$title", WebUtility.HtmlEncode(exp.Message));
			payload	= payload.Replace("$scope", "Filter Processing Error");
			payload	= payload.Replace("$event", Enum.GetName(filterEvent.GetType(), filterEvent));
			// A null type, as passed by the overload below, empties $instance.
			payload	= payload.Replace("$instance", type != null ? type.AssemblyQualifiedName : string.Empty);
			payload = payload.Replace("$processId", currProcess.Id.ToString());
			payload = payload.Replace("$processName", currProcess.ProcessName + ".exe");
			payload = payload.Replace("$processAccount", WindowsIdentity.GetCurrent().Name);
			payload = payload.Replace("$exception", WebUtility.HtmlEncode(exceptionMessage));
			payload = payload.Replace("$stack", WebUtility.HtmlEncode(exp.StackTrace));
			payload	= payload.Replace("$filterversion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
			payload	= payload.Replace("$clrversion", Assembly.GetExecutingAssembly().ImageRuntimeVersion);

			return payload.ToString();
		}

		internal static string GetPayload(ContextEvent context, FilterEvent filterEvent, Exception exp)
		{
			return GetPayload(context, filterEvent, null, exp);
		}
	}
}
