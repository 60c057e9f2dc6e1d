// Stand-in for SQL Server (a replacement for a server that can't be had here).
// Creates, in the PostgreSQL database, the SQL Server catalogue that the client's T-SQL reads:
// schema dbo for user tables; schema sys with sysobjects, syscolumns, systypes, sysdatabases,
// sys.schemas, object_id(), newid(), sp_tablecollations_100(); and INFORMATION_SCHEMA views
// (TABLES, COLUMNS with SQL Server type names) in mssql_information_schema. Everyday T-SQL: 0 and 1 as bit
// (int to boolean made an implicit cast), getdate(), isnull(), len(), scope_identity() (also @@IDENTITY),
// and + on strings.
using Npgsql;

namespace SqlServerStandIn;

internal static class Catalog
{
    /// <summary>
    /// Unlike SQL Server: syscolumns length for nvarchar and nchar counts characters, where SQL
    /// Server counts bytes (nvarchar(50) reports 100 there); types missing from typemap show as
    /// nvarchar. sp_tablecollations_100 returns a NULL tds_collation_100 and one fixed collation
    /// name instead of each column's own. scope_identity() reads lastval(), the session's last
    /// sequence value from any table, not only the current scope.
    /// </summary>
    private const string Sql = @"
SELECT pg_advisory_xact_lock(74737001);
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA IF NOT EXISTS sys;
CREATE SCHEMA IF NOT EXISTS mssql_information_schema;
CREATE OR REPLACE VIEW sys.typemap AS SELECT * FROM (VALUES
 ('int2','smallint',52),('int4','int',56),('int8','bigint',127),('bool','bit',104),('uuid','uniqueidentifier',36),
 ('text','nvarchar',231),('varchar','nvarchar',231),('bpchar','nchar',239),('timestamp','datetime',61),
 ('timestamptz','datetime',61),('date','datetime',61),('float8','float',62),('float4','real',59),
 ('numeric','decimal',106),('bytea','varbinary',165)) AS m(pgname, name, xtype);
CREATE OR REPLACE VIEW sys.schemas AS SELECT nspname::text AS name, oid::int AS schema_id, 1 AS principal_id
 FROM pg_namespace WHERE nspname NOT IN ('pg_catalog','information_schema','sys','mssql_information_schema') AND nspname NOT LIKE 'pg\_%';
CREATE OR REPLACE VIEW sys.sysobjects AS SELECT c.relname::text AS name, c.oid::int AS id,
 CASE WHEN c.relkind = 'v' THEN 'V' ELSE 'U' END AS xtype, c.relnamespace::int AS uid
 FROM pg_class c JOIN sys.schemas s ON s.schema_id = c.relnamespace::int WHERE c.relkind IN ('r','p','v');
CREATE OR REPLACE VIEW sys.syscolumns AS SELECT a.attname::text AS name, o.id, a.attnum::int AS colid,
 coalesce(m.xtype, 231) AS xtype, CASE WHEN a.attlen > 0 THEN a.attlen::int WHEN a.atttypmod > 4 THEN a.atttypmod - 4 ELSE -1 END AS length,
 (NOT a.attnotnull)::int AS isnullable
 FROM sys.sysobjects o JOIN pg_attribute a ON a.attrelid::int = o.id JOIN pg_type t ON t.oid = a.atttypid
 LEFT JOIN sys.typemap m ON m.pgname = t.typname::text WHERE a.attnum > 0 AND NOT a.attisdropped;
CREATE OR REPLACE VIEW sys.systypes AS SELECT DISTINCT name, xtype, xtype AS xusertype FROM sys.typemap;
CREATE OR REPLACE VIEW sys.sysdatabases AS SELECT datname::text AS name, oid::int AS dbid FROM pg_database WHERE datname = current_database();
CREATE OR REPLACE FUNCTION sys.newid() RETURNS uuid LANGUAGE sql VOLATILE AS 'SELECT gen_random_uuid()';
UPDATE pg_cast SET castcontext = 'i' WHERE castsource = 'int4'::regtype AND casttarget = 'bool'::regtype;
CREATE OR REPLACE FUNCTION sys.getdate() RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT localtimestamp(3)';
CREATE OR REPLACE FUNCTION sys.isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE OR REPLACE FUNCTION sys.len(text) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1))';
DO $$ BEGIN CREATE OPERATOR sys.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat); EXCEPTION WHEN duplicate_function THEN END $$;
DO $$ BEGIN CREATE DOMAIN sys.identity_value AS numeric(38,0); EXCEPTION WHEN duplicate_object THEN END $$;
CREATE OR REPLACE FUNCTION sys.scope_identity() RETURNS sys.identity_value LANGUAGE plpgsql VOLATILE AS $$
 BEGIN RETURN lastval(); EXCEPTION WHEN object_not_in_prerequisite_state THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION sys.object_id(sch text, nm text, typ text) RETURNS int LANGUAGE sql STABLE AS $$
 SELECT o.id FROM sys.sysobjects o JOIN sys.schemas s ON s.schema_id = o.uid
 WHERE o.name = nm AND (coalesce(sch, '') = '' OR s.name = sch) AND (typ IS NULL OR o.xtype = upper(trim(typ)))
 ORDER BY s.name <> 'dbo' LIMIT 1 $$;
CREATE OR REPLACE FUNCTION sys.sp_tablecollations_100(sch text, nm text)
 RETURNS TABLE(colid int, name text, tds_collation_100 bytea, collation_100 text) LANGUAGE sql STABLE AS $$
 SELECT c.colid, c.name, NULL::bytea, CASE WHEN c.xtype IN (231, 239) THEN 'SQL_Latin1_General_CP1_CI_AS' END
 FROM sys.syscolumns c WHERE c.id = sys.object_id(sch, nm, NULL) ORDER BY c.colid $$;
CREATE OR REPLACE VIEW mssql_information_schema.tables AS SELECT current_database()::text AS table_catalog,
 s.name AS table_schema, o.name AS table_name, CASE o.xtype WHEN 'V' THEN 'VIEW' ELSE 'BASE TABLE' END AS table_type
 FROM sys.sysobjects o JOIN sys.schemas s ON s.schema_id = o.uid;
CREATE OR REPLACE VIEW mssql_information_schema.columns AS SELECT current_database()::text AS table_catalog,
 s.name AS table_schema, o.name AS table_name, c.name AS column_name, c.colid AS ordinal_position,
 CASE WHEN c.isnullable = 1 THEN 'YES' ELSE 'NO' END AS is_nullable, coalesce(t.name, 'nvarchar') AS data_type,
 CASE WHEN c.xtype IN (231, 239, 165) THEN c.length END AS character_maximum_length
 FROM sys.syscolumns c JOIN sys.sysobjects o ON o.id = c.id JOIN sys.schemas s ON s.schema_id = o.uid
 LEFT JOIN (SELECT DISTINCT name, xtype FROM sys.typemap) t ON t.xtype = c.xtype;
";

    public static void Ensure(string pgConnectionString)
    {
        using var con = new NpgsqlConnection(pgConnectionString);
        con.Open();
        using var tx = con.BeginTransaction();
        using (var cmd = new NpgsqlCommand(Sql, con, tx)) cmd.ExecuteNonQuery();
        tx.Commit();
    }
}
