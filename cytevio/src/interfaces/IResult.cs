using System.Collections.Generic;

namespace cytevio.interfaces
{
    public enum MsgType
    {
        Error,
        Fail,
        Warn
    }

    /// <summary>
    /// A result: a value with messages; an Error or Fail message makes it a failure.
    /// </summary>
    public interface IResult<out T>
    {
        T Value { get; }

        bool Failure { get; }

        IList<Msg> Msgs { get; }

        /// <summary>The messages as "Type: text" lines</summary>
        string Info();
    }

    public interface IR<out T> : IResult<T>
    {
    }

    public interface IState<U>
    {
        U StateObj { get; }
    }
}
