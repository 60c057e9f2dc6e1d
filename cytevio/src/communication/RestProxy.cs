/*
 * Forwards every request unchanged to a remote API at a fixed address and returns whatever comes
 * back. The nested ProxyClient sends the request body to the same path the request arrived on,
 * using the given formatter, and RestProxy wraps the reply in a QxResponse.
 */
using cytevio.interfaces;
using cytevio.data.common;

namespace cytevio.communication
{
    public class RestProxy : RequestHandlerBase, IRequestHandler
    {
        private ProxyClient proxyClient;

        public RestProxy(string address, IConfigurationFactory factory, IFormatter formatter) : base(factory)
        {
            this.proxyClient = new ProxyClient(address, formatter);
        }

        public IR<QxResponse> HandleRequest(IData request, Context ctx)
        {
            return new QxResponse(proxyClient.HandleRequest(request, ctx)).AsRV();
        }

        private class ProxyClient : APIClientBase
        {
            public ProxyClient(string address, IFormatter formatter) : base(address, formatter)
            {
            }

            public IData HandleRequest(IData request, Context ctx)
            {
                return this.Send(ctx.Path, request, null);
            }
        }
    }
}
