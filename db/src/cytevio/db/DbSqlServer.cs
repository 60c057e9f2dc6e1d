/*
 * Runs SQL Server queries, statements, schema checks and bulk copies for the rest of the program,
 * answering each call with an IResult. Every operation goes through WithConnection or
 * WithConnectionNonClosed, which reuse the shared connection and transaction while Transaction is
 * running and otherwise open a new connection per call. Queries come either as raw SQL under
 * "query" or as table, select, where and order parts that GetQuery assembles. InternalPrepare
 * builds a reusable parameterised command, with child contexts for nested fields, and Insert,
 * Update and Delete fill and run it row by row through ProcessQuery.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

using cytevio;
using cytevio.data.common;
using cytevio.db.sqlserver;
using cytevio.interfaces;
using cytevio.tracing;
using cytevio.util.common;

namespace cytevio.db
{
	[ConfigCode("mssql")]
	public class DbSqlServer : DbBase, IDatabase, IBulkOutput
	{
		/// <summary>
		/// Connection settings; either "connectionString" or the datasource, catalog, user and
		/// password keys read by CreateConnection.
		/// </summary>
		private readonly IData connectionData;

		private readonly ITracer tracer;

		/// <summary>
		/// Set only while Transaction runs its callback; WithConnection reuses this open connection
		/// instead of creating one.
		/// </summary>
		private SqlConnection transactionConnection;

		/// <summary>
		/// Passed to every command and bulk copy, so work done inside Transaction joins it; null
		/// outside a transaction.
		/// </summary>
		private SqlTransaction transaction;

		/// <summary>
		/// Prepared statement state: the command, the name-to-parameter-index map and, for inserts,
		/// one child context per nested field.
		/// </summary>
		private class Context : IStatementContext, IDisposable
		{
			private IConfigurationFactory factory;

			internal Context(
				DbStatementType type, string table,
				IList<FieldDef> fieldDefs, DbSqlServer db, 
				IConfigurationFactory factory,
				IList<FieldDef> keyFields = null)
			{
				this.factory = factory;

				Type = type;
				Table = table;
				FieldDefs = fieldDefs;

				// Only flat fields get parameters; fields with SubDefs are stored in child tables
				// instead.
				fieldDefs.Where(x => x.SubDefs == null).ForEach(x => FieldDict.Add(x.Name, x));

				if (type == DbStatementType.Update && keyFields != null)
				{
					// Key fields not already among the field definitions are added so the WHERE
					// clause can find their types and parameters.
					keyFields.Where(x => fieldDefs.FirstOrDefault(y => y.Name == x.Name) == null).ForEach(x => FieldDict.Add(x.Name, x));
				}

				if (type == DbStatementType.Insert)
				{
					// Each nested field gets its own insert context on the child table
					// "{table}#{field}", e.g. "Order#Lines".
					fieldDefs.Where(x => x.SubDefs != null).ForEach(x => subCtx.Add(x.Name, (Context)db.Prepare(type, $"{table}#{x.Name}", x.SubDefs, (string)null).Value));
				}
			}

			public IList<FieldDef> FieldDefs { get; private set; }
			public bool IsValid { get; internal set; }
			public string Table { get; private set; }
			/// <summary>
			/// Counts executions of this statement, raised once per ProcessQuery call.
			/// </summary>
			public int TotalDataCount { get; private set; }
			public DbStatementType Type { get; private set; }

			internal SqlCommand Command;

			internal Dictionary<string, FieldDef> FieldDict = new Dictionary<string, FieldDef>();
			internal Dictionary<string, int> ParamIndexes = new Dictionary<string, int>();
			internal Dictionary<string, Context> subCtx = new Dictionary<string, Context>();

			internal void IncrCount()
			{
				TotalDataCount++;
			}

			/// <summary>
			/// Child contexts are disposed only when this context still has a command, so a second
			/// Dispose does nothing.
			/// </summary>
			public void Dispose()
			{
				if (Command != null)
				{
					Command.Dispose();
					Command = null;

					// Dispose all sub contexts
					subCtx.Values.ToList().ForEach(x => x.Dispose());
					subCtx = null;
				}
			}

			private IData state;

			/// <summary>
			/// Created on first access from the factory and kept for the context's lifetime.
			/// </summary>
			public IData State => state ?? (state = factory.Create());
		}

		/// <summary>
		/// Doubles ']' so the name can sit inside square brackets, e.g. "a]b" becomes "a]]b"; null
		/// stays null.
		/// </summary>
		private static string EscapeName(string name)
		{
			return name?.Replace("]", "]]");
		}

		/// <summary>
		/// Doubles single quotes for use inside a SQL string literal, e.g. "O'Neil" becomes
		/// "O''Neil".
		/// </summary>
		private static string EscapeLiteral(string value)
		{
			return value?.Replace("'", "''");
		}

		/// <summary>
		/// A "query" entry wins over the parts. Otherwise builds "SELECT {select or *} FROM
		/// [table]" and appends WHERE and ORDER BY text exactly as given, e.g. table "T", where "x
		/// = 1" gives "SELECT * FROM [T] WHERE x = 1". Throws when neither query nor a non-null
		/// table is present.
		/// </summary>
		private string GetQuery(IData data)
		{
			if (data.Contains("query"))
			{
				return data.Get<string>("query");
			}
			else if (data.Contains("table") && data["table"] != null)
			{
				string select = data.Str("select") ?? "*";
				string query = string.Format("SELECT {0} FROM [{1}]", select, EscapeName(data["table"].ToString()));
				if (data.Contains("where") && data["where"] != null)
				{
					query += string.Format(" WHERE {0}", data["where"]);
				}

				if (data.Contains("order") && data["order"] != null)
				{
					query += string.Format(" ORDER BY {0}", data["order"]);
				}

				return query;
			}
			else
			{
				throw new ApplicationException("Unable to create query from IData");
			}
		}

		/// <summary>
		/// Message type for SingleRow when the query returns no row; Fail unless the connection
		/// data sets singleRowNoResultIsWarning.
		/// </summary>
		private readonly MsgType msgTypeNoRecordsReturned = MsgType.Fail;

		public DbSqlServer(IConfigurationFactory factory, IData connectionData, ITracer tracer = null) : base(factory)
		{
			this.connectionData = connectionData ?? throw new ArgumentNullException("connectionData");
			if (connectionData.Bool("singleRowNoResultIsWarning"))
			{
				msgTypeNoRecordsReturned = MsgType.Warn;
			}

			this.tracer = tracer ?? new NullTracer();
			// Without a tracer, a NullTracer is used so the many TraceError calls need no null
			// checks.
			this.tracer.ParseTP(sqlserver.SqlTraceProvider.Instance());
		}

		#region Generics

		[Obsolete("This function exist temporarly, until db interface and implementations are complete")]
		public IResult<int> Execute(string query)
		{
			return Execute(factory.CreateData().Set("query", query));
		}

		#endregion

		#region IDatabase 

		/// <summary>
		/// Returns the affected-row count reported by ExecuteNonQuery.
		/// </summary>
		public IResult<int> Execute(IData query)
		{
			return WithConnection(con =>
			{
				return new SqlCommand(GetQuery(query), con, transaction).ExecuteNonQuery().AsRV();
			}).TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_EXECUTE_FAIL);
		}

		/// <summary>
		/// Splits the script on a separator line (default CRLF GO CRLF), runs the parts in order on
		/// one connection and returns the count of the last part; an empty script returns 0.
		/// </summary>
		public IResult<int> ExecuteBatch(string query, string batchSep = null)
		{
			batchSep = batchSep ?? "\r\nGO\r\n";
			return WithConnection(con =>
			{
				var stmts = query.Split(new String[] { batchSep }, StringSplitOptions.RemoveEmptyEntries);

				SqlCommand sqlc = new SqlCommand();
				IResult<int> upd = 0.AsRV();
				foreach (var sql in stmts)
				{
					sqlc.CommandText = sql;
					sqlc.Connection = con;
					sqlc.Transaction = transaction;

					upd = sqlc.ExecuteNonQuery().AsRV();
					// Stops at the first failed part; later parts are not run.
					if (upd.Failure) return upd;
				}

				return upd;
			}).TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_EXECUTE_BATCH_FAIL);
		}

		/// <summary>
		/// Adapter for callbacks without a result; the null returned here becomes 0 in the other
		/// overload.
		/// </summary>
		public IResult<int> Transaction(Action action)
		{
			return Transaction(() =>
			{
				action();
				return null;
			});
		}

		/// <summary>
		/// Nesting is refused: a second call while a transaction is active returns a failure
		/// instead of opening another one.
		/// </summary>
		public IResult<int> Transaction(Func<IResult<int>> actions)
		{
			if (transaction != null)
			{
				return 0.AsRV(MsgType.Fail, sqlserver.SqlTraceProvider.QXSQL_TRANSACTION_ACTIVE.Message).TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_TRANSACTION_ACTIVE);
			}

			SqlConnection connection = null;
			SqlTransaction tran = null;

			return Helper.TryCatch(() =>
			{
				connection = CreateConnection();
				connection.Open();

				// The shared fields are set before the callback runs, so every database call
				// inside it takes the same connection and transaction.
				tran = connection.BeginTransaction();
				transactionConnection = connection;
                transaction = tran;
				
				var res = actions() ?? 0.AsRV();

				tran.Commit();
				tran.Dispose();

				connection.Dispose();

				// Cleared after commit so later calls open their own connections again.
				transactionConnection = null;
                transaction = null;

                return res;
			}, () =>
			{
				try
				{
					tran?.Rollback();
					tran?.Dispose();

					if (connection != null && connection.State != ConnectionState.Closed)
					{
						connection.Dispose();
					}
				}
				catch (Exception e)
				{
					tracer.Trace(sqlserver.SqlTraceProvider.QXSQL_FATAL_INTERNAL_ERROR, e);
				}

				transactionConnection = null;
                transaction = null;
            }).TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_TRANSACTION_FAILED);
		}

		#endregion

		private IResult<T> SingleValue<T>(string query)
		{
			return SingleValue<T>(factory.CreateData().Set("query", query));
		}

		public IResult<T> SingleValue<T>(IData query)
		{
			return WithConnection(con =>
			{
				// The scalar is cast directly to T, so T must match the column type the server
				// returns.
				return ((T)new SqlCommand(GetQuery(query), con, transaction).ExecuteScalar()).AsRV();
			}).TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_OPENREADER_FAIL);
		}

		/// <summary>
		/// The connection stays open for the caller's reading. Outside a transaction
		/// CloseConnection ties it to the reader, so disposing the reader closes it; inside a
		/// transaction the shared connection must stay open, hence Default.
		/// </summary>
		public IResult<IDataReader> OpenReader(IData query)
		{
			return WithConnectionNonClosed(con =>
			{
				return ((IDataReader)
						new SqlCommand(GetQuery(query), con, transaction).ExecuteReader(this.transactionConnection != null ? CommandBehavior.Default : CommandBehavior.CloseConnection)
					   ).AsRV();
			}).TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_OPENREADER_FAIL);
		}

		/// <summary>
		/// Reads one row into an IData keyed by column name. No row gives every column as null with
		/// msgTypeNoRecordsReturned; a second row nulls all values and gives a failure.
		/// </summary>
		public IResult<IData> SingleRow(IData query)
		{
			return WithConnection(con =>
			{
				string queryStr = GetQuery(query);

				return Helper.Using(
					() => new SqlCommand(queryStr, con, transaction).ExecuteReader(),
					(reader) =>
					{
						IData values = factory.CreateData();
						bool read = reader.Read();
						int fc = reader.FieldCount;

						if (!read)
						{
							for (int i = 0; i < fc; i++)
							{
								values[reader.GetName(i)] = null;
							}

							return values.AsRV(this.msgTypeNoRecordsReturned, "No record returned from query");
						}
						else
						{
							// With skipNulls set, NULL columns are left out of the result rather
							// than stored.
							if (query.Get("skipNulls", false))
							{
								for (int i = 0; i < fc; i++)
								{
									if (!reader.IsDBNull(i))
									{
										values[reader.GetName(i)] = reader.GetValue(i);
									}
								}
							}
							else
							{
								for (int i = 0; i < fc; i++)
								{
									values[reader.GetName(i)] = reader.GetValue(i).IfThen<DBNull>(null);
								}
							}

							if (reader.Read())
							{
								foreach (var key in values.Keys)
								{
									values[key] = null;
								}

								return values.AsRV(MsgType.Fail, "More than 1 record returned from query");
							}

							return values.AsRV();
						}
					}
				);
			}).TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_SINGLEROW_FAIL);
		}

		IResult<IEnumerable<IData>> MultiRow(string query)
		{
			return MultiRow(factory.CreateData().Set("query", query));
		}

		/// <summary>
		/// The whole result is read into a list inside the callback, because outside a transaction
		/// the connection is disposed as soon as the callback returns.
		/// </summary>
		public IResult<IEnumerable<IData>> MultiRow(IData query)
		{
			string queryStr = GetQuery(query);
			return WithConnection(con =>
			{
				return Helper.Using(
					() => new SqlCommand(queryStr, con, transaction).With(c => c.CommandTimeout = 120).ExecuteReader(),
					(r) =>
					{
						return ((IEnumerable<IData>)(new List<IData>()).While(
							              r.Read,
							              res => factory.CreateData().With(data => res.Loop(r.FieldCount, j => data[r.GetName(j)] = r.GetValue(j).IfThen<DBNull>(null)).Add(data))
						              )).AsRV();
					}
				);
			}).TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_MULTIROW_FAIL);
		}

		/// <summary>
		/// An explicit connectionString takes precedence; the four separate keys are only read when
		/// it is absent.
		/// </summary>
		private SqlConnection CreateConnection()
		{
			string cs = connectionData.Str("connectionString");
			if (cs == null)
			{
				string datasource = connectionData.Get<string>("datasource");
				string initialCatalog = connectionData.Get<string>("catalog");
				string user = connectionData.Get<string>("user");
				string password = connectionData.Get<string>("password");

				var builder = new SqlConnectionStringBuilder()
				{
					{ "data source", datasource }, { "initial catalog", initialCatalog }, { "user id", user }, { "password", password }
				};
				cs = builder.ToString();
			}
				
			return new SqlConnection(cs);
		}

		/// <summary>
		/// Outside a transaction the connection is opened and disposed around func, so func must
		/// finish all reading before it returns.
		/// </summary>
		private IResult<R> WithConnection<R>(Func<SqlConnection, IResult<R>> func)
		{
			if (transactionConnection != null)
			{
				return func(transactionConnection);
			}
			else
			{
				return Helper.TryCatch(() =>
				{
					using (var connection = CreateConnection())
					{
						connection.Open();
						return func(connection);
					}
				});
			}
		}

		/// <summary>
		/// Processes query, and if it does NOT use a transaction connection, left connection opened 
		/// </summary>
		private IResult<R> WithConnectionNonClosed<R>(Func<SqlConnection, IResult<R>> func)
		{
			if (transactionConnection != null)
			{
				// Inside a transaction this is the same as WithConnection: the shared connection
				// is never closed here.
				return WithConnection<R>(func);
			}
			else
			{
				SqlConnection connection = null;

				return Helper.TryCatch(
					() =>
					{
						connection = CreateConnection();
						connection.Open();
						return func(connection);
					}, 
					() => 
					{
						// Closes a connection only when it was opened and is still open.
						if (connection != null && connection.State != ConnectionState.Closed)
						{
							connection.Dispose();
						}
					}
				);
			}
		}

		public IResult<List<IData>> SampleData(
			string dataSourceName,
			string schemaName, 
			string dataSetName, 
			int rowCount = 1000,
			int maxPerc = 50)
		{
			var totalCount = SingleValue<Int64>(
				$"use[{EscapeName(dataSourceName)}] SELECT CAST(count(1) as bigint) FROM [{EscapeName(schemaName)}].[{EscapeName(dataSetName)}]");

			List<IData> result = new List<IData>();

			// Asks TABLESAMPLE for 20% more rows, because it returns an approximate number, then
			// trims the result to the requested count. For example, 1000 requested becomes 1200
			// sampled and at most 1000 kept.
			var dataSet = MultiRow(
				$"use[{EscapeName(dataSourceName)}] SELECT * FROM [{EscapeName(schemaName)}].[{EscapeName(dataSetName)}] TABLESAMPLE ({(int)(rowCount * 1.2)} ROWS)")
				.Value;
			// TABLESAMPLE may return fewer rows than asked for, so the result can hold less than
			// rowCount.
			result.AddRange(dataSet.Take(rowCount));

			return result.AsRV();
		}

		/// <summary>
		/// Builds a tree dataSources → schemas → datasets → dataItems (column name and type). A
		/// null dataSourceName lists every database in sysdatabases; otherwise only the named one
		/// is read.
		/// </summary>
		public IResult<IData> GetStructure(
			string dataSourceName = null, 
			string schemaName = null,
			string dataSetName = null)
		{
			var rootSchema = factory.CreateData();

			var dataSources = rootSchema.List("dataSources");

			if (dataSourceName == null)
			{
				using (var src = OpenReader(factory.CreateData().Set("query", "select name from sysdatabases")).Value)
				{
					while (src.Read())
					{
						dataSources.Add(factory.CreateData().Set("name", src.GetString(0)));
					}
				}
			}
			else
			{
				dataSources.Add(factory.CreateData().Set("name", dataSourceName));
			}


			foreach (IData src in dataSources)
			{
				var schemaList = src.List("schemas");

				// Add all schemas
				using (var schema = OpenReader(factory.CreateData().Set("query", $"use [{EscapeName(src.Str("name"))}] select distinct u.name, CAST(u.schema_id as int) from sysobjects o join sys.schemas u on o.uid = u.schema_id")).Value)
				{
					while (schema.Read())
					{
						schemaList.Add(factory.From(new { name = schema.GetString(0), id = schema.GetInt32(1), datasets = new List<IData>() }));
					}
				}

				// Maps schema id to that schema's dataset list so each table can be filed under
				// its owner.
				Dictionary<int, IList<IData>> schemaDict = new Dictionary<int, IList<IData>>();
				schemaList.ForEach(x => schemaDict.Add(x.Int("id"), x.List("datasets")));

				// Add all datasets
				using (var dataset = OpenReader(
					factory.CreateData().Set("query", $"use [{EscapeName(src.Str("name"))}] select name, CAST(uid as int) from sysobjects where xtype = 'U'"))
					.Value)
				{
					while (dataset.Read())
					{
						// Column 1 is the owning schema id, matched against the ids read above.
						schemaDict[dataset.GetInt32(1)].Add(factory.CreateData().Set("name", dataset.GetString(0)));
					}
				}

				// Add all dataitems
				foreach (var schema in schemaList)
				{
					foreach (var dataset in schema.List("datasets"))
					{
						using (var dataitem = OpenReader(factory.CreateData().Set("query", $"use [{EscapeName(src.Str("name"))}] select c.name, t.name from syscolumns c join sysobjects o on c.id = o.id join systypes t  on t.xtype = c.xtype where o.name = '{dataset.Str("name").Replace("'", "''")}'")).Value)
						{
							while (dataitem.Read())
							{
								dataset.List("dataItems").Add(factory.From(new { name = dataitem.GetString(0), type = dataitem.GetString(1) }));
							}
						}
					}
				}

				// The numeric id was only needed to file tables and is dropped from the returned
				// tree.
				schemaList.ForEach(x => x.Remove("id"));
			}

			return rootSchema.AsRV();
		}

		#region IDatabase OTHERS

		/// <summary>
		/// Lists user tables only (xtype 'U') in the connection's current database.
		/// </summary>
		public IResult<IEnumerable<string>> Tables()
		{
			var res = new List<string>();
			using (var rdr = OpenReader(factory.CreateData().Set("query", $"select name from sysobjects where xtype = 'U'")).Value)
			{
				while (rdr.Read())
				{
					res.Add(rdr.GetString(0));
				}
			}

			return ((IEnumerable<string>)res).AsRV().TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_TABLES_FAIL);
		}

		/// <summary>
		/// Column names of every object with the given name, matched in sysobjects by name alone.
		/// </summary>
		public IResult<IEnumerable<string>> Fields(string name)
		{
			var res = new List<string>();
			using (var rdr = OpenReader(factory.CreateData().Set("query", $"select c.name from syscolumns c join sysobjects o on c.id = o.id where o.name = '{name.Replace("'", "''")}'")).Value)
			{
				while (rdr.Read())
				{
					res.Add(rdr.GetString(0));
				}
			}

			return ((IEnumerable<string>)res).AsRV().TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_FIELDS_FAIL);
		}

		/// <summary>
		/// The QueryBase overloads copy the query object into an IData and use the IData versions.
		/// </summary>
		public IResult<int> Execute(QueryBase query)
		{
			return Execute(factory.CreateData().Assign(query));
		}

		public IResult<T> SingleValue<T>(QueryBase query)
		{
			return SingleValue<T>(factory.CreateData().Assign(query));
		}

		public IResult<IData> SingleRow(QueryBase query)
		{
			return SingleRow(factory.CreateData().Assign(query));
		}

		public IResult<IEnumerable<IData>> MultiRow(QueryBase query)
		{
			return MultiRow(factory.CreateData().Assign(query));
		}

		public IResult<IDataReader> OpenReader(QueryBase query)
		{
			return OpenReader(factory.CreateData().Assign(query));
		}
		#endregion

		#region EnsureTable

		/// <summary>
		/// Adds missing columns to the table, creating it if absent, then does the same for child
		/// tables "{table}#{field}". Returns true only when this table got new columns; a table
		/// that already has every column returns false.
		/// </summary>
		public IResult<bool> EnsureTable(string table, IEnumerable<FieldDef> fields, bool recreateTable = false)
		{
			return Helper.TryCatch(() =>
			{
				string tableName = EscapeName(table);
				string tableLiteral = EscapeLiteral(table);

				if (recreateTable)
				{
					// With recreateTable the table is dropped first, so every column is treated as
					// missing and the table is created again.
					string dropQuery = $"IF OBJECT_ID(N'[{EscapeLiteral(tableName)}]', N'U') IS NOT NULL \r\nDROP TABLE [{tableName}]";
					Execute(dropQuery).Check();
				}

				bool isTableMissing = SingleValue<bool>($"select CAST(CASE WHEN OBJECT_ID('{tableLiteral}', 'U') IS NULL THEN 1 ELSE 0 END as BIT) Result").Value;

				// Check if everything is in place
				string query = $"select C.COLUMN_NAME from INFORMATION_SCHEMA.TABLES T join INFORMATION_SCHEMA.COLUMNS C on T.TABLE_NAME = C.TABLE_NAME and T.TABLE_SCHEMA = C.TABLE_SCHEMA where T.TABLE_NAME = '{tableLiteral}'";
				var dataItems = MultiRow(query).Value;

				var fieldDict = new Dictionary<string, FieldDef>();
				foreach (var item in fields)
				{
					if (item.SubDefs == null)
					{
						fieldDict.Add(item.Name, item);
					}
				}

				bool hasChanges = false;

				// Remove all DB fields from dict
				foreach (var item in dataItems.Select(x => x.Get<string>("column_name")))
				{
					fieldDict.Remove(item);
				}

				if (fieldDict.Count > 0)
				{
					hasChanges = true;

					List<string> pkList = new List<string>();
					List<bool> notNullList = new List<bool>();

					// Add the new fields
					var orderList = fieldDict.Keys.ToList();
					// New columns are added in name order, so the generated statement does not
					// depend on field order.
					orderList.Sort();
					StringBuilder creator = new StringBuilder(isTableMissing ?
						$"create table [{tableName}] ( " :
						$"alter table [{tableName}] ADD ");
					foreach (var k in orderList)
					{
						var fd = fieldDict[k];

						Type type;
						// QxID fields are stored as uniqueidentifier columns and remembered for
						// the default and key constraints below.
						if (fd.Type == typeof(QxID))
						{
							type = typeof(Guid);

							pkList.Add(fd.Name);
							notNullList.Add(!fd.AllowNull);
						}
						else
						{
							type = fd.Type;
						}

						string fmt = TypeMapping.DotNetType2SqlType(type, true, fd.Length);
						string nullable = fd.AllowNull ? "NULL" : "NOT NULL";

						creator.Append($"[{EscapeName(k)}] {fmt} {nullable}, ");
					}
					// Removes the trailing ", " left by the last column.
					creator.Length -= 2;
					if (isTableMissing) creator.Append(")");

					Execute(creator.ToString()).Check();

					// Create key for IDs
					for (int i = 0; i < pkList.Count; i++)
					{
						var id = EscapeName(pkList[i]);
						var notNull = notNullList[i];

						// A fresh 32-digit GUID in each constraint name keeps names unique across
						// tables and reruns.
						var pkname = Guid.NewGuid().ToString("n");

						Execute($"ALTER TABLE [{tableName}] ADD CONSTRAINT [DF_{tableName}_{id}_{pkname}] DEFAULT newid() FOR [{id}] ").Check();

						// Only a non-nullable QxID column becomes the clustered primary key; a
						// nullable one just gets the newid() default.
						if (notNull)
						{
							Execute($"ALTER TABLE [{tableName}] ADD CONSTRAINT [PK_{tableName}_{pkname}] PRIMARY KEY CLUSTERED ( [{id}]) WITH (STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]").Check();
						}
					}
				}

				// Handle subtables
				foreach (var fd in fields)
				{
					// Table only deals with immediate children
					if (fd.SubDefs != null)
					{
						var l = new List<FieldDef>().With(x => x.AddRange(fd.SubDefs));
						// Child tables are handled even when the parent itself did not change.
						// Their changes do not affect the returned flag; their failure does.
						EnsureTable($"{table}#{fd.Name}", l, recreateTable).Check();
					}
				}

				return hasChanges.AsRV();
			}).TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_ENSURETABLE_FAIL);
		}

		#endregion

		#region Bulk Insert

		/// <summary>
		/// The callback is wrapped in a QueuedCBDataReader that is disposed when the copy ends.
		/// </summary>
		public IResult<int> BulkInsert(string table, IEnumerable<FieldDef> fields, Action<Func<IData, bool>> cb, IData options)
		{
			using QueuedCBDataReader reader = new QueuedCBDataReader(cb, fields);
			return BulkInsert(table, reader, options).TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_BULKINSERTIDATA_FAIL);
		}

		public IResult<int> BulkInsert(string table, IEnumerable<FieldDef> fields, Action<Func<object[], bool, bool>> cb, IData options)
		{
			using QueuedCBDataReader reader = new QueuedCBDataReader(cb, fields);
			return BulkInsert(table, reader, options).TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_BULKINSERTARRAY_FAIL);
		}

		public IResult<int> BulkInsert(string table, IDataReader reader, IData options)
		{
			return BulkInsertInternal(table, reader, options).TraceError(tracer, sqlserver.SqlTraceProvider.QXSQL_BULKINSERTREADER_FAIL);
		}

		private IResult<int> BulkInsertInternal(string table, IDataReader reader, IData options)
		{
			options = options ?? factory.Empty;
			// Rows are sent in batches of 10000 unless "batchSize" is given; "truncate" empties
			// the table first.
			var batchSize = options.Get("batchSize", 10000);
			var truncate = options.Get("truncate", false);

			return WithConnection(con =>
			{
				if (truncate)
				{
					// A failed truncate fails the insert, so no rows are added to the old data.
					Execute($"truncate table [{EscapeName(table)}]").Check();
				}

				int count = 0;

				// TableLock takes a bulk update lock for the whole copy. Inside Transaction the copy
				// runs in its transaction.
				using (var bulkCopy = new SqlBulkCopy(con, SqlBulkCopyOptions.TableLock, transaction))
				{
					bulkCopy.DestinationTableName = table;
					bulkCopy.BatchSize = batchSize;
					// Fires the event after every row, so count always holds the latest total
					// copied.
					bulkCopy.NotifyAfter = 1;
					bulkCopy.SqlRowsCopied += (s, e) => count = (int)e.RowsCopied;

					for (int i = 0; i < reader.FieldCount; i++)
					{
						// Columns are matched by name, so the reader's column names must exist in
						// the target table.
						bulkCopy.ColumnMappings.Add(reader.GetName(i), reader.GetName(i));
					}

					bulkCopy.WriteToServer(reader);
				}

				// The number of rows copied.
				return count.AsRV();
			});
		}

		#endregion


		/// <summary>
		/// Builds one parameterised SQL command for the statement type and returns it in a Context.
		/// QxID fields get no parameters, as the database fills them. Inserts reject key fields;
		/// updates and deletes require them.
		/// </summary>
		protected override IResult<IStatementContext> InternalPrepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, List<FieldDef> keyFields, HashSet<string> updateFields)
		{
			return Helper.TryCatch<IStatementContext>(() =>
			{
				var context = new Context(type, table, fieldDefs, this, factory, keyFields);
				var dict = context.FieldDict;

				// Evaluated lazily over the dictionary, so the query text and the parameter loop
				// below see the same order.
				var allFields = dict.Keys.Where(x => dict[x].Type != typeof(QxID));

				StringBuilder query = new StringBuilder();
				SqlCommand command;

				switch (type)
				{
					case DbStatementType.Insert:
						if (keyFields != null && keyFields.Count > 0)
						{
							throw new ApplicationException("KeyFields must NOT be provided for inserts");
						}

						query.AppendFormat("INSERT INTO [{0}] (", EscapeName(table));
						query.Append(string.Join(", ", allFields.Select(x => $"[{EscapeName(x)}]")));
						query.Append(" ) VALUES ( ");

						int index = 0;
						foreach (var key in allFields)
						{
							query.Append($"@p{index},");

							context.ParamIndexes[key] = index;
							index++;
						}

						// Removes the trailing comma after the last parameter, e.g. fields a, b
						// give "INSERT INTO [T] ([a], [b] ) VALUES ( @p0,@p1)".
						query.Length--;
						query.Append(")");

						break;
					case DbStatementType.Update:
						if (keyFields == null || keyFields.Count == 0)
						{
							throw new ApplicationException("KeyFields must be provided for updates");
						}

						query.AppendFormat("UPDATE [{0}] SET ", EscapeName(table));

						int index2 = 0;
						// Every field gets an index, but only updateFields appear in SET. With
						// fields a, b, k, updateFields {a} and key k this gives "UPDATE [T] SET
						// [a] = @p0 WHERE [k] = @p2".
						foreach (string key in allFields)
						{
							if (updateFields.Contains(key))
							{
								query.Append($"[{EscapeName(key)}] = @p{index2},");
							}
							context.ParamIndexes[key] = index2;
							index2++;
						}
						query.Length--;

						query.Append(" WHERE ");
						foreach (var item in keyFields)
						{
							query.Append($"[{EscapeName(item.Name)}] = @p{context.ParamIndexes[item.Name]} and ");
						}
						// Removes the final "and " after the last key condition.
						query.Length -= 4;
						break;
					case DbStatementType.Delete:
						if (keyFields == null || keyFields.Count == 0)
						{
							throw new ApplicationException("KeyFields must be provided for deletes");
						}


						query.AppendFormat("DELETE FROM [{0}] ", EscapeName(table));
						query.Append(" WHERE ");

						// Deletes bind only the key fields, numbered from @p0.
						allFields = keyFields.Select(x => x.Name);

						int index3 = 0;
						foreach (string key in allFields)
						{
							context.ParamIndexes[key] = index3;
							index3++;
						}

						foreach (var item in keyFields)
						{
							query.Append($"[{EscapeName(item.Name)}] = @p{context.ParamIndexes[item.Name]} and ");
						}
						query.Length -= 4;

						break;
				}

				// Outside a transaction transactionConnection is null here, and ProcessQuery
				// attaches a connection on each call.
				command = new SqlCommand(query.ToString(), transactionConnection, transaction);
				foreach (string key in allFields)
				{
					var fd = dict[key];

					SqlParameter sp;
					// Length -1 means no size is set on the parameter.
					if (fd.Length == -1)
					{
						sp = new SqlParameter($"@p{context.ParamIndexes[key]}", TypeMapping.DotNetType2SqlDbType(fd.Type, true, -1));
					}
					else
					{
						sp = new SqlParameter($"@p{context.ParamIndexes[key]}", TypeMapping.DotNetType2SqlDbType(fd.Type, true, -1), fd.Length);
					}
					command.Parameters.Add(sp);
				}
				context.Command = command;
				context.IsValid = true;
				return context.AsRV();
			});
		}

		/// <summary>
		/// The explicit IDatabase members forward to the shared implementations in DbBase.
		/// </summary>
		IResult<IStatementContext> IDatabase.Prepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, string keyField)
		{
			return base.Prepare(type, table, fieldDefs, keyField);
		}

		IResult<IStatementContext> IDatabase.Prepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, List<string> keyFields)
		{
			return base.Prepare(type, table, fieldDefs, keyFields);
		}

		IResult<IStatementContext> IDatabase.Prepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, FieldDef keyField)
		{
			return base.Prepare(type, table, fieldDefs, keyField);
		}

		IResult<IStatementContext> IDatabase.Prepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, List<FieldDef> keyFields)
		{
			return base.Prepare(type, table, fieldDefs, keyFields);
		}

		IResult<IEnumerable<IData>> IDatabase.LoadMulti(string baseTable, string where, bool keepInternalIDs, bool keepFlatFormat)
		{
			return base.LoadMulti(baseTable, where, keepInternalIDs, keepFlatFormat);
		}

		IResult<IData> IDatabase.LoadSingle(string baseTable, string where, bool keepInternalIDs, bool keepFlatFormat)
		{
			return base.LoadSingle(baseTable, where, keepInternalIDs, keepFlatFormat);
		}

		IResult<IEnumerable<T>> IDatabase.LoadMulti<T>(string baseTable, string where)
		{
			return base.LoadMulti<T>(baseTable, where);
		}

		IResult<T> IDatabase.LoadSingle<T>(string baseTable, string where)
		{
			return base.LoadSingle<T>(baseTable, where);
		}

		/// <summary>
		/// Fills the prepared parameters from rowData, runs the command, then for inserts writes
		/// nested rows into the child tables with a link back to the parent row.
		/// </summary>
		private IResult<int> ProcessQuery(IStatementContext context, IData rowData, DbStatementType type, TraceItem traceFail)
		{
			Context ctx = context as Context;

			return WithConnection(con =>
			{
				var command = ctx.Command;

				// Child rows receive this value as __parentId; it remains the all-zero GUID string
				// unless the insert has an "__id" field.
				string id = Guid.Empty.ToString();
				foreach (var key in ctx.ParamIndexes.Keys)
				{
					if (type == DbStatementType.Insert && key == "__id")
					{
						// A new GUID is generated for each inserted row, so any "__id" in rowData
						// is not used.
						id = Guid.NewGuid().ToString();

						command.Parameters[ctx.ParamIndexes[key]].Value = id;
					}
					else
					{
						var v = TraverseEmbedded(rowData, ctx, key);
						// Cast time to MinValue to DbNull.Value 
						{
							if (v is DateTime d)
							{
								if (d == DateTime.MinValue)
								{
									v = DBNull.Value;
								}
							}
						}

						command.Parameters[ctx.ParamIndexes[key]].Value = v ?? DBNull.Value;
					}
				}
				IResult<int> res;
				// A command prepared outside a transaction is bound to this call's connection and
				// transaction and unbound afterwards, so it can run again with a later connection.
				if (command.Connection == null)
				{
					try
					{
						command.Connection = con;
						command.Transaction = transaction;
						res = command.ExecuteNonQuery().AsRV();
					}
					finally
					{
						command.Connection = null;
						command.Transaction = null;
					}
				}
				else
				{
					res = command.ExecuteNonQuery().AsRV();
				}
				ctx.IncrCount();

				if (type == DbStatementType.Insert)
				{
					foreach (var key in ctx.subCtx.Keys)
					{
						var subCtx = ctx.subCtx[key];

						IEnumerable itemList = TraverseSubContext(rowData, key);
						if (itemList != null)
						{

							// Nested objects are inserted one by one; __parentId is added for the
							// insert and removed again so the caller's data ends unchanged.
							if (itemList is IEnumerable<IData> c1)
							{
								foreach (var item in c1)
								{
									if (item != null)
									{
										item["__parentId"] = id;
										var r = Insert(subCtx, item);
										item.Remove("__parentId");
										if (r.Failure) return r;
									}
								}
							}
							else
							{
								IEnumerable c2 = null;
								// A string list is checked before the object list. Any other
								// enumerable type, such as a list of ints, is taken as it is.
								if (itemList is IEnumerable<string> itemIds)
								{
									c2 = itemIds;
								}
								else if (itemList is IEnumerable<object> itemIds2)
								{
									c2 = itemIds2;
								}

								if (c2 == null)
								{
									c2 = itemList;
								}

								if (c2 != null)
								{
									// A list of plain values reuses one IData, setting "#item" to
									// each value in turn with the same __parentId.
									var item = factory.Create().Set("__parentId", id);
									foreach (var v in c2)
									{
										item["#item"] = v;
										var r = Insert(subCtx, item);
										if (r.Failure) return r;
									}
								}
							}
						}
					}
				}

				return res;
			}).TraceError(tracer, traceFail);
		}

		/// <summary>
		/// Keys with '#' are paths into nested data, e.g. "address#city" reads "city" from
		/// rowData's "address" entry; a missing level gives null. "#item" is a plain key used for
		/// value lists.
		/// </summary>
		private static object TraverseEmbedded(IData rowData, Context ctx, string key)
		{
			object v;
			if (key.Contains('#') && key != "#item")
			{
				var prefs = key.Split('#');
				IData current = rowData;

				for (int j = 0; j < prefs.Length - 1 && current != null; j++)
				{
					current = current.GetData(prefs[j]);
				}

				v = current?.Get(ctx.FieldDict[key].Type, prefs[prefs.Length - 1]);
			}
			else
			{
				v = rowData.Get(ctx.FieldDict[key].Type, key);
			}

			return v;
		}

		/// <summary>
		/// Same path walk as TraverseEmbedded, but returns the value as an enumerable of child
		/// items.
		/// </summary>
		private static IEnumerable TraverseSubContext(IData rowData, string key)
		{
			IEnumerable v;
			if (key.Contains('#') && key != "#item")
			{
				var prefs = key.Split('#');
				IData current = rowData;

				for (int j = 0; j < prefs.Length - 1 && current != null; j++)
				{
					current = current.GetData(prefs[j]);
				}

				v = current?.Get<System.Collections.IEnumerable>(prefs[prefs.Length - 1]);
			}
			else
			{
				v = rowData.Get<System.Collections.IEnumerable>(key);
			}

			return v;
		}




		/// <summary>
		/// Insert, Update and Delete differ only in the statement type and the trace item used on
		/// failure.
		/// </summary>
		public IResult<int> Insert(IStatementContext context, IData rowData) 
		{
			return ProcessQuery(context, rowData, DbStatementType.Insert, sqlserver.SqlTraceProvider.QXSQL_INSERT_FAIL);
		}

		public IResult<int> Update(IStatementContext context, IData rowData) 
		{
			return ProcessQuery(context, rowData, DbStatementType.Update, sqlserver.SqlTraceProvider.QXSQL_UPDATE_FAIL);
		}

		public IResult<int> Delete(IStatementContext context, IData rowData)
		{
			return ProcessQuery(context, rowData, DbStatementType.Delete, sqlserver.SqlTraceProvider.QXSQL_DELETE_FAIL);
		}
	}
}
