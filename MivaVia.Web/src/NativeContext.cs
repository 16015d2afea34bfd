/*
 * Bundles the native context and event pointers with the event type and session for native calls;
 * a session that is not a FilterSession leaves Session null, and the shorter constructor sets
 * EventPtr to zero.
 */
using System;
using MivaVia.Web.Hosting;

namespace MivaVia.Web
{
	internal class NativeContext
	{
		internal FilterSession Session;
		internal IntPtr ContextPtr;
		internal IntPtr EventPtr;
		internal FilterEvent EventType;

		internal NativeContext(IProxySession session, IntPtr contextPtr, FilterEvent eventType) : this (session, contextPtr, IntPtr.Zero, eventType)
		{
		}

		internal NativeContext(IProxySession session, IntPtr contextPtr, IntPtr eventPtr, FilterEvent eventType)
		{
			Session = session as FilterSession;
			ContextPtr = contextPtr;
			EventPtr = eventPtr;
			EventType = eventType;
		}
	}
}
