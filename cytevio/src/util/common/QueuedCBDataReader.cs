using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

using cytevio.interfaces;

namespace cytevio.util.common
{
    /// <summary>
    /// A reader over rows that a callback produces on the loader thread. The callback gets a
    /// function that queues one row and returns whether to go on. Names, types and ordinals
    /// come from the field definitions.
    /// </summary>
    public class QueuedCBDataReader : QueuedReaderBase, IDataReader
    {
        private Exception error;

        /// <summary>
        /// Each IData row is queued as the values of the fields, by name.
        /// </summary>
        public QueuedCBDataReader(Action<Func<IData, bool>> cb, IEnumerable<FieldDef> fields)
            : this(fields)
        {
            Start(() => cb(row => Add(names.Select(n => row[n] ?? DBNull.Value).ToArray())));
        }

        /// <summary>
        /// Each array is queued as the row's values in field order; with the flag set the array is
        /// copied first, so the callback may reuse it for the next row.
        /// </summary>
        public QueuedCBDataReader(Action<Func<object[], bool, bool>> cb, IEnumerable<FieldDef> fields)
            : this(fields)
        {
            Start(() => cb((row, copy) => Add(copy ? (object[])row.Clone() : row)));
        }

        private QueuedCBDataReader(IEnumerable<FieldDef> fields)
        {
            var list = fields.ToList();
            columnCount = list.Count;
            names = list.Select(x => x.Name).ToArray();
            fieldTypes = list.Select(x => x.Type).ToArray();
            ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < columnCount; i++) ordinals[names[i]] = i;
        }

        private bool Add(object[] row)
        {
            rowQueue.Enqueue(row);
            Throtte();
            // false once the reader is closed, so the callback can stop producing
            return !closed;
        }

        private void Start(Action load)
        {
            // The end marker is queued even when the callback throws; Read then rethrows its error.
            loaderThread = new Thread(() =>
            {
                try { load(); }
                catch (Exception e) { error = e; }
                finally { Terminate(); }
            }) { IsBackground = true };
            loaderThread.Start();
        }

        public new bool Read()
        {
            if (base.Read()) return true;
            if (error != null) throw new ApplicationException(error.Message, error);
            return false;
        }
    }
}
