/*
 * Event arguments that hand a LogEvent to handlers; only this assembly creates them.
 */
namespace MivaVia.Web
{
    public class LogEventArgs : FilterEventArgs<LogEvent>
    {
        #region Constructors

            internal LogEventArgs(LogEvent context) : base(context)
            {
            }

        #endregion
    }
}
