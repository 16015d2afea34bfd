/*
 * Lists the eleven notifications a filter can attach handlers to in Init; ReadRawData and
 * SendRawData share RawDataEventArgs, and EndOfRequest and EndOfNetSession share ContextEventArgs.
 */
using System;

namespace MivaVia.Web
{
	public interface IFilterEvents
	{
		event EventHandler<RawDataEventArgs> ReadRawData;
		event EventHandler<PreProcHeadersEventArgs> PreProcHeaders;
		event EventHandler<UrlMapEventArgs> UrlMap;
		event EventHandler<AuthenticationEventArgs> Authentication;
		event EventHandler<AccessDeniedEventArgs> AccessDenied;
		event EventHandler<AuthCompleteEventArgs> AuthComplete;
		event EventHandler<SendResponseEventArgs> SendResponse;
		event EventHandler<RawDataEventArgs> SendRawData;
		event EventHandler<ContextEventArgs> EndOfRequest;
		event EventHandler<LogEventArgs> Log;
		event EventHandler<ContextEventArgs> EndOfNetSession;
	}
}
