/*
 * Event arguments that carry an AuthenticationEvent through the FilterEventArgs base.
 */
namespace MivaVia.Web
{
	public class AuthenticationEventArgs : FilterEventArgs<AuthenticationEvent>
	{
		internal AuthenticationEventArgs(AuthenticationEvent context) : base(context)
		{
		}
	}
}
