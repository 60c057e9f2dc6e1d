using System;
using System.Collections;
using System.Collections.Generic;
using cytevio.interfaces;

namespace cytevio.data.common
{
    public static class Helper
    {
        /// <summary>Runs func; an exception becomes an Error result</summary>
        public static IR<T> TryCatch<T>(Func<IResult<T>> func)
        {
            return TryCatch(func, null);
        }

        /// <summary>Runs func; an exception runs onError and becomes an Error result</summary>
        public static IR<T> TryCatch<T>(Func<IResult<T>> func, Action onError)
        {
            try
            {
                var res = func();
                return res as IR<T> ?? new RV<T>(res.Value, res.Msgs);
            }
            catch (Exception e)
            {
                onError?.Invoke();
                return default(T).AsRV(MsgType.Error, e.Message);
            }
        }

        public static R Using<D, R>(Func<D> create, Func<D, R> use) where D : IDisposable
        {
            using (var d = create())
            {
                return use(d);
            }
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static T With<T>(this T obj, Action<T> action)
        {
            action(obj);
            return obj;
        }

        /// <summary>Runs action on obj while condition holds</summary>
        public static T While<T>(this T obj, Func<bool> condition, Action<T> action)
        {
            while (condition())
                action(obj);
            return obj;
        }

        /// <summary>Runs action for 0 .. count-1</summary>
        public static T Loop<T>(this T obj, int count, Action<int> action)
        {
            for (int i = 0; i < count; i++)
                action(i);
            return obj;
        }

        /// <summary>The replacement when value is a T, else value</summary>
        public static object IfThen<T>(this object value, object replacement)
        {
            return value is T ? replacement : value;
        }
    }
}
