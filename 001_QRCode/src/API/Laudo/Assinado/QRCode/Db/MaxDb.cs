/*
 * Runs one SELECT over ODBC with the stored connection string and returns the rows as a DataSet.
 */
using System.Data;
using System.Data.Odbc;

namespace API.Laudo.Assinado.QRCode.Db
{
    /// <summary>
    /// CONEXÃO COM O SAP MAXDB, POR ODBC
    /// </summary>
    public class MaxDb
    {
        private string connectionString;

        public MaxDb(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DataSet ExecuteSelect(string query)
        {
            DataSet ds = new DataSet();

            // The adapter builds its own connection from the string, and Fill opens and closes it,
            // so nothing stays open between calls.
            using (OdbcDataAdapter adapter = new OdbcDataAdapter(query, connectionString))
            {
                adapter.Fill(ds);
            }

            return ds;
        }
    }
}
