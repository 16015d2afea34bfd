/*
 * Temporarily drops the calling thread's impersonation for the lifetime of an instance: the
 * constructor saves the thread's token and reverts to the process identity, and Dispose puts the
 * token back on the thread and closes it. Use it in a using block on one thread, since restoring
 * acts on whichever thread calls Dispose.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MivaVia.Web
{
	internal class ImpersonationContext : IDisposable
	{
		#region Native API
		[DllImport("kernel32.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		extern static IntPtr GetCurrentThread();

		private const int TOKEN_READ		= 0x00020008; 
		private const int TOKEN_IMPERSONATE = 0x0004; 

		[DllImport("advapi32.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		extern static bool OpenThreadToken(IntPtr ThreadHandle, uint DesiredAccess, bool OpenAsSelf, out IntPtr TokenHandle); 

		[DllImport("advapi32.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		extern static bool SetThreadToken(IntPtr pHandle, IntPtr hToken); 

		[DllImport("advapi32.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		extern static bool RevertToSelf();

		[DllImport("kernel32.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		extern static bool CloseHandle(IntPtr handle); 
		#endregion
		private IntPtr hToken = IntPtr.Zero; 
		private const int ERROR_NO_TOKEN = 1008;

		internal ImpersonationContext()
		{
			// OpenAsSelf is true, so the access check uses the process identity rather than the
			// impersonated one; a thread with no token fails with ERROR_NO_TOKEN, which is
			// expected and not traced, and then nothing is reverted or restored.
			if (!OpenThreadToken(GetCurrentThread(), (uint)ImpersonationContext.TOKEN_READ | ImpersonationContext.TOKEN_IMPERSONATE, true, out hToken)) 
			{
				int error		= Marshal.GetLastWin32Error();
				if (ImpersonationContext.ERROR_NO_TOKEN != error)
				{
					Trace.WriteLine("Unexpected error 0x" + error.ToString("x4") + " on OpenThreadToken", "Impersonation");
				}

				hToken		= IntPtr.Zero;
				return; 
			}

			if (!RevertToSelf())
			{
				int error		= Marshal.GetLastWin32Error();
				Trace.WriteLine("Failed to revert!, error 0x" + error.ToString("x4"), "Impersonation"); 
			}
		} 

		void IDisposable.Dispose() 
		{
			Dispose(true); 
			GC.SuppressFinalize(this); 
		} 

		protected virtual void Dispose(bool disposing) 
		{
			if (disposing && IntPtr.Zero != hToken)
			{ 
				// A null thread handle means the calling thread.
				if (!SetThreadToken(IntPtr.Zero, hToken))
				{ 
					int error		= Marshal.GetLastWin32Error();
					Trace.WriteLine("Could not reset cloak!, error 0x" + error.ToString("x4"), "Impersonation"); 
				} 
			}

			if (IntPtr.Zero != hToken)
			{
				if (!CloseHandle(hToken)) 
				{ 
					int error		= Marshal.GetLastWin32Error();
					Trace.WriteLine("Could not close cloak token!, error 0x" + error.ToString("x4"), "Impersonation"); 
				}
				hToken		= IntPtr.Zero; 
			}
		} 

		/// <summary>
		/// The finalizer passes false, so it only closes the handle and never restores a token,
		/// since it runs on the finalizer thread.
		/// </summary>
		~ImpersonationContext() 
		{ 
			Dispose(false); 
		} 
	}
}
