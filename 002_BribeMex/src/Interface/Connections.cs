/*
 * Declares the contracts a database backend implements: a Connection that runs queries and
 * commands, and a ConnectionString whose text is handed to DbConnection before any query runs.
 */
using BribeMex.Models;
using System;
using System.Collections.Generic;
using System.Data;

namespace BribeMex.Interface
{
    interface Connection
    {
        object DbConnection(ConnectionString conn);
        
        object Command(String command, Object Connection);

        object Adapter();

        /// <summary>
        /// Smart casts this result to IDataReader, so an implementation must return a reader or the
        /// cast throws.
        /// </summary>
        object Execute(String query);

        object ExecuteUpdImage(string query, Dictionary<string, byte[]> parametro);

        object ExecuteUpdate(DtoUpdate parametro);

        object ExecuteNonQuery(String query);

        DataSet Data(String query);

        void Disconnect();
    }

    interface ConnectionString
    {
        String ConnectionString();
    }
}
