/*
 * Groups four SQL Server connection settings into readonly fields that are set only once, in the
 * constructor.
 */
using System;

namespace cytevio.db
{
    public class DbSqlServerConnectionData
    {
        public readonly String Datasource;
        public readonly String Catalog;
        public readonly String User;
        public readonly String Password;

        /// <summary>
        /// Stores each argument as given without checks, so null or empty values pass through
        /// unchanged.
        /// </summary>
        public DbSqlServerConnectionData(String datasource, String catalog, String user, String password)
        {
            Datasource = datasource;
            Catalog = catalog;
            User = user;
            Password = password;
        }
    }
}
