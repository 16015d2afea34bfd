/*
 * Wraps the exported functions of the native filter module and the system FormatMessage call,
 * turning a NativeContext into the raw context and event pointers each export needs. Reads of
 * variable-length text first try a fixed 1024-character buffer and retry once at the size the
 * native side leaves in the length argument. Wrappers that check a result read the last Win32
 * error right after the call and map it to null, a header exception or NativeException, and byte
 * arrays are pinned for the length of each native call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MivaVia.Web
{
	internal static class NativeMethods
	{
		private const string NATIVE_DLL = "filter_isapi.dll";

		internal const int SF_MAX_USERNAME		= 257;
		internal const int SF_MAX_PASSWORD		= 257;
		internal const int SF_FIXEDBUFFER		= 1024;
		/// <summary>
		/// Named Win32 error codes, compared below against the results of GetLastWin32Error.
		/// </summary>
		internal const int ERROR_INSUFFICIENT_BUFFER = 122;
		internal const int ERROR_INVALID_INDEX	= 1413;
		internal const int ERROR_INVALID_PARAMETER = 87;
		internal const int ERROR_NOT_SUPPORTED  = 50;
		internal const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
		internal const int MIN_HEADER_COUNT		= 30;
		internal const int MIN_VARIABLE_COUNT		= 30;

		/// <summary>
		/// Imported without SetLastError; the wrapper relies only on its returned count.
		/// </summary>
		[DllImport("Kernel32.dll", CharSet=CharSet.Ansi)]
		extern static int FormatMessage(int flags, IntPtr sourcePtr, int errorCode, int languageId, StringBuilder buffer, int len, string[] arguments);

		#region Native API
		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi, SetLastError=true)]
		extern static bool Cb_IsSecure(IntPtr contextPtr);

		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi, SetLastError=true)]
		extern static bool Cb_GetVariable(IntPtr contextPtr, string variableName, StringBuilder variableValueBuffer, ref int variableValueLen);

		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi, SetLastError=true)]
		extern static bool Cb_GetHeader(IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType, string headerName, StringBuilder headerValueBuffer, ref int headerValueLen);

		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi, SetLastError=true)]
		extern static bool Cb_SetHeader(IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType, string headerName, string headerValue);

		/// <summary>
		/// The void exports return no status, so their wrappers cannot detect failure and only hand
		/// over buffers.
		/// </summary>
		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi)]
		extern static void Cb_GetUrlMap(IntPtr eventPtr, StringBuilder urlBuffer, int urlLength, StringBuilder pathBuffer, int pathLength);

		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi)]
		extern static void Cb_SetUrlMap(IntPtr eventPtr, string pathBuffer);

		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi)]
		extern static void Cb_GetUserPass(IntPtr eventPtr, StringBuilder userBuffer, int userLen, StringBuilder passBuffer, int passLen);

		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi)]
		extern static void Cb_SetUserPass(IntPtr eventPtr, string userBuffer, string passBuffer);

		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi)]
		extern static void Cb_GetAccessDenied(IntPtr eventPtr, StringBuilder urlBuffer, int urlLength, StringBuilder pathBuffer, int pathLength);

		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi, SetLastError=true)]
		extern unsafe static bool Cb_WriteClient(IntPtr contextPtr, byte* bytesBuffer, int bytesLen);

		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi)]
		extern unsafe static void Cb_ReadRaw(IntPtr eventPtr, byte* bytesBuffer, int bytesLen);

		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi, SetLastError=true)]
		extern unsafe static bool Cb_WriteRaw(IntPtr contextPtr, IntPtr eventPtr, byte* bytesBuffer, int bytesLen);

		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi)]
		extern static void Cb_GetLog(IntPtr eventPtr, StringBuilder clientHostNameBuffer, int clientHostNameLength, StringBuilder clientUserNameBuffer, int clientUserNameLength, StringBuilder serverNameBuffer, int serverNameLength, StringBuilder operationBuffer, int operationLength, StringBuilder targetBuffer, int targetLength, StringBuilder parametersBuffer, int parametersLength);

		[DllImport(NativeMethods.NATIVE_DLL, CharSet=CharSet.Ansi, SetLastError=true)]
		extern static bool Cb_SetLog(IntPtr contextPtr, IntPtr eventPtr, string clientHostNameBuffer, string clientUserNameBuffer, string serverNameBuffer, string operationBuffer, string targetBuffer, string parametersBuffer, int dwHttpStatus, int dwWin32Status, int dwBytesSent, int dwBytesRecvd, int msTimeForProcessing);
		#endregion
		internal static bool IsSecure(NativeContext nativeContext)
		{
			return NativeMethods.Cb_IsSecure(nativeContext.ContextPtr);
		}

		internal static string GetVariable(NativeContext nativeContext, string variableName)
		{
			// The capacity is passed in as the buffer length; the export updates variableValueLen
			// through ref, and that value sizes the retry.
			StringBuilder variableValueBuffer	= new StringBuilder(NativeMethods.SF_FIXEDBUFFER);
			int variableValueLen						= variableValueBuffer.Capacity;

			bool success		= NativeMethods.Cb_GetVariable(nativeContext.ContextPtr, variableName, variableValueBuffer, ref variableValueLen);
			// The error is read at once, before any other call can replace the thread's last
			// error.
			int nativeError	= Marshal.GetLastWin32Error();

			if (success)
			{
				return variableValueBuffer.ToString();
			}

			// Only ERROR_INSUFFICIENT_BUFFER earns a retry: a 3000-character value fails against
			// 1024 slots, and the second call uses a builder whose capacity is whatever length the
			// first call left in variableValueLen.
			if (NativeMethods.ERROR_INSUFFICIENT_BUFFER == nativeError)			
			{
				variableValueBuffer	= new StringBuilder(variableValueLen);
				success	= NativeMethods.Cb_GetVariable(nativeContext.ContextPtr, variableName, variableValueBuffer, ref variableValueLen);
				nativeError	= Marshal.GetLastWin32Error();

				if (success)
				{
					return variableValueBuffer.ToString();
				}
			}

			// ERROR_INVALID_INDEX from either attempt is treated as an absent variable and yields
			// null; every other failure throws NativeException.
			if (NativeMethods.ERROR_INVALID_INDEX == nativeError)
			{
				return null;
			}

			throw new NativeException(nativeError);
		}

		internal static string GetHeader(NativeContext nativeContext, string headerName)
		{
			// Uses the same two-step read as GetVariable, but also passes the event pointer and
			// event type to the export.
			StringBuilder headerValueBuffer	= new StringBuilder(NativeMethods.SF_FIXEDBUFFER);
			int headerValueLen 					= headerValueBuffer.Capacity;

			bool success	= NativeMethods.Cb_GetHeader(nativeContext.ContextPtr, nativeContext.EventPtr, nativeContext.EventType, headerName, headerValueBuffer, ref headerValueLen);
			int nativeError 	= Marshal.GetLastWin32Error();

			if (success)
			{
				return headerValueBuffer.ToString();
			}

			if (NativeMethods.ERROR_INSUFFICIENT_BUFFER == nativeError)			
			{
				headerValueBuffer	= new StringBuilder(headerValueLen);                
				success	= NativeMethods.Cb_GetHeader(nativeContext.ContextPtr, nativeContext.EventPtr, nativeContext.EventType, headerName, headerValueBuffer, ref headerValueLen);
				nativeError = Marshal.GetLastWin32Error();

				if (success)
				{
					return headerValueBuffer.ToString();
				}
			}

			// Absent headers yield null, so callers must handle null as well as exceptions.
			if (NativeMethods.ERROR_INVALID_INDEX == nativeError)
			{
				return null;
			}

			throw new NativeException(nativeError);
		}

		internal static void SetHeader(NativeContext nativeContext, string headerName, string headerValue)
		{
			bool success			= NativeMethods.Cb_SetHeader(nativeContext.ContextPtr, nativeContext.EventPtr, nativeContext.EventType, headerName, headerValue);
			int nativeError 	= Marshal.GetLastWin32Error();

			// MalformedHeaderException keeps the native code as an inner NativeException; any code
			// not mapped here becomes a plain NativeException.
			if (!success)
			{
				if (NativeMethods.ERROR_INVALID_PARAMETER == nativeError)
				{
					throw new MalformedHeaderException(headerName, nativeError);
				}

				if (NativeMethods.ERROR_NOT_SUPPORTED == nativeError)
				{
					throw new NotSupportedHeaderException(headerName, nativeError);
				}

				throw new NativeException(nativeError);
			}
		}

		internal static void GetUrlMap(NativeContext nativeContext, NativeString url, NativeString path)
		{
			// Both buffers are handed over with their NativeLength; only the event pointer is
			// used, and no error is reported back.
			NativeMethods.Cb_GetUrlMap(nativeContext.EventPtr, url.Builder, url.NativeLength, path.Builder, path.NativeLength);
		}

		internal static void SetUrlMap(NativeContext nativeContext, string pathBuffer)
		{
			// The new path goes to the native side as an ANSI string, and there is no return value
			// to check.
			NativeMethods.Cb_SetUrlMap(nativeContext.EventPtr, pathBuffer);
		}

		internal static void GetUserPass(NativeContext nativeContext, NativeString user, NativeString pass)
		{
			// Fills the user and password buffers in one call, the same way GetUrlMap fills its
			// two buffers.
			NativeMethods.Cb_GetUserPass(nativeContext.EventPtr, user.Builder, user.NativeLength, pass.Builder, pass.NativeLength);			
		}

		internal static void SetUserPass(NativeContext nativeContext, string userBuffer, string passBuffer)
		{
			NativeMethods.Cb_SetUserPass(nativeContext.EventPtr, userBuffer, passBuffer);
		}

		internal static void GetAccessDenied(NativeContext nativeContext, NativeString url, NativeString path)
		{
			// Uses the same buffer pattern as GetUrlMap, for the access-denied data.
			NativeMethods.Cb_GetAccessDenied(nativeContext.EventPtr, url.Builder, url.NativeLength, path.Builder, path.NativeLength);
		}

		internal static void WriteClient(NativeContext nativeContext, byte[] bytes)
		{
			unsafe
			{
				// fixed pins the array so the collector cannot move it while native code uses it;
				// an empty array pins to a null pointer with length 0.
				fixed (byte* bytesBuffer = bytes)
				{
					if (!NativeMethods.Cb_WriteClient(nativeContext.ContextPtr, bytesBuffer, bytes.Length))
					{
						throw new NativeException(Marshal.GetLastWin32Error());
					}
				}
			}
		}

		internal static void ReadRaw(NativeContext nativeContext, byte[] bytes)
		{
			unsafe
			{
				fixed (byte* bytesBuffer = bytes)
				{
					NativeMethods.Cb_ReadRaw(nativeContext.EventPtr, bytesBuffer, bytes.Length);
				}
			}
		}
		
		internal static void WriteRaw(NativeContext nativeContext, byte[] bytes)
		{
			unsafe
			{
				fixed (byte* bytesBuffer = bytes)
				{
					// Unlike WriteClient, this also passes the event pointer; a failure likewise
					// throws with the last Win32 error.
					if (!NativeMethods.Cb_WriteRaw(nativeContext.ContextPtr, nativeContext.EventPtr, bytesBuffer, bytes.Length))
					{
						throw new NativeException(Marshal.GetLastWin32Error());
					}
				}
			}
		}

		internal static void GetLog(NativeContext nativeContext, LogBuffers logBuffers)
		{
			// The six buffers go in a fixed order (host, user, server, operation, target,
			// parameters), which must match the export's parameter order.
			NativeMethods.Cb_GetLog(nativeContext.EventPtr, logBuffers._clientHostName.Builder, logBuffers._clientHostName.NativeLength, 
				logBuffers._clientUserName.Builder, logBuffers._clientUserName.NativeLength,
				logBuffers._serverName.Builder, logBuffers._serverName.NativeLength,
				logBuffers._operation.Builder, logBuffers._operation.NativeLength,
				logBuffers._target.Builder, logBuffers._target.NativeLength, 
				logBuffers._parameters.Builder, logBuffers._parameters.NativeLength);
		}

		internal static void SetLog(NativeContext nativeContext, LogBuffers logBuffers, int dwHttpStatus, int dwWin32Status, int dwBytesSent, int dwBytesRecvd, int msTimeForProcessing)
		{
			// Strings not marked Setted go as null rather than their current text; all five
			// numbers are always sent.
			if (!NativeMethods.Cb_SetLog(nativeContext.ContextPtr, nativeContext.EventPtr, 
					logBuffers._clientHostName.Setted ? logBuffers._clientHostName.Data : null, 
					logBuffers._clientUserName.Setted ? logBuffers._clientUserName.Data : null, 
					logBuffers._serverName.Setted ? logBuffers._serverName.Data : null, 
					logBuffers._operation.Setted ? logBuffers._operation.Data : null, 
					logBuffers._target.Setted ? logBuffers._target.Data : null, 
					logBuffers._parameters.Setted ? logBuffers._parameters.Data : null, 
					dwHttpStatus, dwWin32Status, dwBytesSent, dwBytesRecvd, msTimeForProcessing))
			{
				throw new NativeException(Marshal.GetLastWin32Error());
			}
		}

		internal static string FormatMessage(int nativeError)
		{
			int length;
			StringBuilder sb;

			sb = new StringBuilder(NativeMethods.SF_FIXEDBUFFER);
			// Language 0 and no inserts are passed; a return of 0 means no message was produced,
			// and the fallback text is returned.
			length = NativeMethods.FormatMessage(NativeMethods.FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, nativeError, 0, sb, sb.Capacity, null);
			if (length == 0)
			{
				return string.Format("Unknown error code {0}", nativeError);
			}

			// The trimming below uses the builder's own length, not the returned count.
			length = sb.Length;

			// Remove trailing dots and spaces
			for(; length > 0; length--)
			{
				// Every character at or below space, which covers CR and LF, is trimmed along with
				// dots; for example "Some text.\r\n" ends as "Some text", and a message made only
				// of such characters becomes empty.
				char c = sb[length-1];
				if (c > ' ' && c != '.')
				{
					break;
				}
			}

			return sb.ToString(0, length);
		}
	}
}
