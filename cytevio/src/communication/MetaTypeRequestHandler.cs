/*
 * Routes a request to one of this handler's own methods, chosen by the text of the request's meta
 * type after a fixed prefix. CanHandle and HandleRequest both first require the context path to
 * equal Path ignoring case, and then look for the prefix, so a request for another path or without
 * the prefix gets no action. The chosen method is invoked by reflection with either the request
 * alone or the request and the context, and its return value is wrapped in a QxResponse.
 */
using System;
using cytevio.interfaces;
using cytevio.util.common;
using cytevio.data.common;

namespace cytevio.communication
{
    /// <summary>
    /// For each request, dispatch the action based on the request's meta type (after the prefix).  There is a named action for each
    /// of the type values.  The action is passed the request data and, if it takes two parameters, the context
    /// </summary>
    public class MetaTypeRequestHandler : RequestHandler
    {
        public readonly string Path;
        public readonly string Prefix;

        public MetaTypeRequestHandler(IConfigurationFactory factory, string path, string prefix) : base(factory)
        {
            this.Path = path;
            // Prefix is passed through TextUtil.Trail with a hyphen; both methods below take the
            // method name from just past its length in the meta text.
            this.Prefix = TextUtil.Trail(prefix, "-");
        }

        public override bool CanHandle(IData data, string path)
        {
            if (path.ToLower() != Path.ToLower())
                return false;

            data.GetMeta(out string meta);
            if( meta != null && meta.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                string suffix = meta.Substring(Prefix.Length);
                return this.HasFunction(suffix);
            }
            return false;
        }

        /// <summary>
        /// Dispatch the request to the action named by its meta type
        /// </summary>
        public override IR<QxResponse> HandleRequest(IData request, Context ctx)
        {
            if (ctx.Path.ToLower() != Path.ToLower())
                return QxResponse.EmptyRV;

            request.GetMeta(out string meta);
            if(meta != null && meta.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Hyphens are dropped here and the name is lowercased before lookup, so with
                // prefix "api-" the meta "api-get-item" looks up "getitem".
                var meth = meta.Substring(Prefix.Length).Replace("-", "");
                this.CheckFunctions();

                if( this.functions.TryGetValue( meth.ToLower(), out var funcInfo))
                {
                    var info = funcInfo.Item1;
                    object rv;
                    // A method with exactly one parameter gets only the request; any other
                    // parameter count is called with the request and the context, in that order.
                    if (info.GetParameters().Length == 1)
                        rv = info.Invoke(this, new object[] { request });
                    else
                        rv = info.Invoke(this, new object[] { request, ctx });

                    return new QxResponse(rv).AsRV();
                }
            }
            return QxResponse.EmptyRV;
        }
    }
}
