/*
 * A single lazily created instance of a TPBase subclass that registers one trace category,
 * "QXSQL", under block ID 200, and exposes static TraceItem entries numbered 1 to 20 for SQL
 * Server operations. Items 1 to 11 and 13 are built through Ex, while the rest are constructed
 * directly with Info severity and a message text. The IDs sit in the region marked 0-99, so new
 * items need an unused number there.
 */
using System;

namespace cytevio.db.sqlserver
{
    /// <summary>
    /// Tracepoint addon class
    /// </summary>
    internal class SqlTraceProvider : cytevio.interfaces.TPBase
    {
        // internal handling members
        static SqlTraceProvider inst = null;
        /// <summary>
        /// Being private, the constructor leaves Instance as the only way to obtain an object of
        /// this class.
        /// </summary>
        private SqlTraceProvider() { }
        /// <summary>
        /// Creates the instance on the first call and stores it in inst, so every later call
        /// returns that same object.
        /// </summary>
        internal static cytevio.db.sqlserver.SqlTraceProvider Instance()
        { return inst ?? (inst = new SqlTraceProvider()); }

        // TPBase members
        public override int DefaultBlockID { get { return 200; } }
        /// <summary>
        /// Adds exactly one category, pairing the "QXSQL" and "QxDbMssql" names with DefaultBlockID
        /// (200).
        /// </summary>
        public override void GetCategories()
        {
            Categories.Add(new cytevio.interfaces.TPCat("QXSQL", "QxDbMssql", DefaultBlockID));
        }

        // items
		#region ID 0-99: QXSQL reserved
		public static cytevio.interfaces.TraceItem QXSQL_EXECUTE_FAIL = Ex(1);
		/// <summary>
		/// Items 1 to 11 pass Ex only an ID, one per failing operation named in the field.
		/// </summary>
		public static cytevio.interfaces.TraceItem QXSQL_OPENREADER_FAIL = Ex(2);
		public static cytevio.interfaces.TraceItem QXSQL_SINGLEROW_FAIL = Ex(3);
		public static cytevio.interfaces.TraceItem QXSQL_MULTIROW_FAIL = Ex(4);
        public static cytevio.interfaces.TraceItem QXSQL_TABLES_FAIL = Ex(5);
        public static cytevio.interfaces.TraceItem QXSQL_FIELDS_FAIL = Ex(6);
        public static cytevio.interfaces.TraceItem QXSQL_ENSURETABLE_FAIL = Ex(7);
        public static cytevio.interfaces.TraceItem QXSQL_BULKINSERTIDATA_FAIL = Ex(8);
        public static cytevio.interfaces.TraceItem QXSQL_BULKINSERTARRAY_FAIL = Ex(9);
        public static cytevio.interfaces.TraceItem QXSQL_BULKINSERTREADER_FAIL = Ex(10);
        public static cytevio.interfaces.TraceItem QXSQL_EXECUTE_BATCH_FAIL = Ex(11);

        /// <summary>
        /// Item 12 has no placeholder, while items 14 to 20 each carry one {0} placeholder in their
        /// message.
        /// </summary>
        public static cytevio.interfaces.TraceItem QXSQL_TRANSACTION_ACTIVE = new cytevio.interfaces.TraceItem(12,cytevio.interfaces.TraceSeverity.Info, "Database object has already a active transaction");
        /// <summary>
        /// Unlike items 1 to 11, item 13 hands Ex its own message with a {0} placeholder for the
        /// exception.
        /// </summary>
        public static cytevio.interfaces.TraceItem QXSQL_FATAL_INTERNAL_ERROR = Ex(13, "FATAL ERROR during transaction cleanup! Exception: {0}");
        public static cytevio.interfaces.TraceItem QXSQL_TRANSACTION_FAILED = new cytevio.interfaces.TraceItem(14, cytevio.interfaces.TraceSeverity.Info, "Transaction failed: {0}");

        /// <summary>
        /// Insert has three outcomes, kept apart as no data (15), no context (16) and a general
        /// failure (17).
        /// </summary>
        public static cytevio.interfaces.TraceItem QXSQL_INSERT_NODATA = new cytevio.interfaces.TraceItem(15, cytevio.interfaces.TraceSeverity.Info, "Insert failed: {0} contains no data");
        public static cytevio.interfaces.TraceItem QXSQL_INSERT_NOCONTEXT = new cytevio.interfaces.TraceItem(16, cytevio.interfaces.TraceSeverity.Info, "Insert failed: {0} no context");
        public static cytevio.interfaces.TraceItem QXSQL_INSERT_FAIL = new cytevio.interfaces.TraceItem(17, cytevio.interfaces.TraceSeverity.Info, "Insert failed: {0}");

        public static cytevio.interfaces.TraceItem QXSQL_UPDATE_NODATA = new cytevio.interfaces.TraceItem(18, cytevio.interfaces.TraceSeverity.Info, "Update failed: {0} contains no data");
        public static cytevio.interfaces.TraceItem QXSQL_UPDATE_FAIL = new cytevio.interfaces.TraceItem(19, cytevio.interfaces.TraceSeverity.Info, "Update failed: {0}");

        public static cytevio.interfaces.TraceItem QXSQL_DELETE_FAIL = new cytevio.interfaces.TraceItem(20, cytevio.interfaces.TraceSeverity.Info, "Delete failed: {0}");

        #endregion
    }
}
