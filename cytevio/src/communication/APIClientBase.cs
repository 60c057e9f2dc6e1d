/*
 * POSTs IData requests, serialized by the given formatter, to paths under one base address and
 * returns the reply deserialized as IData. A single static HttpClient is shared by every instance.
 * The base address always ends in '/' so that paths can be appended directly.
 */
using System;
using System.Net.Http;
using System.Text;
using cytevio.interfaces;
using cytevio.util.common;

namespace cytevio.communication
{
    /// <summary>
    /// Posts requests as JSON to an API server over HTTP
    /// </summary>
    public class APIClientBase
    {
        private static readonly HttpClient client = new HttpClient();

        private readonly string address;
        private readonly IFormatter formatter;

        public APIClientBase(string address, IFormatter formatter)
        {
            this.address = TextUtil.Trail(address ?? throw new ArgumentNullException(nameof(address)), '/');
            this.formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        }

        /// <summary>Posts the request to address + path, with the extra headers given, and returns the answer</summary>
        protected IData Send(string path, IData request, IData headers)
        {
            // A leading '/' is stripped from path, so "x/y" and "/x/y" both post to address +
            // "x/y". A null path posts to the base address itself.
            var msg = new HttpRequestMessage(HttpMethod.Post, address + (path ?? "").TrimStart('/'))
            {
                Content = new StringContent(formatter.Serialize(request, new FormatterOptions()), Encoding.UTF8, "application/json")
            };
            if (headers != null)
                foreach (var key in headers.Keys)
                    msg.Headers.TryAddWithoutValidation(key, headers.Str(key));

            using (var rsp = client.Send(msg))
            {
                // A non-success status throws HttpRequestException before the body is read.
                rsp.EnsureSuccessStatusCode();
                var text = rsp.Content.ReadAsStringAsync().Result;
                return formatter.Deserialize(text, typeof(IData), false) as IData;
            }
        }
    }
}
