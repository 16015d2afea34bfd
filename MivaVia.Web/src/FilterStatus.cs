namespace MivaVia.Web
{
	/// <summary>
	/// This enumeration provides a list of Filter return values.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
	public enum FilterStatus
	{
		/// <summary>
		/// The filter has handled the notification and no other filters will be notified of this notification. 
		/// The request is finished (unless there is an error) and a log entry generated. Send an 
		/// SF_NOTIFY_SEND_RESPONSE notification before you return this status code.
		/// </summary>
		Finished = 0x08000000,
		
		/// <summary>
		/// This filter, and any other filters, will not be notified of this notification. The request is 
		/// finished and a log entry will be generated. However, the connection's Keep-Alive setting is honored. 
		/// This means that another request may come in on the session, and its notifications will then be generated. 
		/// Send an SF_NOTIFY_SEND_RESPONSE notification before you return this status code.
		/// </summary>
		FinishedKeepConn = 0x08000001,
		
		/// <summary>
		/// This filter did not handle the notification. Continue processing notifications and call the next filter.
		/// </summary>
		NextNotification = 0x08000002,
		
		/// <summary>
		/// This filter did handle the notification. Continue processing notifications and send the notification to 
		/// other filters. Break if appropriate. 
		/// </summary>
		HandledNotification = 0x08000003,
		
		/// <summary>
		/// NOT RECOMMENDED; USE SetLastError! This filter has encountered an error or had notification sent to it that was unexpected. 
		/// A Web server event log entry is generated.
		/// </summary>
		Error = 0x08000004,
		
		/// <summary>
		/// This filter did handle the ReadRawData notification (the asynchronous read request may have succeeded or failed). 
		/// IIS will simply schedule a new read by calling this filter or the main server read routines of IIS. 
		/// Filters are most likely to return this value after receiving a ReadRawData notification and scheduling 
		/// another ReadRawData notification.
		/// </summary>
		ReadNext = 0x08000005
	}
}
