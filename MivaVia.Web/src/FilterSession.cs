/*
 * Per-session store of named values: a string-keyed dictionary that also implements IProxySession.
 */
using System.Collections.Generic;

using MivaVia.Web.Hosting;

namespace MivaVia.Web
{
    public class FilterSession : Dictionary<string, object>, IProxySession
    {
        public FilterSession() : base()
        {
        }
    }
}
