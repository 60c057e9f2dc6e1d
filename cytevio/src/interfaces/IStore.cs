/*
 * Splits a versioned store of T into read, list and write interfaces that share the Types list,
 * with entries addressed by type name, string id and integer version, and every result wrapped in
 * IR<T>. Request handlers, a request dispatcher and database maintenance plug-ins are declared
 * alongside; each takes request or parameter data as IData.
 */
using System.Collections.Generic;

namespace cytevio.interfaces
{
    public interface IStore<T>
    {
        IR<IEnumerable<string>> Types { get; }
    }

    public interface IStoreRead<T> : IStore<T>
    {
        IR<int> CurrentVersion(string type, string id);

        IR<T> Get(string type, string id, int version);
    }

    public interface IStoreList<T> : IStore<T>
    {
        IR<bool> Contains(string type, string id, int version);

        IR<IEnumerable<string>> IDs(string type);

        IR<IEnumerable<T>> List(string type, string linkId);
    }

    public interface IStoreWrite<T> : IStore<T>
    {
        IR<string> Create(string type);

        IR<bool> Delete(string type, string id);

        IR<bool> PurgeHistory(string type, string id);

        IR<T> Put(string type, string id, int version, T data);
    }

    public interface IRequestHandler
    {
        bool CanHandle(IData data, string path);

        IR<QxResponse> HandleRequest(IData request, Context ctx);
    }

    public interface IRequestDispatcher
    {
        IR<QxResponse> ProcessRequest(IData request, Context ctx);
    }

    /// <summary>A database maintenance plug-in, loaded from the caller's assembly</summary>
    public interface IDatabaseMaintenance
    {
        IR<bool> Execute(string tag, string target, IData parameters, IData connectionData, ITracer tracer);
    }
}
