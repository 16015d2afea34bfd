/*
 * Event arguments that hand a RawDataEvent to handlers; only this assembly creates them.
 */
namespace MivaVia.Web
{
    public class RawDataEventArgs : FilterEventArgs<RawDataEvent>
    {
        #region Constructors

            internal RawDataEventArgs(RawDataEvent context) : base(context)
            {
            }

        #endregion
    }
}
