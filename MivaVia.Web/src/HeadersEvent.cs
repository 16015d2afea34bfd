/*
 * Base for header notifications. Edits made through Headers are recorded in a dictionary shared
 * with HttpHeaders, and Update replays them to the native context.
 */
using System.Collections.Generic;

namespace MivaVia.Web
{
    public abstract class HeadersEvent : ContextEvent
    {
        #region Private fields
        
            private HttpHeaders _headers;
            private Dictionary<string, string> _setCollection;
        
        #endregion

        #region Constructors

            internal HeadersEvent(NativeContext nativeContext) : base(nativeContext)
            {
                _setCollection = new Dictionary<string, string>();
                // HttpHeaders receives this same dictionary and fills it on Add, Set and Remove,
                // storing removals as empty strings.
                _headers = new HttpHeaders(nativeContext, _setCollection);
            }

        #endregion

        #region Public properties

            public HttpHeaders Headers
            {
                get
                {
                    return _headers;
                }
            }

        #endregion

        #region Internal methods

            internal override FilterStatus Update()
            {
                foreach (string name in _setCollection.Keys)
                {
                    // Each recorded name is sent once with its last value, before the base class
                    // writes client bytes.
                    NativeMethods.SetHeader(NativeContext, name, _setCollection[name]);
                }

                return base.Update();
            }

        #endregion
    }
}
