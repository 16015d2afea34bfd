/*
 * Response header notification that exposes the status line through the Status pseudo-header, and
 * the numeric status the native side supplied at construction.
 */
namespace MivaVia.Web
{
    public class ResponseHeadersEvent : HeadersEvent
    {
        #region Private fields

            private NativeData<int> _httpStatus;

        #endregion

        #region Constructors

            internal ResponseHeadersEvent(NativeContext nativeContext, int httpStatus) : base(nativeContext)
            {
                // NativeData keeps the original status and marks it as set on any assignment.
                _httpStatus = new NativeData<int>(httpStatus);
            }

        #endregion

        #region Public methods

            public string ResponseLine
            {
                get
                {
                    // Goes through Headers like any other header, so HeadersEvent.Update sends a
                    // change.
                    return Headers[HttpHeader.Status];
                }
                set
                {
                    Headers[HttpHeader.Status] = value;
                }
            }

            public int HttpStatus
            {
                get
                {
                    return _httpStatus.Data;
                }
                set
                {
                    // The change is only tracked in NativeData; no Update sends it back.
                    _httpStatus.Data = value;
                }
            }

        #endregion
    }
}
