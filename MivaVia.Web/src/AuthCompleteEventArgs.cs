/*
 * Event arguments that carry an AuthCompleteEvent through the FilterEventArgs base.
 */
namespace MivaVia.Web
{
	public class AuthCompleteEventArgs : FilterEventArgs<AuthCompleteEvent>
	{
		internal AuthCompleteEventArgs(AuthCompleteEvent context) : base(context)
		{
		}
	}
}
