/*
 * Event arguments that hand a plain ContextEvent to handlers; only this assembly creates them.
 */
namespace MivaVia.Web
{
    public class ContextEventArgs : FilterEventArgs<ContextEvent>
    {
        #region Constructors

            internal ContextEventArgs(ContextEvent context) : base(context)
            {
            }

        #endregion
    }
}
