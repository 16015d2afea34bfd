namespace MivaVia.Web
{
	/// <summary>
	/// Provides access to event specific data for when the AccessDenied event is fired.
	/// </summary>
	public class AccessDeniedEventArgs : FilterEventArgs<AccessDeniedEvent>
	{
		/// <summary>
		/// Only the host creates these, wrapping the event context for one notification.
		/// </summary>
		internal AccessDeniedEventArgs(AccessDeniedEvent context) : base(context)
		{
		}
	}
}
