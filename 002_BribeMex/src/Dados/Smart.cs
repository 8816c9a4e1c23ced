using System;
using System.Collections;
using BribeMex.Interface;
using BribeMex.Models;
using System.Data;
using System.Collections.Generic;
using BribeMex.Resource;
using BribeMex.Providers;

namespace BribeMex.Dados
{
    /// <summary>
    /// GESTOR DE DADOS
    /// </summary>
    public class Smart
    {
        #region ATRIBUTOS

        private Connection connection;
        private ConnectionString connectionString;
        #endregion

        #region CONTRUTOR
        /// <summary>
        /// CONSTRUTOR QUE ADICIONA CONFIGURAÇÃO GLOBALMENTE
        /// </summary>
        /// <param name="dataConn">PASSA OBJETO CONNECTION.</param>
        public Smart(DataConn dataConn)
        {
            // Stored globally, not per instance. Start reads the setting back from UtilConn, so
            // this assignment must come first, and a later Smart replaces it for every instance.
            UtilConn.Data.Connection = dataConn;
            Start();
        }
        /// <summary>
        /// CONSTRUTOR QUE ADICIONA CONFIGURAÇÃO GLOBALMENTE
        /// </summary>
        /// <param name="servername">NOME DO DB OU INSTANCIA</param>
        /// <param name="userid">NOME DO USUARIO DB</param>
        /// <param name="logpass">SENHA DO USUARIO</param>
        /// <param name="databas">BANCO DE DADOS</param>
        /// <param name="dbms">SGDB (ODBC|MSQL|ORA)</param>
        /// <param name="dsn">NOME DA CONEXÃO DSN</param>
        public Smart(string servername, string userid, string logpass, string databas, string dbms, string dsn)
        {
            DataConn dataConn = new DataConn(servername, userid, logpass, databas, dbms, dsn);
            UtilConn.Data.Connection = dataConn;
            Start();
        }
        #endregion

        private void Start()
        {
            // Only the first three characters pick the provider, in any case, so "mssql" gives
            // "MSS" and "odbc" gives "ODB". A DBMS shorter than three characters makes Substring
            // throw.
            switch (UtilConn.Data.Connection.DBMS.Substring(0, 3).ToUpper())
            {
                case "ODB":
                    connectionString = new OdbcConnectionString();
                    connection = new Odbc();
                    break;
                case "MSQ":
                case "MSS":
                    connectionString = new MsSqlConnectionString();
                    connection = new MsSql();
                    break;
                // Any other prefix, including an unrecognised one, falls through to Oracle.
                default:
                    connectionString = new OraConnectionString();
                    connection = new Oracle();
                    break;
            }
            // The connection opens last, once both the provider and its matching connection string
            // are chosen.
            connection.DbConnection(connectionString);
        }

        #region METODOS.

        #region EXECUTE.

        /// <summary>
        /// MÉTODO QUE EXECUTA CONSULTAS E RETORNA ARRAY DE DADOS
        /// </summary>
        /// <param name="query">CONSULTA SQL</param>
        /// <returns>ARRAYLIST COM RESULTADO</returns>
        public ArrayList getArrayList(String query)
        {
            // The reader is turned into a list before Disconnect, so the rows are read while the
            // connection is still up.
            ArrayList ret = UtilConn.Data.ReaderToArray((IDataReader)connection.Execute(query));
            connection.Disconnect();
            return ret;
        }

        /// <summary>
        /// MÉTODO QUE EXECUTA CONSULTAS E RETORNA IDATAREADER
        /// </summary>
        /// <param name="query">CONSULTA SQL</param>
        /// <returns>IDATAREADER COM RESULTADO</returns>
        public IDataReader getIDataReader(string query)
        {
            // Unlike getArrayList, this does not disconnect. The caller reads the returned reader
            // and then calls Disconnect.
            return (IDataReader)connection.Execute(query);
        }

        /// <summary>
        /// MÉTODO QUE EXECUTA CONSULTAS E RETORNA DATASET
        /// </summary>
        /// <param name="query">CONSULTA SQL</param>
        /// <returns>DATASET COM RESULTADO</returns>
        public DataSet getDataSet(string query)
        {
            return connection.Data(query);
        }

        /// <summary>
        /// MÉTODO QUE EXECUTA INSERÇÕES, ACUTALIZAÇÕES E EXCLUÇÕES NOS BANCO DE DADOS
        /// </summary>
        /// <param name="query">CONSULTA SQL</param>
        /// <returns>INTEIRO COM O RESULTADO DA TRANSAÇÃO</returns>
        public object Execute(string query)
        {
            return connection.ExecuteNonQuery(query);
        }

        /// <summary>
        /// MÉTODO QUE EXECUTA INSERÇÕES, ACUTALIZAÇÕES E EXCLUÇÕES NOS BANCO DE DADOS
        /// </summary>
        /// <param name="query">CONSULTA SQL</param>
        /// <returns>INTEIRO COM O RESULTADO DA TRANSAÇÃO</returns>
        public object ExecuteUpdImage(string query, Dictionary<string, byte[]> parametros)
        {
            return connection.ExecuteUpdImage(query, parametros);
        }

        /// <summary>
        /// MÉTODO QUE EXECUTA INSERÇÕES, ACUTALIZAÇÕES E EXCLUÇÕES NOS BANCO DE DADOS
        /// </summary>
        /// <param name="parametros">DADOS DA ATUALIZAÇÃO</param>
        /// <returns>INTEIRO COM O RESULTADO DA TRANSAÇÃO</returns>
        public object ExecuteUpdate(DtoUpdate parametros)
        {
            return connection.ExecuteUpdate(parametros);
        }
        #endregion

        /// <summary>
        /// Of the query methods here, only getArrayList calls this itself.
        /// </summary>
        public void Disconnect()
        {
            connection.Disconnect();
        }
        #endregion
    }
}
