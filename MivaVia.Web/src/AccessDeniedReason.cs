using System;

namespace MivaVia.Web
{
	/// <summary>
	/// File-level reasons
	/// </summary>
	[Flags]
	[System.Runtime.InteropServices.ComVisible(true)]
	public enum AccessDeniedReason
	{
		/// <summary>
		/// Unauthorized logon failure
		/// </summary>
		DeniedLogon = 0x00000001,
		/// <summary>
		/// Unauthorized to access resource
		/// </summary>
		DeniedResource = 0x00000002,
		/// <summary>
		/// Unauthorized by a filter
		/// </summary>
		DeniedFilter = 0x00000004,
		/// <summary>
		/// Unauthorized by an ISAPI extension
		/// </summary>
		DeniedApplication = 0x00000008,

		/// <summary>
		/// Unauthorized by configuration
		/// </summary>
		DeniedConfig = 0x00010000
	}

}
