/*
 * Base for every filter notification. It wraps the native request context, exposes the session,
 * server variables and connection checks, and collects what a handler wants sent. Handlers only
 * record changes; Update, which subclasses override to push their own edits first, writes buffered
 * client bytes and returns the status chosen so far. ProcessError takes a separate path: it logs
 * the exception and answers the client directly.
 */
using System;
using System.Globalization;
using System.Text;

namespace MivaVia.Web
{
    public class ContextEvent
    {
        #region Private fields

            private NativeContext _nativeContext;
            private ServerVariables _serverVariables;
            /// <summary>
            /// Starts as NextNotification and changes only through TerminateRequest.
            /// </summary>
            private FilterStatus _status;
            /// <summary>
            /// Cache flag for IsSecureConnection, so the native check runs at most once per event.
            /// </summary>
            private bool _populated;
            private bool _isSecure;
            /// <summary>
            /// Client output accumulated by WriteClient. It stays null until the first call, and
            /// Update sends it as one block.
            /// </summary>
            private byte[] _bytes;

        #endregion

        #region Constructors

            internal ContextEvent(NativeContext nativeContext)
            {
                _nativeContext = nativeContext; 
                _status = FilterStatus.NextNotification;
                _serverVariables = new ServerVariables(nativeContext);   
            }

        #endregion

        #region Public properties

            public FilterSession Session
            {
                get
                {
                    return _nativeContext.Session;
                }
            }
            
            internal NativeContext NativeContext
            {
                get
                {
                    return _nativeContext; 
                }
            }

            public ServerVariables ServerVariables
            {
                get
                {
                    return _serverVariables;
                }
            }

            public bool IsLocal 
            {
                get
                {
                    string remoteAddr = ServerVariables[ServerVariable.REMOTE_ADDR];
                    // True for the IPv4 or IPv6 loopback address, or when the remote address
                    // equals the server's own LOCAL_ADDR; an empty or missing REMOTE_ADDR gives
                    // false.
                    return !string.IsNullOrEmpty(remoteAddr) && (remoteAddr == "127.0.0.1" || remoteAddr == "::1" || remoteAddr == ServerVariables[ServerVariable.LOCAL_ADDR]);
                }
            }

            public bool IsSecureConnection
            {
                get
                {
                    if (!_populated)
                    {
                        _populated = true;
                        _isSecure = NativeMethods.IsSecure(_nativeContext);
                    }

                    return _isSecure;
                }
            }

        #endregion

        #region Public methods

            public void WriteClient(byte[] data)
            {
                int index = 0;

                if (data == null)
                {
                    throw new ArgumentNullException("data", "The data cannot be null");
                }

                // Check the bytes
                if (_bytes == null)
                {
                    _bytes = new byte[data.Length];
                }
                else
                {
                    // Appending grows the array by copying. After writing 3 bytes and then 2,
                    // index is 3 and the new buffer holds 5; the old 3 bytes are copied in and the
                    // new 2 land at positions 3 and 4.
                    index = _bytes.Length;

                    byte[] buffer = new byte[_bytes.Length + data.Length];
                    Array.Copy(_bytes, buffer, _bytes.Length);
                    
                    _bytes = buffer;
                }

                // Copy back
                Array.Copy(data, 0, _bytes, index, data.Length);
            }

            public void TerminateRequest(bool keepConnection)
            {
                // Only records the status that Update later returns; keepConnection picks
                // FinishedKeepConn over Finished.
                _status = keepConnection ? FilterStatus.FinishedKeepConn : FilterStatus.Finished;
            }

        #endregion
        
        #region Internal methods

            internal virtual FilterStatus Update()
            {
                if (_bytes != null)
                {
                    NativeMethods.WriteClient(_nativeContext, _bytes);
                }

                return _status;
            }
            
            /// <summary>
            /// Both overloads log first and then send the error response; this one also records the
            /// instance type in the log entry.
            /// </summary>
            internal FilterStatus ProcessError(ContextEvent context, FilterEvent filterEvent, Type type, Exception exp)
            {
                EventHelper.WriteInstance(filterEvent, type, exp);
                return ProcessErrorImpl(context, filterEvent, type, exp);
            }

            internal FilterStatus ProcessError(ContextEvent context, FilterEvent filterEvent, Exception exp)
            {
                EventHelper.WriteEvent(filterEvent, exp);
                return ProcessErrorImpl(context, filterEvent, null, exp);
            }

        #endregion

        #region Private methods

            private FilterStatus ProcessErrorImpl(ContextEvent context, FilterEvent filterEvent, Type type, Exception exp)
            {
                string payload = ErrorPage.GetPayload(context, filterEvent, type, exp);
                // The error page is sent as a 200 response with Connection: Close. Date uses the
                // RFC 1123 "r" format, and Content-Length is the payload's character count.
                string template = "HTTP/1.1 200 OK\r\nDate: {0}\r\nContent-Length: {1}\r\nContent-Type: text/html\r\nConnection: Close\r\nServer: {2}\r\n\r\n";

                string responseHeader = string.Format(             
                        template,
                        DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture),
                        payload.Length,
                        ServerVariables[ServerVariable.SERVER_SOFTWARE]);

                // Written straight to the native context, bypassing the WriteClient buffer, and
                // the result is always Finished.
                NativeMethods.WriteClient(_nativeContext, Encoding.ASCII.GetBytes(responseHeader + payload)); 
                return FilterStatus.Finished;
            }

        #endregion
    }    
}
