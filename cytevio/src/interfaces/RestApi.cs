using System.Net.Http;
using System.Collections.Generic;

namespace cytevio.interfaces
{
    /// <summary>
    /// Class that represents an http request context
    /// </summary>
    public class Context
    {
        #region api's

        /// <summary>
        /// Request path
        /// </summary>
        public readonly string Path;

        /// <summary>
        /// URL query
        /// </summary>
        public readonly IData Query;

        /// <summary>
        /// Cookies
        /// </summary>
        public readonly IData Cookies;

        /// <summary>
        /// Http headers
        /// </summary>
        public IData RequestHeaders;

        /// <summary>
        /// HTTP Response code
        /// </summary>
        public int ResponseCode;

        /// <summary>
        /// HTTP Response description
        /// </summary>
        public string ResponseDescription;

        /// <summary>
        /// Real request URL
        /// </summary>
        public readonly string RawUrl;

        /// <summary>
        /// Request method GET, POST, PUT, DELETE
        /// </summary>
        public string Method;

        /// <summary>
        /// Response content type
        /// </summary>
        public string ResponseContentType;

        #endregion
        public Context() { }
        public Context(string method, string path, string rawUrl = null) : this(method, path, rawUrl, null, null, null) { }

        public Context(string method, string path, string rawUrl, IData headers, IData query, IData cookies)
        {
            Path = path;
            Method = method;
            RawUrl = rawUrl;
            Query = query;
            Cookies = cookies;
            RequestHeaders = headers;
        }
    }

    /// <summary>
    /// Class that represent an object response
    /// </summary>
    public class QxResponse
    {
        /// <summary>
        /// Response object when it is a single data item on the form name = value
        /// </summary>
        public IData AsData;

        /// <summary>
        /// Contains the response object when it is an array of items
        /// </summary>
        public IEnumerable<IData> AsList;

        // Empty response
        public static readonly QxResponse Empty = new QxResponse(null, null);

        public string StringData;

        /// <summary>
        /// This is built from Empty, so Empty must be declared above it; static fields initialize
        /// in textual order, and reversing them would wrap a null.
        /// </summary>
        public static readonly IR<QxResponse> EmptyRV = cytevio.data.common.RVHelper.AsRV(Empty);

        public FormatterOptions FormatOptions;

        public QxResponse(IData asData, IEnumerable<IData> asList)
        {
            AsData = asData;
            AsList = asList;
        }

        public QxResponse(IData asData)
        {
            AsData = asData;
        }

        public QxResponse(IEnumerable<IData> asList)
        {
            AsList = asList;
        }

        /// <summary>
        /// The dispatch order matters: an IData that is also enumerable is kept as AsData. A value
        /// of any other type leaves all three fields null.
        /// </summary>
        public QxResponse(object dataOrList) {
            switch (dataOrList) {
                case IData asData:
                    this.AsData = asData;
                    break;
                case IEnumerable<IData> asEnumerableData:
                    this.AsList = asEnumerableData;
                    break;
                case string asStr:
                    this.StringData = asStr;
                    break;
            }
        }

        /// <summary>
        /// A response is false when it is null or the shared Empty instance. Another response with
        /// no data is still true, because this compares references.
        /// </summary>
        public static implicit operator bool(QxResponse r) => r != null && r != QxResponse.Empty;
    }
}
