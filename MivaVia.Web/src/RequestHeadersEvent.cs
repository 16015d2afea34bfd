/*
 * Request header notification with shortcuts for the method, URL and version. Each one is read and
 * written through the pseudo-header names of Headers.
 */
namespace MivaVia.Web 
{
    public class RequestHeadersEvent : HeadersEvent
    {
        #region Constructors

            internal RequestHeadersEvent(NativeContext nativeContext) : base(nativeContext)
            {
            }

        #endregion

        #region Public methods

            public string Method
            {
                get
                {
                    // HttpHeaders caches a read after the first native lookup. An assignment is
                    // recorded for HeadersEvent.Update and is seen by later reads at once, without
                    // a native call.
                    return Headers[HttpHeader.Method];
                }
                set
                {
                    Headers[HttpHeader.Method] = value;
                }
            }

            public string Url
            {
                get
                {
                    return Headers[HttpHeader.Url];
                }
                set
                {
                    Headers[HttpHeader.Url] = value;
                }
            }

            public string Version
            {
                get
                {
                    return Headers[HttpHeader.Version];
                }
                set
                {
                    Headers[HttpHeader.Version] = value;
                }
            }

        #endregion
    }
}
