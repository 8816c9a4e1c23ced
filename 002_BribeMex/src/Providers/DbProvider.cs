/*
 * Shared body of the database providers: a subclass passes its DbProviderFactory, and every
 * connection, command and adapter comes from that factory. DbConnection must be called first,
 * because it sets the one connection the other methods use. Execute and every update leave that
 * connection open until Disconnect, while Data lets the adapter manage it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using BribeMex.Interface;
using BribeMex.Models;

namespace BribeMex.Providers
{
    /// <summary>
    /// BASE DOS PROVEDORES: CADA UM ENTREGA AS CLASSES ADO.NET DO SEU BANCO PELA SUA FÁBRICA
    /// </summary>
    abstract class DbProvider : Connection
    {
        private readonly DbProviderFactory factory;
        /// <summary>
        /// Null until DbConnection runs; each call replaces it with a new connection.
        /// </summary>
        private DbConnection conexao;

        protected DbProvider(DbProviderFactory factory)
        {
            this.factory = factory;
        }

        public object DbConnection(ConnectionString conn)
        {
            conexao = factory.CreateConnection();
            conexao.ConnectionString = conn.ConnectionString();
            return conexao;
        }

        /// <summary>
        /// Virtual so a provider can adjust the command, as Oracle does to bind by name.
        /// </summary>
        public virtual object Command(String command, Object Connection)
        {
            DbCommand cmd = factory.CreateCommand();
            cmd.CommandText = command;
            cmd.Connection = (DbConnection)Connection;
            return cmd;
        }

        public object Adapter()
        {
            return factory.CreateDataAdapter();
        }

        /// <returns>IDATAREADER ABERTO; A CONEXÃO FICA ABERTA ATÉ O DISCONNECT</returns>
        public object Execute(String query)
        {
            DbCommand cmd = (DbCommand)Command(query, conexao);
            Open();
            return cmd.ExecuteReader();
        }

        public object ExecuteUpdImage(string query, Dictionary<string, byte[]> parametro)
        {
            return ExecuteParametros(query, parametro);
        }

        public object ExecuteUpdate(DtoUpdate parametro)
        {
            return ExecuteParametros(parametro.Query, parametro.Parametros);
        }

        public object ExecuteNonQuery(String query)
        {
            return ExecuteParametros(query, new Dictionary<string, object>());
        }

        /// <returns>NÚMERO DE LINHAS AFETADAS</returns>
        private int ExecuteParametros<T>(string query, Dictionary<string, T> parametros)
        {
            // Generic over the value type, so the byte[] dictionary from ExecuteUpdImage and the
            // object dictionary from ExecuteUpdate share this path. The using disposes only the
            // command, so the connection stays open afterwards.
            using (DbCommand cmd = (DbCommand)Command(query, conexao))
            {
                // Parameters are added in the dictionary's enumeration order; for ODBC's
                // positional ? markers that order decides the binding, and the names play no part.
                foreach (var item in parametros)
                {
                    DbParameter parametro = cmd.CreateParameter();
                    parametro.ParameterName = item.Key;
                    // A null value is sent as DBNull.Value, so the database receives SQL NULL
                    // rather than a parameter with no value.
                    parametro.Value = (object)item.Value ?? DBNull.Value;
                    cmd.Parameters.Add(parametro);
                }
                Open();
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// O ADAPTER ABRE E FECHA A CONEXÃO
        /// </summary>
        public DataSet Data(String query)
        {
            DataSet ds = new DataSet();
            DbDataAdapter adapter = (DbDataAdapter)Adapter();
            // Fill opens a closed connection and closes it again, but if Execute or an update left
            // it open, it stays open.
            adapter.SelectCommand = (DbCommand)Command(query, conexao);
            adapter.Fill(ds);
            return ds;
        }

        private void Open()
        {
            // Opening an already open connection throws, so this check lets several commands reuse
            // it.
            if (conexao.State != ConnectionState.Open)
            {
                conexao.Open();
            }
        }

        public void Disconnect()
        {
            conexao.Close();
        }
    }
}
