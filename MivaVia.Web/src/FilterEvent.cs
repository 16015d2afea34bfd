using System;

namespace MivaVia.Web
{
	/// <summary>
	/// Indicates which events should be handled by the filter.
	/// </summary>
	[Flags]
	[System.Runtime.InteropServices.ComVisible(true)]
	public enum FilterEvent
	{
		/// <summary>
		/// Intercept all raw-data read notifications from client. 
		/// ReadRawData notifications enable filters to preprocess or replace the incoming HTTP request data before IIS uses it.
		/// </summary>
		ReadRawData = 0x00008000,

		/// <summary>
		/// Intercept all requests to preprocess headers. 
		/// PreProcHeaders notifications enable filters to preprocess or change HTTP request headers. 
		/// The filter will be able to access the URL sent by the client.
		/// </summary>
		/// <remarks>
		/// If the filter intercepts this notification and sets the HTTP 
		/// status code or sets an error status on the request, the URL normalization step 
		/// and the AuthenticationEvent event are skipped. PreProcHeaders notifications are typically 
		/// asynchronous notifications. Therefore, a filter cannot modify the entity body of the 
		/// request (but can modify request headers); and an AuthenticationEvent event cannot be skipped. 
		/// All filters should handle this notification to keep other security-related filters from 
		/// being circumvented, and only file-level filters should handle this notification.
		/// </remarks>
		PreProcHeaders = 0x00004000,

		/// <summary>
		/// Intercept all authentication requests. AuthenticationEvent notifications enable filters 
		/// to handle processing normally performed by IIS to determine the security account under which the 
		/// client will be operating.
		/// </summary>
		/// <remarks>
		/// If a filter intercepts AUTHENTICATION notifications, it is expected to accept (or deny) 
		/// one or more forms of authentication such as Basic, Digest, Windows Integrated, client certificate 
		/// authentication, or enhanced authentication. 
		/// 
		/// Filters that are interested in SF_NOTIFY_AUTHENTICATION notifications often handle 
		/// filter loading (SF_NOTIFY_SECURE_PORT), SSL client authentication at connection time 
		/// (SF_NOTIFY_READ_RAW_DATA), authentication (SF_NOTIFY_AUTHENTICATION), and 
		/// authentication-complete (SF_NOTIFY_AUTH_COMPLETE) events. 
		/// 
		/// When a filter receives an SF_NOTIFY_AUTHENTICATION notification, only headers that
		/// were sent and not yet read can be retrieved. They are always queried from the context. 
		/// 
		/// A pointer to the name of the custom authentication type passed 
		/// in the pfc->pszData member (NULL for standard authentication schemes) is included with 
		/// this notification. When the filter sends the new server variables, the filter sets the 
		/// AUTH_TYPE server variable.
		/// </remarks>
		Authentication = 0x00002000,

		/// <summary>
		/// Intercept the mapping of URLs to physical paths.
		/// </summary>
		UrlMap = 0x00001000,

		/// <summary>
		/// Intercepts notifications when a resource request is denied because of insufficient access. 
		/// AccessDenied notifications indicate that the user and resource are valid, but the users 
		/// privileges are insufficient for the request.
		/// </summary>
		/// <remarks>
		/// Filters can then promt for a new username and password, if appropriate, and retry the 
		/// request or perform any other processing. If, during processing of this event, a filter 
		/// changes the request sufficiently. The filter can claim the event and respond directly without 
		/// sending it again to the Web server's authentication algorithms. When the request was denied because 
		/// the preprocessed headers supplied to the OnPreProcHeaders function were incorrect, the filter 
		/// should override that return value and return SF_STATUS_REQ_HANDLED_NOTIFICATION. 
		/// This enables IIS to revalidate the user using the fixed headers.
		/// 
		/// Provide code to handle AccessDenieds that occur immediately after successful 
		/// authentication. An AccessDenied is signaled after the session is authenticated, 
		/// if the client does not have permission to access the resource requested.
		/// </remarks>
		AccessDenied = 0x00000800,

		/// <summary>
		/// Intercept all outgoing response headers from server. SendResponse notifications enable filters 
		/// to change the response the server sends to the client.
		/// </summary>
		SendResponse = 0x00000040,

		/// <summary>
		/// Intercept raw data being sent from the server. SendRawData notifications enable filters to 
		/// change the response the server sends to the client.
		/// </summary>
		SendRawData = 0x00000400,

		/// <summary>
		/// Intercept notification to log requests. Filters can supplement or preprocess the information 
		/// recorded by IIS logging. 
		/// </summary>
		Log = 0x00000200,

		/// <summary>
		/// Intercept notification when a session ends. 
		/// Sessions usually consist of one request.
		/// </summary>
		EndOfRequest = 0x00000080,

		/// <summary>
		/// Intercept notification when a session ends. 
		/// </summary>
		EndOfNetSession = 0x00000100,

		/// <summary>
		/// Asynchronous notification of user context creation or logon.
		/// The AuthCompleteEvent notification signals the filter that IIS has completed the processing for 
		/// user context and has set authentication information for the request.
		/// </summary>
		AuthComplete = 0x04000000,

	}
}
