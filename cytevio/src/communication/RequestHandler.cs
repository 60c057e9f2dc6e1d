/*
 * Routes requests by path to handler objects. RequestDispatcher asks its handlers in the order
 * they were added and passes the request to the first whose CanHandle accepts the path.
 * RequestHandler subclasses expose their actions as public [Handler] instance methods. These are
 * found once by reflection and matched to the path by lower-case name with hyphens removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using cytevio.interfaces;
using cytevio.data.common;

namespace cytevio.communication
{
    public abstract class RequestHandlerBase
    {
        protected readonly IConfigurationFactory factory;

        protected RequestHandlerBase(IConfigurationFactory factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>By default a handler takes every request</summary>
        public virtual bool CanHandle(IData data, string path)
        {
            return true;
        }
    }

    /// <summary>
    /// Dispatches a request to the public method marked [Handler] that the path names (case and
    /// "-" ignored); the method takes the request, or the request and the context.
    /// </summary>
    public class RequestHandler : RequestHandlerBase, IRequestHandler
    {
        [AttributeUsage(AttributeTargets.Method)]
        public class HandlerAttribute : Attribute
        {
        }

        /// <summary>lower-case method name → the method</summary>
        protected Dictionary<string, Tuple<MethodInfo>> functions;

        public RequestHandler(IConfigurationFactory factory) : base(factory)
        {
        }

        protected void CheckFunctions()
        {
            if (functions != null)
                return;
            // Built on first use and then cached for the instance. ToDictionary throws if two
            // [Handler] methods have the same name once lower-cased, such as overloads or GetItem
            // and getitem.
            functions = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.GetCustomAttribute<HandlerAttribute>() != null)
                .ToDictionary(m => m.Name.ToLower(), m => Tuple.Create(m));
        }

        protected bool HasFunction(string name)
        {
            CheckFunctions();
            // Hyphens are dropped before the lookup, so the path "get-item" finds a method named
            // GetItem.
            return name != null && functions.ContainsKey(name.Replace("-", "").ToLower());
        }

        public override bool CanHandle(IData data, string path)
        {
            return HasFunction(path);
        }

        public virtual IR<QxResponse> HandleRequest(IData request, Context ctx)
        {
            CheckFunctions();
            if (ctx.Path == null || !functions.TryGetValue(ctx.Path.Replace("-", "").ToLower(), out var funcInfo))
                return QxResponse.Empty.AsRV(MsgType.Error, $"unknown action {ctx.Path}");

            var info = funcInfo.Item1;
            // A method with one parameter gets only the request; any other count is given both
            // request and ctx, so handlers take one or two parameters. An exception thrown inside
            // the method arrives wrapped in TargetInvocationException.
            object rv = info.GetParameters().Length == 1
                ? info.Invoke(this, new object[] { request })
                : info.Invoke(this, new object[] { request, ctx });
            // Whatever the method returns, null included, is wrapped in a QxResponse.
            return new QxResponse(rv).AsRV();
        }
    }

    public class RequestDispatcher : IRequestDispatcher
    {
        private readonly List<IRequestHandler> handlers = new List<IRequestHandler>();

        public RequestDispatcher AddRequestHandler(IRequestHandler handler)
        {
            handlers.Add(handler ?? throw new ArgumentNullException(nameof(handler)));
            return this;
        }

        /// <summary>The first handler that can handle the request answers it</summary>
        public IR<QxResponse> ProcessRequest(IData request, Context ctx)
        {
            // Order of AddRequestHandler matters. A RequestHandlerBase subclass that keeps the
            // default CanHandle accepts every path, so no handler added after it is ever asked.
            var handler = handlers.FirstOrDefault(h => h.CanHandle(request, ctx.Path));
            if (handler == null)
                return QxResponse.Empty.AsRV(MsgType.Error, $"unknown action {ctx.Path}");
            return handler.HandleRequest(request, ctx);
        }
    }
}
