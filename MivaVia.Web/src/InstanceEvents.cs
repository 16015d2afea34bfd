/*
 * Serves as the event source handed to one filter's Init and as that filter's dispatcher
 * afterwards. The filter attaches handlers to the eleven events; ProxyInstance then calls the
 * matching internal On method for each notification, which invokes the handlers with this object
 * as sender, and EnumerateEvents turns the events that have handlers into FilterEvent flags for
 * registration. Handler exceptions are not caught here and reach ProxyInstance, which stops
 * dispatch.
 */
using System;

namespace MivaVia.Web
{
	/// <summary>
	/// Delegates to an instance method
	/// </summary>
	class InstanceEvents : IFilterEvents
	{
		/// <summary>
		/// The IHttpFilter that is processing the requests.
		/// </summary>
		internal IHttpFilter Instance;

		/// <summary>
		/// Constructs a new instance of InstanceEvents.
		/// </summary>
		/// <param name="instance">The filter whose handlers are collected.</param>
		internal InstanceEvents(IHttpFilter instance)
		{
			// Kept so ProxyInstance can report errors against the filter's type and dispose it at
			// shutdown.
			Instance = instance;
		}

		#region IFilterEvents Members

		/// <summary>
		/// Field-like events: each stays null until a handler is attached, which is exactly what
		/// EnumerateEvents tests.
		/// </summary>
		public event EventHandler<RawDataEventArgs> ReadRawData;

		public event EventHandler<PreProcHeadersEventArgs> PreProcHeaders;

		public event EventHandler<UrlMapEventArgs> UrlMap;

		public event EventHandler<AuthenticationEventArgs> Authentication;

		public event EventHandler<AccessDeniedEventArgs> AccessDenied;

		public event EventHandler<AuthCompleteEventArgs> AuthComplete;

		public event EventHandler<SendResponseEventArgs> SendResponse;

		public event EventHandler<RawDataEventArgs> SendRawData;

		public event EventHandler<ContextEventArgs> EndOfRequest;

		public event EventHandler<LogEventArgs> Log;

		public event EventHandler<ContextEventArgs> EndOfNetSession;


		internal virtual void OnReadRawData(RawDataEventArgs e)
		{
			// Copying to a local before the null check keeps a handler removed on another thread
			// between check and call from causing a null invocation; every On method uses the same
			// pattern.
			EventHandler<RawDataEventArgs> handler = ReadRawData;
			// With no handler the call does nothing, which is the case when native code sends a
			// notification that only another filter asked for.
			if (handler != null)
				handler(this, e);
		}

		internal virtual void OnPreProcHeaders(PreProcHeadersEventArgs e)
		{
			EventHandler<PreProcHeadersEventArgs> handler = PreProcHeaders;
			if (handler != null)
				handler(this, e);
		}

		internal virtual void OnUrlMap(UrlMapEventArgs e)
		{
			EventHandler<UrlMapEventArgs> handler = UrlMap;
			if (handler != null)
				handler(this, e);
		}

		internal virtual void OnAuthentication(AuthenticationEventArgs e)
		{
			EventHandler<AuthenticationEventArgs> handler = Authentication;
			if (handler != null)
				handler(this, e);
		}

		internal virtual void OnAccessDenied(AccessDeniedEventArgs e)
		{
			EventHandler<AccessDeniedEventArgs> handler = AccessDenied;
			if (handler != null)
				handler(this, e);
		}

		internal virtual void OnAuthComplete(AuthCompleteEventArgs e)
		{
			EventHandler<AuthCompleteEventArgs> handler = AuthComplete;
			if (handler != null)
				handler(this, e);
		}

		internal virtual void OnSendResponse(SendResponseEventArgs e)
		{
			EventHandler<SendResponseEventArgs> handler = SendResponse;
			if (handler != null)
				handler(this, e);
		}

		internal virtual void OnSendRawData(RawDataEventArgs e)
		{
			EventHandler<RawDataEventArgs> handler = SendRawData;
			if (handler != null)
				handler(this, e);
		}

		internal virtual void OnEndOfRequest(ContextEventArgs e)
		{
			EventHandler<ContextEventArgs> handler = EndOfRequest;
			if (handler != null)
				handler(this, e);
		}

		internal virtual void OnLog(LogEventArgs e)
		{
			EventHandler<LogEventArgs> handler = Log;
			if (handler != null)
				handler(this, e);
		}

		internal virtual void OnEndOfNetSession(ContextEventArgs e)
		{
			EventHandler<ContextEventArgs> handler = EndOfNetSession;
			if (handler != null)
				handler(this, e);
		}

		#endregion

		/// <summary>
		/// Reads subscriptions at the moment of the call; Register calls it right after Init, so
		/// handlers attached later add no flags and fire only if another filter requested the same
		/// notification. Example: handlers on only PreProcHeaders and Log give 0x4000 | 0x200 =
		/// 0x4200.
		/// </summary>
		internal FilterEvent EnumerateEvents()
		{
			FilterEvent events = (FilterEvent)0;

			if (this.ReadRawData != null)
				events |= FilterEvent.ReadRawData;

			if (this.PreProcHeaders != null)
				events |= FilterEvent.PreProcHeaders;

			if (this.Authentication != null)
				events |= FilterEvent.Authentication;

			if (this.UrlMap != null)
				events |= FilterEvent.UrlMap;

			if (this.AuthComplete != null)
				events |= FilterEvent.AuthComplete;

			if (this.AccessDenied != null)
				events |= FilterEvent.AccessDenied;

			if (this.SendResponse != null)
				events |= FilterEvent.SendResponse;

			if (this.SendRawData != null)
				events |= FilterEvent.SendRawData;

			if (this.EndOfRequest != null)
				events |= FilterEvent.EndOfRequest;

			if (this.Log != null)
				events |= FilterEvent.Log;

			if (this.EndOfNetSession != null)
				events |= FilterEvent.EndOfNetSession;

			// Zero when the filter attached no handlers.
			return events;
		}
	}
}
