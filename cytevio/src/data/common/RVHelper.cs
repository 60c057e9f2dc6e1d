using System;
using System.Collections.Generic;
using System.Linq;
using cytevio.interfaces;

namespace cytevio.data.common
{
    /// <summary>
    /// A value with its messages
    /// </summary>
    public class RV<T> : IR<T>
    {
        public T Value { get; private set; }

        public IList<Msg> Msgs { get; private set; }

        public bool Failure => Msgs.Any(m => m.Type == MsgType.Error || m.Type == MsgType.Fail);

        public RV(T value, IEnumerable<Msg> msgs = null)
        {
            Value = value;
            Msgs = new List<Msg>(msgs ?? Enumerable.Empty<Msg>());
        }

        public string Info()
        {
            return string.Join(Environment.NewLine, Msgs.Select(m => $"{m.Type}: {m.Text}"));
        }
    }

    public static class RVHelper
    {
        public static IR<T> AsRV<T>(this T value)
        {
            return new RV<T>(value);
        }

        public static IR<T> AsRV<T>(this T value, MsgType type, string text)
        {
            return new RV<T>(value, new[] { new Msg(type, text) });
        }

        /// <summary>A default value carrying the other result's messages</summary>
        public static IR<T> AsRV<T>(IResult<object> other)
        {
            return new RV<T>(default(T), other.Msgs);
        }

        /// <summary>Traces the item with the result's info when the result failed</summary>
        public static IResult<T> TraceError<T>(this IResult<T> result, ITracer tracer, TraceItem item)
        {
            if (result.Failure)
                tracer.Trace(item, result.Info());
            return result;
        }

        /// <summary>Throws when the result failed, with its messages' texts (a catch adds the type)</summary>
        public static IResult<T> Check<T>(this IResult<T> result)
        {
            if (result.Failure)
                throw new ApplicationException(string.Join(Environment.NewLine, result.Msgs.Select(m => m.Text)));
            return result;
        }
    }
}
