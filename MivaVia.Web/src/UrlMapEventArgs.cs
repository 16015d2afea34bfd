/*
 * Event arguments that hand a UrlMapEvent to handlers; only this assembly creates them.
 */
namespace MivaVia.Web
{
    public class UrlMapEventArgs : FilterEventArgs<UrlMapEvent>
    {
        #region Constructors

            internal UrlMapEventArgs(UrlMapEvent context) : base(context)
            {
            }

        #endregion
    }
}
