/*
 * Splits delimited text read from a seekable stream into byte ranges, one per worker, and walks
 * those ranges field by field. ReadBuffer fills InputBuffer with up to BatchSize bytes.
 * SplitCsvBuffer or SplitCsvBufferFullScan cuts it into blocks at line breaks and seeks the stream
 * back, so the next read starts at the first unconsumed line. ProcessData scans one block held in
 * a Context, records each field's start and length, and calls a ProcessLine callback at every line
 * break outside a quoted literal; per-column CheckLiterals decide whether a double quote opens a
 * literal, inside which a backslash escapes the next byte.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace cytevio.util.common
{
    public class TextFileProcessor
    {
        /// <summary>
        /// Parse state for one block: Data, Offset and Size mark the range from Offset to Offset +
        /// Size, end exclusive.
        /// </summary>
        internal class Context
        {
            /// <summary>
            /// Collects line errors when ContinueOnLineError is set; otherwise the first error is
            /// rethrown.
            /// </summary>
            internal List<Exception> Errors = new List<Exception>(1024);
            internal byte[] Data;
            internal int Offset;
            internal int Size;
            internal int[] FieldIndexes;
            internal int[] FieldLengths;
            internal int ColumnCount;
            internal byte FieldDelimiter;
            /// <summary>
            /// Allocated as all false, so quotes are ordinary bytes in every column until a caller
            /// sets that column's entry.
            /// </summary>
            internal bool[] CheckLiterals;
            internal bool ContinueOnLineError;
            internal int LineStart;
            internal int RowCount;

            internal Context(int colCount)
            {
                this.ColumnCount = colCount;
                this.CheckLiterals = new bool[colCount];
            }
        }

        internal byte[] InputBuffer;
        internal int BatchSize;
        internal Stream Stream;
        internal byte[] NextInputBuffer;
        internal int Read;
        internal bool[] CheckLiterals;
        internal byte Delimiter;

        internal Context CreateContext(int columnCount)
        {
            return new Context(columnCount);
        }

        /// <summary>
        /// The callback receives the newline position, plus the current field index and field start
        /// by reference. ProcessData does not reset these at a line break, so the callback has to
        /// move start and index on for the next line. The last field of a line is not stored in
        /// FieldIndexes; its bytes run from start to i.
        /// </summary>
        internal delegate void ProcessLine(Context ctx, ref int i, ref int index, ref int start);

        internal void ProcessData(Context ctx, ProcessLine lineAction)
        {
            int end = ctx.Offset + ctx.Size;
            byte[] data = ctx.Data;
            int index = 0;
            int start = ctx.Offset;
            byte fieldDelimiter = ctx.FieldDelimiter;
            int[] fieldIndexes = new int[ctx.ColumnCount];
            int[] fieldLengths = new int[ctx.ColumnCount];
            ctx.FieldIndexes = fieldIndexes;
            ctx.FieldLengths = fieldLengths;
            bool inLiteral = false;
            bool escape = false;
            ctx.LineStart = ctx.Offset;
            int i = 0;
            var checkLiterals = ctx.CheckLiterals;

            i = ctx.Offset;
            while (i < end)
            {
                byte ch = data[i];
                try
                {
                    if (!inLiteral)
                    {
                        #region outliteral

                        // Outside a literal, a delimiter closes the current field. Example: for
                        // the line ab;c at offset 0 with ';' as the delimiter, field 0 gets start
                        // 0 and length 2, and start moves to 3.
                        if (ch == fieldDelimiter)
                        {
                            // A line with more than ColumnCount delimiters overruns fieldIndexes
                            // and throws IndexOutOfRangeException, which goes to the error
                            // handling below.
                            fieldIndexes[index] = start;
                            fieldLengths[index] = i - start;
                            index++;
                            start = i + 1;
                        }
                        else
                        {
                            switch (ch)
                            {
                                case (byte)'\n':
                                    lineAction(ctx, ref i, ref index, ref start);
                                    break;
                                case (byte)'\"':
                                    // A quote opens a literal only if the current column enables
                                    // it; delimiters and line breaks inside a literal are then
                                    // ignored.
                                    if (checkLiterals[index])
                                    {
                                        inLiteral = true;
                                    }
                                    break;
                            }
                        }

                        #endregion //outliteral
                    }
                    else
                    {
                        #region inliteral


                        // A backslash inside a literal makes the next byte plain, so a backslash
                        // followed by a quote does not close the literal.
                        if (!escape)
                        {
                            if (ch == '\"')
                            {
                                inLiteral = false;
                            }
                            else if (ch == '\\')
                            {
                                escape = true;
                            }
                        }
                        else
                        {
                            escape = false;
                        }
                    }

                    #endregion //inliteral



                }
                catch (Exception ex)
                {
                    // Without ContinueOnLineError, the row count and the exception are printed and
                    // the exception is rethrown. With it, the error is recorded and the rest of
                    // the line is skipped.
                    if (!ctx.ContinueOnLineError)
                    {
                        Console.WriteLine("Error at line " + ctx.RowCount);
                        Console.WriteLine(ex.ToString());
                        throw;
                    }
                    ProcessLineError(ctx, end, data, ref index, ref start, ref i, ex);
                }

                // After ProcessLineError, i rests on the skipped line's newline, so this step
                // moves to the first byte of the next line.
                i++;
            }

            // Handles a final line with no closing newline; index > 0 means delimiters have been
            // seen since the last line break, start < end that a single field has data.
            if (start <= end)
            {
                //last block still in buffer and got not processed yet
                if (index > 0 || start < end)
                {
                    // Here i equals end, so the callback sees the buffer end in place of a
                    // newline.
                    lineAction(ctx, ref i, ref index, ref start);
                }
            }

        }

        /// <summary>
        /// Scans from the failing byte to the next newline, leaving i on it and pointing start and
        /// LineStart just past it. Example: an error at byte 10 with the next newline at byte 15
        /// gives start 16 and adds one to RowCount. The field index is reset to 0.
        /// </summary>
        private void ProcessLineError(Context ctx, int end, byte[] data, ref int index, ref int start, ref int i, Exception ex)
        {
            //error procesisng one line, skip to beginning for next line
            ctx.Errors.Add(ex);
            // A bad last line without a newline is consumed too, so it is not handed on after the loop.
            start = end;
            while (i < end)
            {
                index = 0;
                if (data[i] == '\n')
                {
                    start = i + 1;
                    ctx.LineStart = i + 1;
                    ctx.RowCount++;
                    break;
                }
                i++;
            }
        }

        /// <summary>
        /// Allocates InputBuffer once and reads up to BatchSize bytes into it; Read holds the
        /// count, and false means the stream is at its end.
        /// </summary>
        internal bool ReadBuffer()
        {
            if (InputBuffer == null)
                InputBuffer = new byte[BatchSize];

            Read = Stream.Read(InputBuffer, 0, BatchSize);
            return Read > 0;
        }

        /// <summary>
        /// Fills the second buffer the same way and also overwrites Read, which the split methods
        /// use as the byte count of InputBuffer.
        /// </summary>
        internal void ReadNextBuffer()
        {
            if (NextInputBuffer == null)
                NextInputBuffer = new byte[BatchSize];

            Read = Stream.Read(NextInputBuffer, 0, BatchSize);
        }

        /// <summary>
        /// Cuts InputBuffer at line breaks alone, without looking at quotes. Both lists get one
        /// entry per worker, and workers left without data get -1 as offset and size.
        /// </summary>
        internal void SplitCsvBuffer(int workerCount, out List<int> offsets, out List<int> sizes)
        {
            offsets = new List<int>();
            sizes = new List<int>();
            if (Read == 0)
                return;

            // Example: a BatchSize of 1000 with 4 workers gives blocks of 250 bytes.
            int blockSize = BatchSize / workerCount;
            int p = 0;
            int toSeek = 0;


            for (int wi = 0; wi < workerCount; wi++)
            {
                if (p < Read)
                {
                    offsets.Add(p);
                    int start = p;
                    // A short read is treated as the last data: the rest goes to this worker, and
                    // p becomes Int32.MaxValue, so later workers get -1 and no seek happens.
                    if (Read < BatchSize)
                    {
                        //im letzten, kleineren block ist seeks nicht nötig
                        toSeek = 0;
                        int size = Read - start;
                        if (size == 0)
                            throw new ApplicationException("BatchSize/WorkerCount too small!");
                        sizes.Add(size);
                        p = Int32.MaxValue;
                    }
                    else
                    {
                        p += blockSize;
                        if (p <= Read)
                        {
                            //auf zeilenumbruch weitersuchen
                            p--;    //am letzten zeichen des blocks steht ja noch kein umbruch
                            // Searches back from the block's last byte to a newline, then steps
                            // past it. Example: start 0, block size 250 and a newline at byte 240
                            // give p 241 and size 241.
                            while (p > 0)
                            {
                                if (InputBuffer[p] == '\n')
                                {
                                    break;
                                }
                                p--;
                                if ((wi + 1) == workerCount)
                                    toSeek--;

                            }
                            p++;    //damit nächster block mit zeilenstart losgeht


                            int size = p - start;
                            sizes.Add(size);
                        }
                        else
                        {
                            throw new ApplicationException(
                                "Unexpected:  0x80000001\r\nwi: "
                                + wi + " p: " + p + " r: " + Read + " wc: " + workerCount
                                + " sp: " + start + " ss: " + blockSize + " d: " + toSeek + " b: " + BatchSize);
                        }
                    }
                } //end if still thread to give data
                else
                {
                    offsets.Add(-1);
                    sizes.Add(-1);
                }
            }   //foreach worker

            // The bytes after the last cut are read again on the next ReadBuffer. A last cut at
            // 980 with a BatchSize of 1000 seeks back 20 bytes, and the stream must support
            // seeking.
            if (p != Int32.MaxValue)
                toSeek = p - BatchSize;


            Stream.Seek(toSeek, SeekOrigin.Current);
        }

        /// <summary>
        /// split a buffer of csv
        /// liefert offsets und größen (in bytes) für worker, zerschneidet an zeilenumbrüchen, zerschneidet nicht außerhalb von literalen
        /// seekt dabei im inputstream
        /// </summary>
        internal void SplitCsvBufferFullScan(int workerCount, out List<int> offsets, out List<int> sizes)
        {
            // Scans forward through each block with the same literal and escape rules as
            // ProcessData, so a line break inside a quoted literal is never taken as a cut. Each
            // block ends after the last line break seen outside literals.
            int blockSize = BatchSize / workerCount;
            offsets = new List<int>();
            sizes = new List<int>();
            int p = 0;
            int seek = 0;

            int start;
            int size;

            byte fieldDel = Delimiter;
            byte[] data = InputBuffer;
            bool[] checkL = CheckLiterals;
            for (int wi = 0; wi < workerCount; wi++)
            {
                if (p < Read)
                {
                    offsets.Add(p);
                    start = p;
                    if (Read < BatchSize)
                    {
                        //im letzten, kleineren block ist seeks nicht nötig
                        seek = 0;
                        size = Read - start;
                        if (size == 0)
                            throw new ApplicationException("BatchSize/WorkerCount too small!");
                        sizes.Add(size);
                        p = Int32.MaxValue;
                    }
                    else
                    {
                        #region actual work
                        int endOfBlock = p + blockSize;
                        //auf zeilenumbruch weitersuchen
                        bool inLiteral = false;
                        bool escape = false;
                        // Column index within the current line, used to pick the CheckLiterals
                        // entry; a column index beyond the length of CheckLiterals throws
                        // IndexOutOfRangeException.
                        int currentValue = 0;

                        //frische parsing logik im worker thread fängt quasi immer mit outliteral an
                        //von daher müssen wir genauso tun, damit alles harmoniert.

                        int lastLbChar = p;
                        for (int i = p; i < endOfBlock; i++)
                        {
                            byte ch = data[i];
                            if (!inLiteral)
                            {
                                switch (ch)
                                {
                                    case (byte)'\n':    //zeilenumbruch
                                        // Example: a block from 0 to 250 whose last line break
                                        // outside literals is at byte 230 ends at 231, with size
                                        // 231. A block with no such line break gets size 0 and
                                        // leaves p where it was.
                                        lastLbChar = i + 1;   //"newline" ist ein offset, der nächste newline char kommt also bei i+1
                                        currentValue = 0;
                                        break;
                                    case (byte)'\"':  //literal
                                        if (checkL[currentValue])
                                            inLiteral = true;
                                        break;
                                    default:
                                        if (ch == fieldDel)
                                        {
                                            currentValue++;
                                        }
                                        break;
                                }

                            }
                            else
                            {
                                if (!escape)
                                {
                                    if (ch == '\"')
                                    {
                                        inLiteral = false;
                                    }
                                    else if (ch == '\\')
                                    {
                                        escape = true;
                                    }
                                }
                                else
                                {
                                    escape = false;
                                }
                            }
                        }
                        p = lastLbChar;


                        sizes.Add(p - start);
                        #endregion



                    }
                } //end if still thread to give data

                else
                {
                    offsets.Add(-1);
                    sizes.Add(-1);
                }


            }   //foreach worker

            // As in SplitCsvBuffer, the bytes after the last cut are read again on the next
            // ReadBuffer.
            if (p != Int32.MaxValue)
                seek = p - BatchSize;

            Stream.Seek(seek, SeekOrigin.Current);
        }

    }

}
