/*
 * Generic base for notification event arguments. It holds the event object given at construction
 * and exposes it read-only as Context, which is how handlers reach the event.
 */
using System;

namespace MivaVia.Web
{
    public abstract class FilterEventArgs<T> : EventArgs
    {
        #region Private fields

            private T _context;

        #endregion

        #region Constructors

            internal FilterEventArgs(T context)
            {
                _context = context;
            }

        #endregion

        #region Public properties

            public T Context
            {
                get
                {
                    return _context;
                }
            }

        #endregion
    }
}
