/*
 * Declares the database contract: queries given either as IData or as a QueryBase whose public
 * members become query keys, transactions, prepared insert, update and delete statements, loading
 * of rows, and bulk output. Every operation returns an IResult wrapper rather than a bare value.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace cytevio.interfaces
{
    public enum DbStatementType
    {
        Insert,
        Update,
        Delete
    }

    /// <summary>
    /// Marker type for key columns: stored as uniqueidentifier with a newid() default
    /// </summary>
    public sealed class QxID
    {
    }

    /// <summary>
    /// A query as an object: its public members become the keys of the query data ("query", or
    /// "table" with "select", "where" and "order"; "skipNulls" for single rows)
    /// </summary>
    public class QueryBase
    {
        public string Query { get; set; }
        public string Table { get; set; }
        public string Select { get; set; }
        public string Where { get; set; }
        public string Order { get; set; }
        public bool SkipNulls { get; set; }
    }

    /// <summary>
    /// A prepared insert, update or delete statement
    /// </summary>
    public interface IStatementContext
    {
        IList<FieldDef> FieldDefs { get; }
        bool IsValid { get; }
        string Table { get; }
        int TotalDataCount { get; }
        DbStatementType Type { get; }
        IData State { get; }
    }

    public interface IDatabase
    {
        IResult<int> Execute(IData query);
        IResult<int> ExecuteBatch(string query, string batchSep = null);
        /// <summary>
        /// There are two transaction forms: one takes an action, the other a function that itself
        /// yields an IResult&lt;int&gt;.
        /// </summary>
        IResult<int> Transaction(Action action);
        IResult<int> Transaction(Func<IResult<int>> actions);

        IResult<IEnumerable<string>> Tables();
        IResult<IEnumerable<string>> Fields(string name);
        IResult<int> Execute(QueryBase query);
        IResult<T> SingleValue<T>(QueryBase query);
        IResult<IData> SingleRow(QueryBase query);
        IResult<IEnumerable<IData>> MultiRow(QueryBase query);
        IResult<IEnumerable<IData>> MultiRow(IData query);
        IResult<IDataReader> OpenReader(QueryBase query);

        /// <summary>
        /// The four Prepare overloads differ only in how the key columns are named: one name, a
        /// list of names, one FieldDef or a list of FieldDefs.
        /// </summary>
        IResult<IStatementContext> Prepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, string keyField);
        IResult<IStatementContext> Prepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, List<string> keyFields);
        IResult<IStatementContext> Prepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, FieldDef keyField);
        IResult<IStatementContext> Prepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, List<FieldDef> keyFields);

        IResult<IEnumerable<IData>> LoadMulti(string baseTable, string where, bool keepInternalIDs, bool keepFlatFormat);
        IResult<IData> LoadSingle(string baseTable, string where, bool keepInternalIDs, bool keepFlatFormat);
        /// <summary>
        /// The generic loads take no flags, unlike the IData forms above.
        /// </summary>
        IResult<IEnumerable<T>> LoadMulti<T>(string baseTable, string where);
        IResult<T> LoadSingle<T>(string baseTable, string where);
    }

    public interface IBulkOutput
    {
        /// <summary>
        /// In the callback forms, the caller's callback is handed a function for pushing one row at
        /// a time, either as IData or as an object array with two flags; both forms return bool.
        /// </summary>
        IResult<int> BulkInsert(string table, IEnumerable<FieldDef> fields, Action<Func<IData, bool>> cb, IData options);
        IResult<int> BulkInsert(string table, IEnumerable<FieldDef> fields, Action<Func<object[], bool, bool>> cb, IData options);
        IResult<int> BulkInsert(string table, IDataReader reader, IData options);
        IResult<bool> EnsureTable(string table, IEnumerable<FieldDef> fields, bool recreateTable = false);
    }
}
