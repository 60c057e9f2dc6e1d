/*
 * Runs DbSqlServer against the shared db fixture. It covers plain queries, single-row rules,
 * transactions, schema listing, EnsureTable, bulk copy, prepared statements with child tables,
 * loading rows back as nested data or typed objects, and TypeMapping. Each test makes its own
 * tables through fx.Name, so names never clash and the fixture drops them at the end. OrderDefs is
 * discovered once from Order and drives both EnsureTable and Prepare. Orders writes two rows that
 * later tests read back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using cytevio.data.common;
using cytevio.data.meta;
using cytevio.db;
using cytevio.db.sqlserver;
using cytevio.interfaces;
using Xunit;

namespace db.Tests
{
    /// <summary>
    /// The nested Addr becomes an "Addr#City" column. Lines and Tags become child tables "#Lines"
    /// and "#Tags", linked by __parentId.
    /// </summary>
    public class Order
    {
        public string Name { get; set; }
        public int Qty { get; set; }
        public decimal Price { get; set; }
        public DateTime When { get; set; }
        public Address Addr { get; set; }
        public List<Line> Lines { get; set; }
        public List<string> Tags { get; set; }
    }

    public class Address { public string City { get; set; } }

    public class Line { public string Sku { get; set; } public int Count { get; set; } }

    [Collection("db")]
    public class DbSqlServerTests
    {
        private readonly DbFixture fx;
        private readonly IConfigurationFactory F;
        private readonly DbSqlServer db;
        private static readonly List<FieldDef> OrderDefs = typeof(Order).DiscoverMeta();

        public DbSqlServerTests(DbFixture fx)
        {
            this.fx = fx;
            F = fx.Factory;
            db = fx.Db();
        }

        private string Name(string prefix) => fx.Name(prefix);

        /// <summary>
        /// Builds a request whose "query" key holds raw SQL.
        /// </summary>
        private IData Q(string sql) => F.Create().Set("query", sql);

        private int Count(string table) => db.SingleValue<int>(Q($"select count(*) from [{table}]")).Value;

        private string Table(string prefix, params string[] rows)
        {
            var t = Name(prefix);
            // Check throws on failure, so a broken setup stops the test before its assertions.
            db.Execute(Q($"create table [{t}] (id int, name nvarchar(20))")).Check();
            rows.ForEach(r => db.Execute(Q($"insert into [{t}] values ({r})")).Check());
            return t;
        }

        private IData Row(object o)
        {
            // A serialize-then-deserialize round trip turns an object into IData with nested data
            // and lists.
            var json = new JsonFormatter(F);
            return (IData)json.Deserialize(json.Serialize(o), null, true);
        }

        /// <summary>Two orders written through EnsureTable and a prepared insert</summary>
        private string Orders()
        {
            var t = Name("ord");
            db.EnsureTable(t, OrderDefs).Check();
            // The (string)null key picks the overload that takes key names; an insert needs none.
            var ins = db.Prepare(DbStatementType.Insert, t, OrderDefs, (string)null).Check().Value;
            Assert.Equal(1, db.Insert(ins, Row(new Order
            {
                Name = "a", Qty = 1, Price = 12.50m, When = new DateTime(2024, 5, 6), Addr = new Address { City = "Paris" },
                Lines = new List<Line> { new Line { Sku = "s1", Count = 1 }, new Line { Sku = "s2", Count = 2 } },
                Tags = new List<string> { "x", "y" }
            })).Value);
            // DateTime.MinValue is later read back as null. Price is left at zero.
            db.Insert(ins, Row(new Order { Name = "b", Qty = 2, When = DateTime.MinValue })).Check();
            Assert.True(ins.IsValid);
            // TotalDataCount is 2 after both orders have been inserted through this statement.
            Assert.Equal(2, ins.TotalDataCount);
            return t;
        }

        [Fact]
        public void Queries_FromDataAndFromQueryBase()
        {
            var t = Name("q");
            // The batch is split at GO lines and is expected to report 1 without failing.
            var batch = db.ExecuteBatch($"create table [{t}] (id int, name nvarchar(20))\r\nGO\r\ninsert into [{t}] values (1, 'a')\r\nGO\r\n");
            Assert.False(batch.Failure);
            Assert.Equal(1, batch.Value);
            Assert.Equal(1, db.Execute(new QueryBase { Query = $"insert into [{t}] values (2, 'b')" }).Value);
            Assert.Equal(1, db.Execute(Q($"insert into [{t}] values (3, 'c')")).Value);

            // Table and Select parts are built into a select statement; count(*) gives 3 here.
            Assert.Equal(3, db.SingleValue<int>(new QueryBase { Table = t, Select = "count(*)" }).Value);
            // The same query parts can come as the IData keys "table", "select", "where" and
            // "order".
            Assert.Equal("a", db.SingleValue<string>(F.Create().Set("table", t).Set("select", "name").Set("where", "id = 1")).Value);
            Assert.Equal("b", db.SingleRow(new QueryBase { Table = t, Where = "id = 2" }).Value.Str("name"));
            Assert.Equal(new[] { 3, 2, 1 }, db.MultiRow(F.Create().Set("table", t).Set("order", "id desc")).Value.Select(r => r.Int("id")));
            Assert.Equal(new[] { "a" }, db.MultiRow(new QueryBase { Table = t, Where = "id < 2" }).Value.Select(r => r.Str("name")));

            var names = new List<string>();
            using (var r = db.OpenReader(new QueryBase { Table = t, Select = "name", Where = "id > 1", Order = "id" }).Value)
                while (r.Read()) names.Add(r.GetString(0));
            Assert.Equal(new[] { "b", "c" }, names);
            // Raw SQL, including top and cast, passes through unchanged.
            Assert.Equal(new[] { 3, 2 }, db.MultiRow(Q($"select top 2 * from [{t}] where cast(id as bit) = 1 order by id desc")).Value.Select(r => r.Int("id")));

            // A bad query gives a failed result instead of throwing.
            Assert.True(db.Execute(Q("select * from [no such table]")).Failure);
        }

        [Fact]
        public void SingleRow_NoRowFailsOrWarns_SecondRowFailsBlanked()
        {
            var t = Table("s", "1, 'a'", "2, 'b'");

            // No matching row fails but still returns a row that holds every column as null.
            var none = db.SingleRow(new QueryBase { Table = t, Where = "id = 9" });
            Assert.True(none.Failure);
            Assert.True(none.Value.Contains("name"));
            Assert.Null(none.Value["name"]);

            // With noRowIsWarning, the same query succeeds with a single Warn message.
            var warn = fx.Db(noRowIsWarning: true).SingleRow(new QueryBase { Table = t, Where = "id = 9" });
            Assert.False(warn.Failure);
            Assert.Equal(MsgType.Warn, warn.Msgs.Single().Type);

            // With two rows found, the result fails with "More than 1", and all columns are
            // blanked to null instead of holding the first row's values.
            var two = db.SingleRow(new QueryBase { Table = t, Order = "id" });
            Assert.True(two.Failure);
            Assert.Contains("More than 1", two.Info());
            Assert.Null(two.Value["id"]);
            Assert.Null(two.Value["name"]);
        }

        [Fact]
        public void Transaction_Commits()
        {
            var t = Table("tc");
            // The second insert's result, 1, becomes the transaction's value, and both rows are
            // kept.
            var res = db.Transaction(() =>
            {
                db.Execute(Q($"insert into [{t}] values (1, 'a')")).Check();
                return db.Execute(Q($"insert into [{t}] values (2, 'b')"));
            });
            Assert.False(res.Failure);
            Assert.Equal(1, res.Value);
            Assert.Equal(2, Count(t));
        }

        [Fact]
        public void Transaction_RollsBackOnFailure_RefusesSecond()
        {
            var t = Table("tr");
            var res = db.Transaction(() =>
            {
                db.Execute(Q($"insert into [{t}] values (1, 'a')")).Check();
                // Check throws on the failed insert, which also rolls back the first insert.
                db.Execute(Q($"insert into [{t}] values ('not a number', 'b')")).Check();
            });
            Assert.True(res.Failure);
            Assert.Equal(0, Count(t));

            // The failed transaction is cleared, so the next one runs; one nested in it is refused.
            bool ran = false;
            IResult<int> inner = null;
            Assert.False(db.Transaction(() =>
            {
                db.Execute(Q($"insert into [{t}] values (3, 'c')")).Check();
                inner = db.Transaction(() => { ran = true; });
            }).Failure);
            // The nested call fails without running its body, and only the outer insert is kept.
            Assert.True(inner.Failure);
            Assert.False(ran);
            Assert.Equal(1, Count(t));
        }

        [Fact]
        public void Schema_TablesFieldsStructureAndSample()
        {
            var t = Table("sc", "1, 'a'", "2, 'b'", "3, 'c'");
            Assert.Contains(t, db.Tables().Value);
            Assert.Equal(new[] { "id", "name" }, db.Fields(t).Value.OrderBy(x => x));

            // dataSources hold schemas, schemas hold datasets, and datasets hold dataItems with a
            // name and a type.
            var source = db.GetStructure("sqlstandin").Value.List("dataSources").Single();
            Assert.Equal("sqlstandin", source.Str("name"));
            var set = source.List("schemas").SelectMany(s => s.List("datasets")).Single(d => d.Str("name") == t);
            var items = set.List("dataItems").Select(i => i.Str("name") + ":" + i.Str("type")).ToList();
            Assert.Contains("id:int", items);
            Assert.Contains("name:nvarchar", items);

            // Samples by catalog, schema "dbo" and table, returning at most 10 rows.
            var sample = db.SampleData("sqlstandin", "dbo", t, 10).Value;
            Assert.Equal(new[] { "a", "b", "c" }, sample.Select(r => r.Str("name")).OrderBy(x => x));
        }

        [Fact]
        public void EnsureTable_CreatesQxIdKeyAndChildTables()
        {
            var t = Name("e");
            // The QxID field becomes the key, and the list field becomes child table t#Tags with
            // __parentId and #item columns.
            var defs = new List<FieldDef>
            {
                new FieldDef("Id", typeof(QxID), false), new FieldDef("Name", typeof(string), 40),
                new FieldDef("Tags", new List<FieldDef> { new FieldDef("__parentId"), new FieldDef("#item") })
            };
            Assert.True(db.EnsureTable(t, defs).Value);
            Assert.Contains(t + "#Tags", db.Tables().Value);
            Assert.Equal(new[] { "#item", "__parentId" }, db.Fields(t + "#Tags").Value.OrderBy(x => x, StringComparer.Ordinal));

            // An insert without an Id still gets a non-empty Guid, so the key column is filled by
            // the database.
            db.Execute(Q($"insert into [{t}] (Name) values ('x')")).Check();
            Assert.NotEqual(Guid.Empty, db.SingleValue<Guid>(Q($"select Id from [{t}]")).Value);
            // The key is the primary key: a second row with the same Id is refused.
            Assert.True(db.Execute(Q($"insert into [{t}] (Id, Name) select Id, 'y' from [{t}]")).Failure);

            // With the third argument true, the table comes back empty.
            Assert.True(db.EnsureTable(t, defs, true).Value);
            Assert.Equal(0, Count(t));
        }

        [Fact]
        public void EnsureTable_AddsOnlyMissingColumns()
        {
            var t = Name("m");
            Assert.True(db.EnsureTable(t, new[] { new FieldDef("A") }).Value);
            db.Execute(Q($"insert into [{t}] (A) values ('kept')")).Check();

            var more = new[] { new FieldDef("A"), new FieldDef("B", typeof(int)) };
            // Only B is added, and the existing row survives.
            Assert.True(db.EnsureTable(t, more).Value);
            Assert.Equal(new[] { "A", "B" }, db.Fields(t).Value.OrderBy(x => x));
            Assert.Equal("kept", db.SingleRow(new QueryBase { Table = t }).Value.Str("A"));
            // Returns false when nothing had to change.
            Assert.False(db.EnsureTable(t, more).Value);
        }

        [Fact]
        public void BulkInsert_FromDataArraysAndReader_Truncate()
        {
            var defs = new[] { new FieldDef("A", typeof(int)), new FieldDef("B") };
            var t = Name("b");
            db.EnsureTable(t, defs).Check();

            // Rows passed as IData may omit fields, so the second row's B is null.
            Assert.Equal(2, db.BulkInsert(t, defs, add => { add(F.Create().Set("A", 1).Set("B", "x")); add(F.Create().Set("A", 2)); }, null).Value);
            var buf = new object[2];
            // Rows can also be object arrays in defs order. One buffer is refilled for each row,
            // and the distinct results show each row's values are taken before the next fill.
            Assert.Equal(2, db.BulkInsert(t, defs, (add) => { for (int i = 3; i < 5; i++) { buf[0] = i; buf[1] = "y" + i; add(buf, true); } }, null).Value);
            // Each row reads as A followed by B, ordered by A. The row without B gives "2".
            Assert.Equal(new[] { "1x", "2", "3y3", "4y4" }, db.MultiRow(new QueryBase { Table = t, Order = "A" }).Value.Select(r => r.Str("A") + r.Str("B")));

            var t2 = Name("b");
            db.EnsureTable(t2, defs).Check();
            db.Execute(Q($"insert into [{t2}] (A) values (99)")).Check();
            using (var r = db.OpenReader(new QueryBase { Table = t, Select = "A, B" }).Value)
                Assert.Equal(4, db.BulkInsert(t2, r, F.Create().Set("truncate", true)).Value);
            Assert.Equal(new[] { 1, 2, 3, 4 }, db.MultiRow(new QueryBase { Table = t2, Order = "A" }).Value.Select(r => r.Int("A")));

            // An exception from the row producer fails the insert.
            Assert.True(db.BulkInsert(t, defs, add => { add(F.Create().Set("A", 5)); throw new InvalidOperationException("source broke"); }, null).Failure);
            // A copy that fails while rows are still coming releases their producer.
            var released = new System.Threading.ManualResetEventSlim();
            // The target table does not exist, so the copy fails. The producer's loop ends when
            // add returns false or after 100000 rows, and only then is released set.
            Assert.True(db.BulkInsert(Name("none"), defs, add => { for (int i = 0; i < 100000 && add(F.Create().Set("A", i)); i++) { } released.Set(); }, null).Failure);
            Assert.True(released.Wait(10000));

            // Inside a transaction the copy joins it; a truncate that fails (the table is referenced
            // by a foreign key) fails the insert, and no rows are added.
            var inTran = db.Transaction(() => db.BulkInsert(t, defs, add => add(F.Create().Set("A", 5)), null));
            // The copy joins the transaction and reports 1, bringing the table to 5 rows.
            Assert.Equal((false, 1, 5), (inTran.Failure, inTran.Value, Count(t)));
            var (p, c) = (Name("bp"), Name("bc"));
            // c references p, so truncating p fails.
            db.ExecuteBatch($"create table [{p}] ([A] int primary key, [B] nvarchar(20))\r\nGO\r\ncreate table [{c}] ([A] int references [{p}] ([A]))\r\nGO\r\ninsert into [{p}] values (1, 'x')").Check();
            Assert.True(db.BulkInsert(p, defs, add => add(F.Create().Set("A", 2)), F.Create().Set("truncate", true)).Failure);
            // Only the original row remains, because nothing from the failed copy was added.
            Assert.Equal(1, Count(p));
            // Dropping c here removes the reference, so the fixture can drop p.
            db.Execute(Q($"drop table [{c}]")).Check();
        }

        [Fact]
        public void Prepared_InsertWithChildren_UpdateDelete_MinDateAsNull()
        {
            var t = Orders();
            var a = db.SingleRow(new QueryBase { Table = t, Where = "Name = 'a'" }).Value;
            // The nested city is stored in the flat "Addr#City" column.
            Assert.Equal("Paris", a.Str("Addr#City"));
            Assert.Equal(new DateTime(2024, 5, 6), a.Get<DateTime>("When"));
            Assert.Equal(12.5m, a.Get<decimal>("Price"));
            // Order b's DateTime.MinValue was stored as null.
            Assert.Null(db.SingleRow(new QueryBase { Table = t, Where = "Name = 'b'" }).Value["When"]);

            var lines = db.MultiRow(new QueryBase { Table = t + "#Lines", Order = "Sku" }).Value.ToList();
            Assert.Equal(new[] { "s1", "s2" }, lines.Select(l => l.Str("Sku")));
            // Each child row's __parentId is its order's __id.
            Assert.All(lines, l => Assert.Equal(a.Str("__id"), l.Str("__parentId")));
            Assert.Equal(new[] { "x", "y" }, db.MultiRow(new QueryBase { Table = t + "#Tags", Order = "[#item]" }).Value.Select(r => r.Str("#item")));

            // Updates by the key "Name": the row whose Name is "a" gets Qty 9.
            var upd = db.Prepare(DbStatementType.Update, t, new List<FieldDef> { new FieldDef("Name"), new FieldDef("Qty", typeof(int)) }, "Name").Value;
            Assert.Equal(1, db.Update(upd, F.Create().Set("Name", "a").Set("Qty", 9)).Value);
            // The delete key can also be given as a FieldDef.
            var del = db.Prepare(DbStatementType.Delete, t, OrderDefs, new FieldDef("Name")).Value;
            Assert.Equal(1, db.Delete(del, F.Create().Set("Name", "b")).Value);
            Assert.Equal(new[] { "a9" }, db.MultiRow(new QueryBase { Table = t }).Value.Select(r => r.Str("Name") + r.Int("Qty")));

            // An update prepared with no key fails.
            Assert.True(db.Prepare(DbStatementType.Update, t, OrderDefs, (List<string>)null).Failure);

            // A child list of value types is stored item by item.
            var n = Name("n");
            var nDefs = new List<FieldDef> { new FieldDef("__id"), new FieldDef("Nums", new List<FieldDef> { new FieldDef("__parentId"), new FieldDef("#item", typeof(int)) }) };
            db.EnsureTable(n, nDefs).Check();
            // A List<int> under "Nums" becomes one child row per value.
            db.Insert(db.Prepare(DbStatementType.Insert, n, nDefs, (string)null).Value, F.Create().Set("Nums", new List<int> { 4, 5 })).Check();
            Assert.Equal(new[] { 4, 5 }, db.MultiRow(new QueryBase { Table = n + "#Nums", Order = "[#item]" }).Value.Select(r => r.Int("#item")));
        }

        [Fact]
        public void Load_NestedRowsAndTypedForms()
        {
            var t = Orders();
            // The first flag keeps internal ids and the second picks the flat format. With both
            // false, Addr comes back as an object and Lines as a list, with no __id or __parentId.
            var a = db.LoadSingle(t, "Name = 'a'", false, false).Value;
            Assert.Equal("Paris", a.GetData("Addr").Str("City"));
            Assert.Equal(new[] { "s1:1", "s2:2" }, a.List("Lines").Select(l => l.Str("Sku") + ":" + l.Int("Count")));
            Assert.False(a.Contains("__id"));
            Assert.False(a.List("Lines")[0].Contains("__parentId"));

            // Typed loading rebuilds the lists. Order b gets an empty Lines list rather than null.
            var orders = db.LoadMulti<Order>(t, null).Value.OrderBy(o => o.Name).ToList();
            Assert.Equal(new[] { "a", "b" }, orders.Select(o => o.Name));
            Assert.Equal(new[] { "x", "y" }, orders[0].Tags);
            Assert.Equal(2, orders[0].Lines[1].Count);
            Assert.Empty(orders[1].Lines);
            Assert.Equal(2, db.LoadSingle<Order>(t, "Name = 'b'").Value.Qty);

            // With no filter both orders match, so a single load fails, as does a filter that
            // matches nothing.
            Assert.True(db.LoadSingle(t, null, false, false).Failure);
            Assert.True(db.LoadSingle<Order>(t, "Name = 'z'").Failure);
            var missing = db.LoadMulti(Name("none"), null, false, false);
            Assert.True(missing.Failure);
            // The error text is not prefixed with "Error:" twice.
            Assert.DoesNotContain("Error: Error:", missing.Info());
        }

        [Fact]
        public void Load_FlatFormatInternalIdsAndItemLists()
        {
            var t = Orders();
            // Ids kept and flat format: Addr stays as the "Addr#City" column, and child rows keep
            // __parentId.
            var flat = db.LoadSingle(t, "Name = 'a'", true, true).Value;
            Assert.Equal("Paris", flat.Str("Addr#City"));
            Assert.Null(flat.GetData("Addr"));
            Assert.Equal(flat.Str("__id"), flat.List("Lines")[0].Str("__parentId"));
            // Tags come back as a plain list of item values, not as rows.
            Assert.Equal(new object[] { "x", "y" }, flat.Get<IEnumerable<object>>("Tags"));

            // Ids kept but nested: Addr is rebuilt as an object, and __id stays.
            var nested = db.LoadSingle(t, "Name = 'a'", true, false).Value;
            Assert.Equal("Paris", nested.GetData("Addr").Str("City"));
            Assert.NotNull(nested.Str("__id"));
        }

        [Fact]
        public void TypeMapping_Conversions()
        {
            // A string with a length maps to nvarchar(n); without one it maps to nvarchar(max).
            Assert.Equal("nvarchar(50)", TypeMapping.DotNetType2SqlType(typeof(string), true, 50));
            Assert.Equal("nvarchar(max)", TypeMapping.DotNetType2SqlType(typeof(string)));
            Assert.Equal("uniqueidentifier", TypeMapping.DotNetType2SqlType(typeof(QxID)));
            // For decimal, the number becomes the scale and the precision is 38.
            Assert.Equal("decimal(38,10)", TypeMapping.DotNetType2SqlType(typeof(decimal), true, 10));
            Assert.Equal("System.Byte", TypeMapping.SqlType2DotNetType("tinyint"));
            // SqlType2DotNetType takes a bare type name; a length suffix makes it throw.
            Assert.Throws<ApplicationException>(() => TypeMapping.SqlType2DotNetType("nvarchar(50)"));
            Assert.Equal(SqlDbType.UniqueIdentifier, TypeMapping.DotNetType2SqlDbType(typeof(QxID)));
            // Uri maps to NVarChar.
            Assert.Equal(SqlDbType.NVarChar, TypeMapping.DotNetType2SqlDbType(typeof(Uri)));
        }
    }
}
