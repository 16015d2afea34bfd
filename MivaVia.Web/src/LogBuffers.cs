/*
 * Holds six native string buffers for log fields, from client host name to parameters, as internal
 * fields.
 */
namespace MivaVia.Web
{
    internal class LogBuffers
    {
        internal NativeString _clientHostName;
        internal NativeString _clientUserName;
        internal NativeString _serverName;
        internal NativeString _operation;
        internal NativeString _target;
        internal NativeString _parameters;
    }
}
