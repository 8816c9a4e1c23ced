/*
 * ODBC provider built on OdbcFactory. Its connection string names a DSN and the credentials from
 * the global UtilConn.Data.Connection.
 */
using System;
using System.Data.Odbc;
using BribeMex.Interface;
using BribeMex.Models;
using BribeMex.Resource;

namespace BribeMex.Providers
{
    /// <summary>
    /// PROVEDOR ODBC (PARÂMETROS POSICIONAIS: ? NA ORDEM EM QUE FORAM DADOS)
    /// </summary>
    class Odbc : DbProvider
    {
        public Odbc() : base(OdbcFactory.Instance)
        {
        }
    }

    class OdbcConnectionString : ConnectionString
    {
        public String ConnectionString()
        {
            DataConn conn = UtilConn.Data.Connection;
            // Database is added only when Databas is non-empty; otherwise the DSN's own settings
            // apply.
            return "DSN=" + conn.Dsn + ";UID=" + conn.Userid + ";PWD=" + conn.Logpass + (String.IsNullOrEmpty(conn.Databas) ? "" : ";Database=" + conn.Databas);
        }
    }
}
