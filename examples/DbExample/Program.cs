using System;
using System.Collections.Generic;
using cytevio.data.common;
using cytevio.db;
using cytevio.interfaces;

// Writes an order with its lines into the SQL Server stand-in and reads it back.
// Usage: dotnet run --project examples/DbExample [port]
// With a port it connects to a stand-in already running there (stubs/SqlServerStandIn/start.sh);
// without one it starts the stand-in in-process on 14331. PostgreSQL must be up either way
// (stubs/SqlServerStandIn/start.sh --postgres-only).
int port = args.Length > 0 ? int.Parse(args[0]) : 14331;
using var server = args.Length > 0 ? null : SqlServerStandIn.StandInServer.Start(port,
    Environment.GetEnvironmentVariable("SQLSTANDIN_PG") ?? $"Host=/var/run/postgresql;Database=sqlstandin;Username={Environment.UserName}");

var factory = new ConfigurationFactory();
var db = new DbSqlServer(factory, factory.From(new { datasource = $"127.0.0.1,{port}", catalog = "sqlstandin", user = "sa", password = "x" }));

var fields = new List<FieldDef>
{
    new FieldDef("__id", typeof(string)),
    new FieldDef("Customer", typeof(string), 100),
    new FieldDef("Address#City", typeof(string), 100),
    new FieldDef("Placed", typeof(DateTime)),
    new FieldDef("Lines", new List<FieldDef> { new FieldDef("__parentId", typeof(string)), new FieldDef("Sku"), new FieldDef("Count", typeof(int)) })
};
db.EnsureTable("ExampleOrders", fields, recreateTable: true).Check();

var insert = db.Prepare(DbStatementType.Insert, "ExampleOrders", fields, (string)null).Check().Value;
var order = factory.Create().Set("Customer", "Ada").Set("Placed", DateTime.Now);
order.Data("Address").Set("City", "London");
order.List("Lines").Add(factory.Create().Set("Sku", "pen").Set("Count", 3));
order.List("Lines").Add(factory.Create().Set("Sku", "ink").Set("Count", 1));
db.Insert(insert, order).Check();

var orders = db.LoadMulti("ExampleOrders", "Customer = 'Ada'", false, false).Check().Value;
Console.WriteLine(new JsonFormatter(factory).Serialize(orders, indent: true));
