/*
 * Runs a SELECT against Oracle using the connection string given at construction. Each call opens
 * its own connection, loads every result set into a DataSet, and returns it; the DataSet stays
 * usable after the connection is disposed.
 */
using Oracle.ManagedDataAccess.Client;
using System.Data;

namespace API.Laudo.Assinado.QRCode.OracleDb
{
    public  class OracleDbConnection
    {
        private string connectionString; 

        public OracleDbConnection(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// The SQL text runs exactly as given. Callers build it with UtilService.ValorNumericoSql
        /// and ValorTextoSql.
        /// </summary>
        public DataSet oracleSelect(string select)
        {

            using (OracleConnection connection = new OracleConnection(connectionString))
            {
                connection.Open();

                DataSet ds = new DataSet();

                using (OracleCommand command = new OracleCommand(select, connection))
                {
                    using (OracleDataAdapter adapter = new OracleDataAdapter(command))
                    {
                        adapter.Fill(ds);
                    }
                }

                connection.Close();

                return ds;

            }
              
        }
    
    }
}
