using System;
using System.Runtime.InteropServices;

namespace MivaVia.Web.Hosting
{
	/// <summary>
	/// Proxy interface (what is directly invoked by native code)
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
	public interface IProxyInstance
	{
		/// <summary>
		/// Provides access to the registration mechanisms for receiving events.
		/// </summary>
		FilterEvent Register();

		/// <summary>
		/// Creates the object that is used to store stage specific data between events
		/// in a specific HTTP request.
		/// </summary>
		IProxySession CreateSession();

		/// <summary>
		/// Handles both ReadRawData and SendRawData; eventType selects which, and other values
		/// return NextNotification.
		/// </summary>
		FilterStatus OnRawData(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType, int rawLength);
		FilterStatus OnPreProcHeaders(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType);
		FilterStatus OnUrlMap(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType, int urlLength, int pathLength);
		FilterStatus OnAuthentication(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType);
		FilterStatus OnAccessDenied(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType, int urlLength, int pathLength, AccessDeniedReason reason);
		FilterStatus OnAuthComplete(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType, IntPtr token);
		FilterStatus OnSendResponse(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType, int httpStatus);
		FilterStatus OnLog(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType,
			int clientHostNameLength, int clientUserNameLength, int serverNameLength,
			int operationLength, int targetLength, int parametersLength,
			int httpStatus, int win32Status, int bytesSent, int bytesRecvd, int msTimeForProcessing);
		/// <summary>
		/// Handles both EndOfRequest and EndOfNetSession; eventType selects which.
		/// </summary>
		FilterStatus OnEndRequest(IProxySession session, IntPtr contextPtr, FilterEvent eventType);

		/// <summary>
		/// Provides an opportunity to release any resources that the registered objects may be using.
		/// </summary>
		void Shutdown();
	}
}
