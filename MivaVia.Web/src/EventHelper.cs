/*
 * Formats unhandled filter and factory exceptions into event-log entries. Each entry point builds
 * a first block (caller text or notification), optional type context, process details, exception
 * type and message, and finally the stack trace, separated by blank lines. It then passes the text
 * to the private Write, which logs it as an Error in the Application log. Every entry point
 * dereferences the exception, so exp must not be null.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace MivaVia.Web
{
    internal static class EventHelper
    {
        #region Private methods

            private static string ExceptionToString(Exception exp)
            {
                return string.Format("Exception information:\r\n    Type: {0}\r\n    Message: {1}", exp.GetType().ToString(), exp.Message);
            }

            private static string ContextToString(FilterEvent filterEvent, Type instanceType)
            {
                // Enum.GetName gives the notification's name, or null, printed as blank, for a
                // value that matches no named member; the instance type is printed
                // assembly-qualified.
                return string.Format("Context instance information:\r\n    Notification: {0}\r\n    Instance: {1}",
                    Enum.GetName(filterEvent.GetType(), filterEvent),
                    instanceType.AssemblyQualifiedName);
            }

            private static string TypeToString(Type factoryType, string type)
            {
                return string.Format("Context {0} information:\r\n    Instance: {1}",
                    type,
                    factoryType.AssemblyQualifiedName);
            }

            private static string EventToString(FilterEvent filterEvent)
            {
                return string.Format("Event information:\r\n    Notification: {0}", 
                    Enum.GetName(filterEvent.GetType(), filterEvent));
            }

            private static string ProcessToString()
            {
                Process process = Process.GetCurrentProcess();

                // The account name is the identity the current thread runs as, read before Write
                // enters its impersonation.
                return string.Format("Process information:\r\n    Process ID: {0}\r\n    Process name: {1}.exe\r\n    Account name: {2}", 
                    process.Id,
                    process.ProcessName,
                    WindowsIdentity.GetCurrent().Name);
            }

            private static void Write(string text, EventLogEntryType type)
            {
                try
                {
                    // The entry is written inside an ImpersonationContext that is disposed right
                    // after. Any exception from impersonation or the event log is sent to Trace
                    // and not rethrown, so logging problems do not reach the caller.
                    using (new ImpersonationContext())
                    {
                        using (EventLog log = new EventLog("Application"))
                        {
                            log.Source = "Filter.NET Framework";
                            log.WriteEntry(text, type);
                        }
                    }
                }
                catch (Exception exp)
                {
                    Trace.WriteLine("Unable to write to the event log" + "\r\n\r\n" + exp);
                }
            }
        #endregion

        #region Instance methods

            /// <summary>
            /// Logs a failure tied to a notification and an instance type, as
            /// ContextEvent.ProcessError does when it is given a type.
            /// </summary>
            internal static void WriteInstance(FilterEvent filterEvent, Type instanceType, Exception exp)
            {
                string text = "Unhandled exception while processing filter notification" + "\r\n\r\n{0}" + 
                    "\r\n\r\n{1}" + "\r\n\r\n{2}" + "\r\n\r\nStack trace:\r\n{3}";

                Write(string.Format(text,
                    ContextToString(filterEvent, instanceType),
                    ProcessToString(),
                    ExceptionToString(exp),
                    exp.StackTrace), EventLogEntryType.Error);
            }

            /// <summary>
            /// Logs a failure while applying a notification's changes; no instance type is
            /// recorded.
            /// </summary>
            internal static void WriteEvent(FilterEvent filterEvent, Exception exp)
            {
                string text = "Unhandled exception while updating filter event" + "\r\n\r\n{0}" +
                    "\r\n\r\n{1}" + "\r\n\r\n{2}" + "\r\n\r\nStack trace:\r\n{3}";

                Write(string.Format(text,
                    EventToString(filterEvent),
                    ProcessToString(),
                    ExceptionToString(exp),
                    exp.StackTrace), EventLogEntryType.Error);
            }

            internal static void Write(string text, Exception exp)
            {
                string context = "{0}" + "\r\n\r\n{1}" + "\r\n\r\n{2}" + "\r\n\r\nStack trace:\r\n{3}";

                Write(string.Format(context,
                    text,
                    ProcessToString(),
                    ExceptionToString(exp),
                    exp.StackTrace), EventLogEntryType.Error);
            }

            /// <summary>
            /// WriteFactory and the string overload of WriteInstance differ only in the label, so
            /// the context block reads "Context factory information" or "Context instance
            /// information".
            /// </summary>
            internal static void WriteFactory(string text, Type factoryType, Exception exp)
            {
                Write(text, factoryType, exp, "factory");
            }

            internal static void WriteInstance(string text, Type instanceType, Exception exp)
            {
                Write(text, instanceType, exp, "instance");
            }
            
            /// <summary>
            /// Block order is caller text, type context, process, exception, then stack trace. For
            /// example, WriteFactory("Load failed", t, e) puts "Load failed" first and t's
            /// assembly-qualified name under "Context factory information".
            /// </summary>
            private static void Write(string text, Type factoryType, Exception exp, string type)
            {
                string context = "{0}" + "\r\n\r\n{1}" + "\r\n\r\n{2}" + "\r\n\r\n{3}" + "\r\n\r\nStack trace:\r\n{4}";

                Write(string.Format(context,
                    text,
                    TypeToString(factoryType, type),
                    ProcessToString(),
                    ExceptionToString(exp),
                    exp.StackTrace), EventLogEntryType.Error);
            }

        #endregion
    }
}
