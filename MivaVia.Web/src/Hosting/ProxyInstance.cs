/*
 * Routes native filter notifications to the managed filters listed in the httpFilters
 * configuration section. Register builds one InstanceEvents per configured filter type, lets each
 * filter attach handlers in Init, and returns the union of the subscribed events as the
 * notifications to request. Each On method wraps the native pointers in an event context, hands an
 * args object over that context to every filter in configuration order, then calls Update on the
 * context to get the status returned to native code. The On methods read the list field directly
 * and never trigger the lazy load, so Register must have run first; Shutdown disposes the filters.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.InteropServices;

namespace MivaVia.Web.Hosting
{
	/// <summary>
	/// Implements ProxyInstance which exposes one method per native filter event.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class ProxyInstance : IProxyInstance
	{
		/// <summary>
		/// Filters in configuration order, each paired with its subscriptions; null until
		/// InstanceEventsList is first read.
		/// </summary>
		private List<InstanceEvents> _instanceEventsList;

		private List<InstanceEvents> InstanceEventsList
		{
			get
			{
				if (_instanceEventsList == null)
				{
					// The list is stored before the configuration is read, so if loading throws
					// part-way the partly filled list stays cached and later reads return it
					// without retrying.
					_instanceEventsList = new List<InstanceEvents>();

					// Get a handle to the MivaVia configuration section
					Configuration.HttpFiltersSection section = ConfigurationManager.GetSection(Configuration.HttpFiltersSection.FiltersSectionName) as Configuration.HttpFiltersSection;

					// This order is the order in which every notification reaches the filters.
					foreach (Configuration.HttpFilterElement element in section.Filters)
					{
						// Resolve the type name
						IHttpFilter filter = Activator.CreateInstance(Type.GetType(element.Type, true)) as IHttpFilter;

						// The type name must resolve, since GetType is told to throw otherwise,
						// and Activator needs a parameterless constructor on that type.
						InstanceEvents events = new InstanceEvents(filter);

						_instanceEventsList.Add(events);
					}
				}

				return _instanceEventsList;
			}
		}

		FilterEvent IProxyInstance.Register()
		{
			FilterEvent enabledEvents = (FilterEvent)0;

			try
			{
				foreach (InstanceEvents events in InstanceEventsList)
				{
					try
					{
						// Init is where the filter attaches its handlers to the InstanceEvents it
						// is given; EnumerateEvents must come after it so the flags reflect those
						// subscriptions.
						events.Instance.Init(events);

						// Example: one filter on Log (0x200) and another on Log and SendResponse
						// (0x40) give 0x240; a notification wanted by several filters is requested
						// once.
						enabledEvents |= events.EnumerateEvents();
					}
					catch (Exception e)
					{
						// A failing filter stops registration of every filter after it; the error
						// is logged here with the filter type, logged again by the outer catch,
						// then propagated to the caller.
						EventHelper.WriteFactory("Unable to register managed filter events", events.Instance.GetType(), e);

						throw;
					}
				}
			}
			catch (Exception e)
			{
				// Also catches configuration and type-loading failures raised by the first read of
				// InstanceEventsList.
				EventHelper.Write("Unable to create the configured managed filters", e);

				throw;
			}

			// Zero when no filter attached any handler.
			return enabledEvents;
		}

		IProxySession IProxyInstance.CreateSession()
		{
			// Each call yields a new, separate FilterSession.
			return new FilterSession();
		}

		/// <summary>
		/// Handle ReadRawData and SendRawData events.
		/// </summary>
		FilterStatus IProxyInstance.OnRawData(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType, int rawLength)
		{
			// Ignore anything not the events we are interested in
			if (FilterEvent.ReadRawData != eventType && FilterEvent.SendRawData != eventType)
				return FilterStatus.NextNotification;

			// Only ReadRawData and SendRawData get this far; eventType then chooses which filter
			// event fires.
			RawDataEvent eventContext = new RawDataEvent(new NativeContext(session, contextPtr, eventPtr, eventType), rawLength);

			// Here one args object is shared by all filters, while the other On methods build a
			// fresh args per filter; in both cases every args wraps the same eventContext, so
			// later filters see the state earlier ones left.
			RawDataEventArgs e = new RawDataEventArgs(eventContext);

			FilterStatus status;

			// Reads the field, not the lazy property, so the list must already exist from
			// Register.
			foreach (InstanceEvents events in _instanceEventsList)
			{
				try
				{
					if (eventType == FilterEvent.ReadRawData)
						events.OnReadRawData(e);
					else
						events.OnSendRawData(e);
				}
				catch (Exception ex)
				{
					// The first filter that throws ends dispatch: later filters are not called and
					// Update is skipped, so ProcessError, given the filter type for reporting,
					// supplies the status.
					status = eventContext.ProcessError(eventContext, eventType, events.Instance.GetType(), ex);

					return status;
				}
			}

			try
			{
				// Update runs once, after every filter has run, and yields the status for native
				// code; if it throws, ProcessError is used without a filter type.
				status = eventContext.Update();
			}
			catch (Exception ex)
			{
				status = eventContext.ProcessError(eventContext, eventType, ex);
			}

			return status;
		}

		/// <summary>
		/// Handle PreProcHeaders events.
		/// </summary>
		FilterStatus IProxyInstance.OnPreProcHeaders(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType)
		{
			RequestHeadersEvent eventContext = new RequestHeadersEvent(new NativeContext(session, contextPtr, eventPtr, eventType));

			FilterStatus status;

			foreach (InstanceEvents events in _instanceEventsList)
			{
				// A new args per filter, all over the one eventContext.
				PreProcHeadersEventArgs e = new PreProcHeadersEventArgs(eventContext);

				try
				{
					events.OnPreProcHeaders(e);
				}
				catch (Exception ex)
				{
					status = eventContext.ProcessError(eventContext, eventType, events.Instance.GetType(), ex);

					return status;
				}
			}

			try
			{
				status = eventContext.Update();
			}
			catch (Exception ex)
			{
				status = eventContext.ProcessError(eventContext, eventType, ex);
			}

			return status;
		}

		/// <summary>
		/// Handle UrlMap events.
		/// </summary>
		FilterStatus IProxyInstance.OnUrlMap(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType, int urlLength, int pathLength)
		{
			UrlMapEvent eventContext = new UrlMapEvent(new NativeContext(session, contextPtr, eventPtr, eventType), urlLength, pathLength);

			FilterStatus status;

			foreach (InstanceEvents events in _instanceEventsList)
			{
				UrlMapEventArgs e = new UrlMapEventArgs(eventContext);

				try
				{ events.OnUrlMap(e); }
				catch (Exception ex)
				{
					status = eventContext.ProcessError(eventContext, eventType, events.Instance.GetType(), ex);

					return status;

				}
			}

			try
			{
				status = eventContext.Update();
			}
			catch (Exception ex)
			{
				status = eventContext.ProcessError(eventContext, eventType, ex);
			}

			return status;
		}

		/// <summary>
		/// Handle Authentication events.
		/// </summary>
		FilterStatus IProxyInstance.OnAuthentication(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType)
		{
			AuthenticationEvent eventContext = new AuthenticationEvent(new NativeContext(session, contextPtr, eventPtr, eventType));

			FilterStatus status;

			foreach (InstanceEvents events in _instanceEventsList)
			{
				AuthenticationEventArgs e = new AuthenticationEventArgs(eventContext);

				try
				{
					events.OnAuthentication(e);
				}
				catch (Exception ex)
				{
					status = eventContext.ProcessError(eventContext, eventType, events.Instance.GetType(), ex);

					return status;
				}
			}

			try
			{
				status = eventContext.Update();
			}
			catch (Exception ex)
			{
				status = eventContext.ProcessError(eventContext, eventType, ex);
			}

			return status;
		}

		/// <summary>
		/// Handle AccessDenied events.
		/// </summary>
		FilterStatus IProxyInstance.OnAccessDenied(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType, int urlLength, int pathLength, AccessDeniedReason reason)
		{
			// reason is a Flags value, so it may combine several AccessDeniedReason bits.
			AccessDeniedEvent eventContext = new AccessDeniedEvent(new NativeContext(session, contextPtr, eventPtr, eventType), urlLength, pathLength, reason);

			FilterStatus status;

			foreach (InstanceEvents events in _instanceEventsList)
			{
				AccessDeniedEventArgs e = new AccessDeniedEventArgs(eventContext);

				try
				{
					events.OnAccessDenied(e);
				}
				catch (Exception ex)
				{
					status = eventContext.ProcessError(eventContext, eventType, events.Instance.GetType(), ex);

					return status;
				}
			}

			try
			{
				status = eventContext.Update();
			}
			catch (Exception ex)
			{
				status = eventContext.ProcessError(eventContext, eventType, ex);
			}

			return status;
		}

		/// <summary>
		/// Handle AuthComplete events.
		/// </summary>
		FilterStatus IProxyInstance.OnAuthComplete(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType, IntPtr token)
		{
			FilterStatus status;

			// The using block disposes this context on every exit, including the early return
			// after a filter throws; it is the only event context in this class that is disposed.
			using (AuthCompleteEvent eventContext = new AuthCompleteEvent(new NativeContext(session, contextPtr, eventPtr, eventType), token))
			{
				foreach (InstanceEvents events in _instanceEventsList)
				{
					AuthCompleteEventArgs e = new AuthCompleteEventArgs(eventContext);

					try
					{
						events.OnAuthComplete(e);
					}
					catch (Exception ex)
					{
						status = eventContext.ProcessError(eventContext, eventType, events.Instance.GetType(), ex);

						return status;
					}
				}

				try
				{
					status = eventContext.Update();
				}
				catch (Exception ex)
				{
					status = eventContext.ProcessError(eventContext, eventType, ex);
				}
			}

			return status;
		}

		/// <summary>
		/// Handle SendResponse events.
		/// </summary>
		FilterStatus IProxyInstance.OnSendResponse(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType, int httpStatus)
		{
			ResponseHeadersEvent eventContext = new ResponseHeadersEvent(new NativeContext(session, contextPtr, eventPtr, eventType), httpStatus);

			FilterStatus status;

			foreach (InstanceEvents events in _instanceEventsList)
			{
				SendResponseEventArgs e = new SendResponseEventArgs(eventContext);

				try
				{
					events.OnSendResponse(e);
				}
				catch (Exception ex)
				{
					status = eventContext.ProcessError(eventContext, eventType, events.Instance.GetType(), ex);

					return status;
				}
			}

			try
			{
				status = eventContext.Update();
			}
			catch (Exception ex)
			{
				status = eventContext.ProcessError(eventContext, eventType, ex);
			}

			return status;
		}

		/// <summary>
		/// Handle Log events.
		/// </summary>
		FilterStatus IProxyInstance.OnLog(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType,
			int clientHostNameLength, int clientUserNameLength, int serverNameLength,
			int operationLength, int targetLength, int parametersLength,
			int httpStatus, int win32Status, int bytesSent, int bytesRecvd, int msTimeForProcessing)
		{
			LogEvent eventContext = new LogEvent(new NativeContext(session, contextPtr, eventPtr, eventType),
				clientHostNameLength, clientUserNameLength, serverNameLength, operationLength,
				targetLength, parametersLength, httpStatus, win32Status, bytesSent, bytesRecvd, msTimeForProcessing);

			FilterStatus status;

			foreach (InstanceEvents events in _instanceEventsList)
			{
				LogEventArgs e = new LogEventArgs(eventContext);

				try
				{
					events.OnLog(e);
				}
				catch (Exception ex)
				{
					status = eventContext.ProcessError(eventContext, eventType, events.Instance.GetType(), ex);

					return status;
				}
			}

			try
			{
				status = eventContext.Update();
			}
			catch (Exception ex)
			{
				status = eventContext.ProcessError(eventContext, eventType, ex);
			}

			return status;
		}

		/// <summary>
		/// Handle EndOfRequest and EndOfNetSession events.
		/// </summary>
		FilterStatus IProxyInstance.OnEndRequest(IProxySession session, IntPtr contextPtr, FilterEvent eventType)
		{
			// Ignore any not matching the events we are interested in
			if (FilterEvent.EndOfRequest != eventType && FilterEvent.EndOfNetSession != eventType)
				return FilterStatus.NextNotification;

			// End notifications carry no event pointer, so NativeContext is built from the session
			// and context pointer alone.
			ContextEvent eventContext = new ContextEvent(new NativeContext(session, contextPtr, eventType));

			FilterStatus status;

			foreach (InstanceEvents events in _instanceEventsList)
			{
				ContextEventArgs e = new ContextEventArgs(eventContext);

				try
				{
					// EndOfRequest and EndOfNetSession share ContextEventArgs; eventType chooses
					// which filter event fires.
					if (eventType == FilterEvent.EndOfRequest)
						events.OnEndOfRequest(e);
					else
						events.OnEndOfNetSession(e);
				}
				catch (Exception ex)
				{
					status = eventContext.ProcessError(eventContext, eventType, events.Instance.GetType(), ex);

					return status;
				}
			}

			try
			{
				status = eventContext.Update();
			}
			catch (Exception ex)
			{
				status = eventContext.ProcessError(eventContext, eventType, ex);
			}

			return status;
		}

		void IProxyInstance.Shutdown()
		{
			// Uses the lazy property, so if Register never ran, the filters are created here just
			// to be disposed.
			foreach (InstanceEvents events in InstanceEventsList)
			{
				try
				{
					events.Instance.Dispose();
				}
				catch (Exception e)
				{
					EventHelper.WriteFactory("Unable to shutdown managed filter", events.Instance.GetType(), e);

					// Rethrowing leaves the loop, so filters after a failing one are not disposed.
					throw;
				}
			}
		}
	}
}
