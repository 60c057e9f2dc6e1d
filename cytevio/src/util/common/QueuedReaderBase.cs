/*
 * Exposes rows produced on another thread as an IDataReader. A producer, for which loaderThread is
 * provided, enqueues object[] rows into rowQueue and calls Throtte so it pauses while the queue is
 * large. Read dequeues one row at a time into the current buffer and polls while the queue is
 * empty, and a null row added by Terminate ends the data. Subclasses fill columnCount, fieldTypes,
 * names and ordinals; of the typed accessors only GetValue, GetValues and IsDBNull work, and the
 * rest throw NotImplementedException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace cytevio.util.common
{
    public class QueuedReaderBase : IDataReader
    {
        /// <summary>
        /// The producer pauses once more than 5000 rows are queued and resumes when at most 1250
        /// (5000 / 4) remain.
        /// </summary>
        public const int maxQueueSize = 5000;
        public const int resumeLimt = maxQueueSize / 4;

        protected ConcurrentQueue<object[]> rowQueue = new ConcurrentQueue<object[]>();
        protected int columnCount;
        /// <summary>
        /// lastIndex holds the last column passed to GetValue, and lastRow counts Read calls from
        /// zero, including the final call that returns false.
        /// </summary>
        public int lastIndex = -1;
        public int lastRow = -1;
        private object[] _singleCurrentBuffer;

        protected Thread loaderThread;
        /// <summary>
        /// Set by Close or Dispose: the producer is no longer held back and should stop.
        /// </summary>
        protected volatile bool closed;

        private int checkCounter = 0;
        protected Type[] fieldTypes;
        protected string[] names;
        protected Dictionary<string, int> ordinals;

        /// <summary>
        /// These counters are only incremented: throttle checks, times the queue was found full, 2
        /// ms waits in Throtte, and 1 ms waits in Read on an empty queue.
        /// </summary>
        private long checks = 0;
        private long queueFullCounter = 0;
        private long queueWaitDropCounter = 0;
        private long queueEmptyCounter = 0;


        /// <summary>
        /// Checks the queue only on every 1000th call, so between checks the queue can grow up to
        /// 999 rows past the limit. checkCounter is not synchronized, so one producer thread alone
        /// should call this. When the queue is full it sleeps in 2 ms steps until the count drops
        /// to resumeLimt or Close sets closed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        protected void Throtte()
        {

            checkCounter++;

            if (checkCounter >= 1000)
            {
                checks++;

                if (rowQueue.Count > maxQueueSize)
                {
                    queueFullCounter++;
                    while (rowQueue.Count > resumeLimt && !closed)
                    {
                        Thread.Sleep(2);
                        queueWaitDropCounter++;
                    }
                }
                checkCounter = 0;
            }

        }

        [System.Runtime.CompilerServices.MethodImpl(
           System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public object GetValue(int i)
        {
            // Before the first successful Read, or after the end marker, the current buffer is
            // null and this throws NullReferenceException.
            lastIndex = i;
            return _singleCurrentBuffer[i];
        }

        [System.Runtime.CompilerServices.MethodImpl(
           System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public int GetValues(object[] values)
        {
            // values must be at least as long as the current row array; the return value is
            // columnCount, not values.Length.
            _singleCurrentBuffer.CopyTo(values, 0);
            return columnCount;
        }

        [System.Runtime.CompilerServices.MethodImpl(
           System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public bool IsDBNull(int i)
        {
            var val = _singleCurrentBuffer[i];
            return val == null || val is DBNull;
        }

        public bool Read()
        {
            // Read returns false only once the null end marker is dequeued; until a row or the
            // marker arrives, it waits in 1 ms sleeps with no timeout.
            lastRow++;
            while (!rowQueue.TryDequeue(out _singleCurrentBuffer))
            {
                queueEmptyCounter++;
                Thread.Sleep(1);
            }

            if (_singleCurrentBuffer != null) return true;

            return false;
        }

        public void Terminate()
        {
            // Rows already queued are read before the marker, because the queue is first in, first
            // out.
            rowQueue.Enqueue(null);
        }
        #region IDataReader
        public int RecordsAffected
        {
            get
            {
                throw new NotImplementedException("6");
            }
        }

        public void Dispose() 
        {
            Close();
        }

        public int FieldCount
        {
            get
            {
                return columnCount;
            }
        }

        public bool GetBoolean(int i)
        {
            throw new NotImplementedException("9");
        }

        public byte GetByte(int i)
        {
            throw new NotImplementedException("10");
        }

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            throw new NotImplementedException("11");
        }

        public char GetChar(int i)
        {
            throw new NotImplementedException("12");
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            throw new NotImplementedException("13");
        }

        public IDataReader GetData(int i)
        {
            throw new NotImplementedException("14");
        }

        public string GetDataTypeName(int i)
        {
            throw new NotImplementedException("15");
        }

        public DateTime GetDateTime(int i)
        {
            throw new NotImplementedException("16");
        }

        public decimal GetDecimal(int i)
        {
            throw new NotImplementedException("17");
        }

        public double GetDouble(int i)
        {
            throw new NotImplementedException("18");
        }

        public Type GetFieldType(int i)
        {
            return fieldTypes[i];
        }

        public float GetFloat(int i)
        {
            throw new NotImplementedException("20");
        }

        public Guid GetGuid(int i)
        {
            throw new NotImplementedException("21");
        }

        public short GetInt16(int i)
        {
            throw new NotImplementedException("22");
        }

        public int GetInt32(int i)
        {
            throw new NotImplementedException("23");
        }

        public long GetInt64(int i)
        {
            throw new NotImplementedException("24");
        }

        public string GetName(int i)
        {
            return names[i];
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException from the dictionary.
        /// </summary>
        public int GetOrdinal(string name)
        {
            return ordinals[name];
        }

        public string GetString(int i)
        {
            throw new NotImplementedException("27");
        }

        /// <summary>
        /// Both indexers throw, so callers must use GetOrdinal together with GetValue.
        /// </summary>
        public object this[string name]
        {
            get
            {
                throw new NotImplementedException("31");
            }
        }

        public object this[int i]
        {
            get
            {
                throw new NotImplementedException("32");
            }
        }

        public void Close()
        {
            // Setting closed releases a producer waiting in Throtte; clearing the queue drops the
            // queued rows, the end marker included.
            closed = true;
            rowQueue.Clear();
        }

        public int Depth
        {
            get
            {
                throw new NotImplementedException("1");
            }
        }

        public virtual DataTable GetSchemaTable()
        {
            throw new NotImplementedException("33");
        }

        public bool IsClosed
        {
            get
            {
                throw new NotImplementedException("3");
            }
        }

        public bool NextResult()
        {
            throw new NotImplementedException("4");
        }
        #endregion
    }
}
