/*
 * Event arguments that carry a ResponseHeadersEvent through the FilterEventArgs base.
 */
namespace MivaVia.Web
{
	public class SendResponseEventArgs : FilterEventArgs<ResponseHeadersEvent>
	{
		internal SendResponseEventArgs(ResponseHeadersEvent context) : base(context)
		{
		}
	}
}
