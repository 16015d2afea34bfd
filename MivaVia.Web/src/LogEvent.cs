/*
 * Exposes the log record of a request for reading and rewriting: the six string fields live in
 * native buffers sized by the lengths passed in, while the five numbers arrive as values. Any
 * setter marks the record as overwritten, and Update then writes the whole record back through
 * SetLog before running the base update; if nothing was set, no native write happens.
 */
using System;

namespace MivaVia.Web
{
	public class LogEvent : ContextEvent 
	{
		/// <summary>
		/// Set by every property setter and never cleared, so once any field changes, each later
		/// Update call sends the record again.
		/// </summary>
		private bool				_overwritten;
		private LogBuffers	_logBuffers;

		private NativeData<int>	_httpStatus;
		private NativeData<int>	_win32Status;
		private NativeData<int>	_bytesSent;
		private NativeData<int>	_bytesRecvd;
		private NativeData<int>	_msTimeForProcessing;

		internal LogEvent(NativeContext nativeContext, int clientHostNameLength, int clientUserNameLength, int serverNameLength, int operationLength, int targetLength, int parametersLength, int httpStatus, int win32Status, int bytesSent, int bytesRecvd, int msTimeForProcessing) : base(nativeContext)
		{
			// One getter is shared by all six strings, since GetLog fills every buffer in a single
			// call.
			NativeGetter getter	= new NativeGetter(Populate);
			_logBuffers					= new LogBuffers();
			_logBuffers._clientHostName	= new NativeString(clientHostNameLength, getter);
			_logBuffers._clientUserName	= new NativeString(clientUserNameLength, getter);
			_logBuffers._serverName			= new NativeString(serverNameLength, getter);
			_logBuffers._operation			= new NativeString(operationLength, getter);
			_logBuffers._target				= new NativeString(targetLength, getter);
			_logBuffers._parameters			= new NativeString(parametersLength, getter);

			// Numbers are wrapped in NativeData so they are read and written through the same Data
			// property as the strings.
			_httpStatus		= new NativeData<int>(httpStatus);
			_win32Status	= new NativeData<int>(win32Status);
			_bytesSent		= new NativeData<int>(bytesSent);
			_bytesRecvd		= new NativeData<int>(bytesRecvd);
			_msTimeForProcessing	= new NativeData<int>(msTimeForProcessing);
		}

		public string ClientHostName
		{
			get
			{
				return _logBuffers._clientHostName.Data;
			}
			set
			{
				// Empty strings are rejected too, with ArgumentNullException; the same check
				// guards each string setter below.
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentNullException("value", "The client host name cannot be null or empty");
				}
				_overwritten = true;
				_logBuffers._clientHostName.Data = value;
			}
		}

		public string ClientUserName
		{
			get
			{
				return _logBuffers._clientUserName.Data;
			}
			set
			{				
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentNullException("value", "The client user name cannot be null or empty");
				}
				_overwritten = true;
				_logBuffers._clientUserName.Data = value;
			}
		}

		public string ServerName
		{
			get
			{
				return _logBuffers._serverName.Data;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentNullException("value", "The server name cannot be null or empty");
				}
				_overwritten = true;
				_logBuffers._serverName.Data = value;
			}
		}

		public string Operation
		{
			get
			{
				return _logBuffers._operation.Data;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentNullException("value", "The operation cannot be null or empty");
				}
				_overwritten = true;
				_logBuffers._operation.Data = value;
			}
		}

		public string Target
		{
			get
			{
				return _logBuffers._target.Data;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentNullException("value", "The target cannot be null or empty");
				}
				_overwritten = true;
				_logBuffers._target.Data = value;				
			}
		}

		public string Parameters
		{
			get
			{
				return _logBuffers._parameters.Data;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentNullException("value", "The parameters cannot be null or empty");
				}
				_overwritten = true;
				_logBuffers._parameters.Data = value;
			}
		}

		public int LogHttpStatus
		{
			get
			{
				return _httpStatus.Data;
			}
			// Numeric setters accept any value, including negatives and zero.
			set
			{
				_overwritten = true;
				_httpStatus.Data = value;
			}
		}

		public int Win32Status
		{
			get
			{
				return _win32Status.Data;
			}
			set
			{
				_overwritten = true;
				_win32Status.Data = value;
			}
		}

		public int BytesSent
		{
			get
			{
				return _bytesSent.Data;
			}
			set
			{
				_overwritten = true;
				_bytesSent.Data = value;
			}
		}

		public int BytesRecvd
		{
			get
			{
				return _bytesRecvd.Data;
			}
			set
			{
				_overwritten = true;
				_bytesRecvd.Data = value;
			}
		}

		public int MsTimeForProcessing
		{
			get
			{
				return _msTimeForProcessing.Data;
			}
			set
			{
				_overwritten = true;
				_msTimeForProcessing.Data = value;
			}
		}

		private void Populate()
		{
			NativeMethods.GetLog(NativeContext, _logBuffers);
		}

		internal override FilterStatus Update()
		{
			if (_overwritten)
			{
				// SetLog sends strings that were never set as null, while all five numbers go as
				// currently held, whether changed or not.
				NativeMethods.SetLog(NativeContext, _logBuffers, _httpStatus.Data, _win32Status.Data, _bytesSent.Data, _bytesRecvd.Data, _msTimeForProcessing.Data);
			}

			return base.Update();
		}
	}
}
