/*
 * SQL Server provider built on SqlClientFactory. Its connection string is assembled from the
 * global UtilConn.Data.Connection, which must be set before ConnectionString is called.
 */
using System;
using System.Data.SqlClient;
using BribeMex.Interface;
using BribeMex.Models;
using BribeMex.Resource;

namespace BribeMex.Providers
{
    /// <summary>
    /// PROVEDOR SQL SERVER (PARÂMETROS @NOME)
    /// </summary>
    class MsSql : DbProvider
    {
        public MsSql() : base(SqlClientFactory.Instance)
        {
        }
    }

    class MsSqlConnectionString : ConnectionString
    {
        public String ConnectionString()
        {
            DataConn conn = UtilConn.Data.Connection;
            return "Data Source=" + conn.Servername + ";Initial Catalog=" + conn.Databas + ";User ID=" + conn.Userid + ";Password=" + conn.Logpass;
        }
    }
}
