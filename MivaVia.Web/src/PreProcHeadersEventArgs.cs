/*
 * Event arguments that hand a RequestHeadersEvent to handlers; only this assembly creates them.
 */
namespace MivaVia.Web
{
    public class PreProcHeadersEventArgs : FilterEventArgs<RequestHeadersEvent>
    {
        #region Constructors

            internal PreProcHeadersEventArgs(RequestHeadersEvent context) : base(context)
            {
            }

        #endregion
    }
}
