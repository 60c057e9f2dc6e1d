using System;
using System.Collections.Generic;
using System.Linq;

using cytevio.data.common;
using cytevio.interfaces;

namespace cytevio.db
{
	/// <summary>
	/// Base of the database classes. The derived class implements IDatabase; loading reaches the
	/// database through its Tables and MultiRow.
	/// </summary>
	public abstract class DbBase
	{
		protected readonly IConfigurationFactory factory;

		protected DbBase(IConfigurationFactory factory)
		{
			this.factory = factory;
		}

		protected abstract IResult<IStatementContext> InternalPrepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, List<FieldDef> keyFields, HashSet<string> updateFields);

		public IResult<IStatementContext> Prepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, string keyField)
		{
			return Prepare(type, table, fieldDefs, keyField == null ? null : new List<string> { keyField });
		}

		public IResult<IStatementContext> Prepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, List<string> keyFields)
		{
			// A key named but not among fieldDefs becomes a string field.
			return Prepare(type, table, fieldDefs, keyFields?.Select(k => fieldDefs.FirstOrDefault(x => x.Name == k) ?? new FieldDef(k)).ToList());
		}

		public IResult<IStatementContext> Prepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, FieldDef keyField)
		{
			return Prepare(type, table, fieldDefs, keyField == null ? null : new List<FieldDef> { keyField });
		}

		public IResult<IStatementContext> Prepare(DbStatementType type, string table, IList<FieldDef> fieldDefs, List<FieldDef> keyFields)
		{
			// Every field that is not a key is updated.
			var updateFields = new HashSet<string>(fieldDefs.Select(x => x.Name).Where(n => keyFields == null || keyFields.All(k => k.Name != n)));
			return InternalPrepare(type, table, fieldDefs, keyFields, updateFields);
		}

		public IResult<IEnumerable<IData>> LoadMulti(string baseTable, string where, bool keepInternalIDs, bool keepFlatFormat)
		{
			return Helper.TryCatch(() =>
			{
				var db = (IDatabase)this;
				var rows = Load(db, db.Tables().Check().Value.ToList(), baseTable, where, keepInternalIDs, keepFlatFormat);
				if (!keepInternalIDs) rows.ForEach(r => { r.Remove("__id"); r.Remove("__parentId"); });
				return ((IEnumerable<IData>)rows).AsRV();
			});
		}

		/// <summary>
		/// The rows of table, with the rows of its child tables "{table}#{field}" as lists under
		/// field. Child rows are selected with the parent's query as a subquery.
		/// </summary>
		private List<IData> Load(IDatabase db, List<string> tables, string table, string where, bool keepIDs, bool flat)
		{
			var rows = db.MultiRow(factory.CreateData().Set("table", table).Set("where", where)).Check().Value.ToList();
			var children = tables.Where(t => t.StartsWith(table + "#", StringComparison.OrdinalIgnoreCase)).ToList();

			// "{table}#a#b" belongs to the child table "{table}#a" when that exists, else it is the
			// list b of the nested object a.
			foreach (var child in children.Where(c => !children.Any(o => c.StartsWith(o + "#", StringComparison.OrdinalIgnoreCase))))
			{
				var subRows = Load(db, tables, child, $"[__parentId] IN (SELECT [__id] FROM [{table.Replace("]", "]]")}]{(where != null ? " WHERE " + where : "")})", keepIDs, flat);
				var byParent = subRows.ToLookup(r => r.Str("__parentId"), StringComparer.OrdinalIgnoreCase);
				bool items = subRows.Any(r => r.Contains("#item"));

				foreach (var row in rows)
				{
					var list = byParent[row.Str("__id")];
					row[child.Substring(table.Length + 1)] = items ? (object)list.Select(r => r["#item"]).ToList() : list.ToList();
				}

				if (!keepIDs) subRows.ForEach(r => { r.Remove("__id"); r.Remove("__parentId"); });
			}

			if (!flat) rows.ForEach(Fold);
			return rows;
		}

		/// <summary>
		/// Moves each "a#b" entry to b of the nested object a ("#item" is a plain key).
		/// </summary>
		private static void Fold(IData row)
		{
			foreach (var key in row.Keys.Where(k => k.Contains('#') && k != "#item"))
			{
				var path = key.Split('#');
				var target = row;
				for (int i = 0; i < path.Length - 1; i++) target = target.Data(path[i]);

				target[path[path.Length - 1]] = row[key];
				row.Remove(key);
			}
		}

		public IResult<IData> LoadSingle(string baseTable, string where, bool keepInternalIDs, bool keepFlatFormat)
		{
			var res = LoadMulti(baseTable, where, keepInternalIDs, keepFlatFormat);
			if (res.Failure) return RVHelper.AsRV<IData>(res);

			var rows = res.Value.ToList();
			if (rows.Count != 1) return ((IData)null).AsRV(MsgType.Fail, rows.Count == 0 ? "No record returned from query" : "More than 1 record returned from query");
			return rows[0].AsRV();
		}

		public IResult<IEnumerable<T>> LoadMulti<T>(string baseTable, string where)
		{
			var res = LoadMulti(baseTable, where, false, false);
			if (res.Failure) return RVHelper.AsRV<IEnumerable<T>>(res);

			return Helper.TryCatch(() => ((IEnumerable<T>)res.Value.Select(To<T>).ToList()).AsRV());
		}

		public IResult<T> LoadSingle<T>(string baseTable, string where)
		{
			var res = LoadSingle(baseTable, where, false, false);
			if (res.Failure) return RVHelper.AsRV<T>(res);

			return Helper.TryCatch(() => To<T>(res.Value).AsRV());
		}

		private T To<T>(IData data)
		{
			var formatter = new JsonFormatter(factory);
			return (T)formatter.Deserialize(formatter.Serialize(data), typeof(T), true);
		}
	}
}
