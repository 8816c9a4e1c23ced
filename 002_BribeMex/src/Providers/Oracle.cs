/*
 * The extern alias reaches Oracle.ManagedDataAccess through its own alias. The provider uses
 * OracleClientFactory, and its connection string takes Servername as Data Source with no catalog.
 */
extern alias OracleDataAccess;

using System;
using OracleDataAccess::Oracle.ManagedDataAccess.Client;
using BribeMex.Interface;
using BribeMex.Models;
using BribeMex.Resource;

namespace BribeMex.Providers
{
    /// <summary>
    /// PROVEDOR ORACLE (PARÂMETROS :NOME, LIGADOS PELO NOME)
    /// </summary>
    class Oracle : DbProvider
    {
        public Oracle() : base(OracleClientFactory.Instance)
        {
        }

        public override object Command(String command, Object Connection)
        {
            OracleCommand cmd = (OracleCommand)base.Command(command, Connection);
            // OracleCommand binds by position by default; BindByName matches :name parameters to
            // their names, so dictionary order does not matter here.
            cmd.BindByName = true;
            return cmd;
        }
    }

    class OraConnectionString : ConnectionString
    {
        public String ConnectionString()
        {
            DataConn conn = UtilConn.Data.Connection;
            return "Data Source=" + conn.Servername + ";User ID=" + conn.Userid + ";Password=" + conn.Logpass;
        }
    }
}
