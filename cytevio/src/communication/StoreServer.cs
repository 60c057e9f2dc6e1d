/*
 * Exposes a configuration store as a set of request actions, each reading named fields from the
 * request data, calling one store operation and returning its outcome under "result" in a new data
 * object. The three store interfaces are optional, but at least one must be given. Each action
 * uses one fixed store: CurrentVersion and Get use the read store; Contains, IDs and List use the
 * list store; and Create, Delete, PurgeHistory and Put use the write store. Every store call
 * returns a wrapped result whose Value is unwrapped directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cytevio.interfaces;
using cytevio.data.common;

namespace cytevio.communication
{
    /// <summary>
    /// Provides an RPC interface to IStoreRead{T), IStoreList{T) or IStoreWrite{T).  This is the API server implementation which is called from the API client (RemoteStore)
    /// </summary>
    public class StoreServer : RequestHandler
    {
        private IStoreRead<IConfiguration> read;
        private IStoreList<IConfiguration> list;
        private IStoreWrite<IConfiguration> write;

        /// <summary>
        /// Any one store is enough to construct; the others may stay null, and the constructor
        /// throws only when all three are null.
        /// </summary>
        public StoreServer(IConfigurationFactory factory, IStoreRead<IConfiguration> read = null, IStoreList<IConfiguration> list = null, IStoreWrite<IConfiguration> write = null) : base(factory)
        {
            if( read == null && list == null && write == null)
                throw new ArgumentNullException($"At leasst one of {nameof(read)}, {nameof(list)}, {nameof(write)} must have a value");

            this.read = read;
            this.list = list;
            this.write = write;
        }

        /// <summary>Get the list of types</summary>
        /// <param name="request">Nothing</param>
        /// <returns><type>{ "types":["type1, "type2", ...] }</type></returns>
        [RequestHandler.Handler]
        public IData Types(IData request)
        {
            // Types is the one action that works with whichever store is present, trying read,
            // then list, then write; the constructor guarantees that one of them is non-null.
            IStore<IConfiguration> store = read;
            if (store == null)
                store = list;
            if (store == null)
                store = write;
            // Types.Value is copied into a List before being set, so the reply holds a concrete
            // list of type names.
            List<string> types = store.Types.Value.ToList();
            return factory.Create().Set("types", types);
        }

        /// <summary>Check if an object exists</summary>
        /// <param name="request"><type>{ "id": "obj-id", "type":"type-name", "version":5 }</type></param>
        /// <returns><type>{ "result":true }</type></returns>
        [RequestHandler.Handler]
        public IData Contains(IData request)
        {
            string type = request.Str("type");
            string id = request.Str("id");
            // The version is read as an int alongside type and id, and all three are passed to the
            // list store's Contains.
            int version = request.Int("version");
            return factory.Create().Set("result", list.Contains(type, id, version).Value);
        }

        /// <summary>Create a new object of a given type with an empty body and a new id</summary>
        /// <param name="request"><type>{ "type":"type-name" }</type></param>
        /// <returns><type>{ "result": "new-obj-id" }</type></returns>
        [RequestHandler.Handler]
        public IData Create(IData request)
        {
            string type = request.Str("type");
            return factory.Create().Set("result", this.write.Create(type).Value) ;
        }

        /// <summary>Gets the current version number an object. If this number isn't zero then there is a version on the server of this object</summary>
        /// <param name="request"><type>{ "id": "obj-id", "type":"type-name" }</type></param>
        /// <returns><type>{ "result":5 }</type></returns>
        [RequestHandler.Handler]
        public IData CurrentVersion(IData request)
        {
            string type = request.Str("type");
            string id = request.Str("id");
            return factory.Create().Set("result", read.CurrentVersion(type, id).Value);
        }

        /// <summary>Deletes the config object of a give type with an id.  Note: if there is a purgeHistory action then that must be called first, otherwise the old versions will be left in the database as orphans</summary>
        /// <param name="request"><type>{ "type":"type-name", "id": "obj-id" }</type></param>
        /// <returns><type>{ "result":true }</type></returns>
        [RequestHandler.Handler]
        public IData Delete(IData request)
        {
            string type = request.Str("type");
            string id = request.Str("id");
            return factory.Create().Set("result", this.write.Delete(type, id).Value);
        }

        /// <summary>Gets an object. The body will be empty if it doesn't exist in the database</summary>
        /// <param name="request"><type>{ "id": "obj-id", "version":5, "type":"type-name" }</type></param>
        /// <returns><type>{ "result": "the object" }</type></returns>
        [RequestHandler.Handler]
        public IData Get(IData request)
        {
            string type = request.Str("type");
            string id = request.Str("id");
            int version = request.Int("version");
            return factory.Create().Set("result", this.read.Get(type,id,version).Value);
        }

        /// <summary>A list of all the ids contained in the store of the given type</summary>
        /// <param name="request"><type>{ "type":"type-name" }</type></param>
        /// <returns><type>{ "result":["obj-id", ...] }</type></returns>
        [RequestHandler.Handler]
        public IData IDs(IData request)
        {
            string type = request.Str("type");
            return factory.Create().Set("result", this.list.IDs(type).Value);
        }

        /// <summary>A list of the objects contained in the store of the given type for a given link id</summary>
        /// <param name="request"><type>{ "type":"type-name", "linkId": "link-id" }</type></param>
        /// <returns><type>{ "result":[...] }</type></returns>
        [RequestHandler.Handler]
        public IData List(IData request)
        {
            string type = request.Str("type");
            // linkId is read the same way as type and passed straight to List; the returned items
            // are whatever the list store gives for that pair.
            string linkId = request.Str("linkId");
            return factory.Create().Set("result", this.list.List(type,linkId).Value);
        }


        /// <summary>Delete the file and all its history (all versions)</summary>
        /// <param name="request"><type>{ "type":"type-name", "id":"obj-id" }</type></param>
        /// <returns><type>{ "result":true }</type></returns>
        [RequestHandler.Handler]
        public IData PurgeHistory(IData request)
        {
            string type = request.Str("type");
            string id = request.Str("id");

            return factory.Create().Set("result", this.write.PurgeHistory(type, id).Value);
        }

        /// <summary>Save the file with a given id</summary>
        /// <param name="request"><type>{ "id":"obj-uid", "type": "type-name", "version":"3", "data":{"field":"value"}}</type></param>
        /// <returns>This is the cloned state of the stored object, including the incremented version number</returns>
        [RequestHandler.Handler]
        public IData Put(IData request)
        {
            string type = request.Str("type");
            string id = request.Str("id");
            int version = request.Int("version");
            // The nested "data" object becomes the body of a new configuration made by the
            // factory, while type, id and version travel separately and are handed to Put beside
            // it.
            IData data = request.Data("data");

            IConfiguration cfg = this.factory.CreateConfig(data);
            // Unlike the other actions, Put returns the stored configuration's Root itself rather
            // than wrapping it under "result", so the caller receives the saved object directly.
            return this.write.Put(type,id,version,cfg).Value.Root;
        }
    }
}
