using System;

namespace BribeMex.Models
{
    /// <summary>
    /// DADOS DE CONEXÃO COM O BANCO
    /// </summary>
    public class DataConn
    {
        /// <param name="servername">NOME DO DB OU INSTANCIA</param>
        /// <param name="userid">NOME DO USUARIO DB</param>
        /// <param name="logpass">SENHA DO USUARIO</param>
        /// <param name="databas">BANCO DE DADOS</param>
        /// <param name="dbms">SGDB (ODBC|MSQL|ORA)</param>
        /// <param name="dsn">NOME DA CONEXÃO DSN</param>
        public DataConn(string servername, string userid, string logpass, string databas, string dbms, string dsn)
        {
            // Each provider reads only its own fields. ODBC uses Dsn, Userid, Logpass and an
            // optional Databas. SQL Server and Oracle use Servername in place of Dsn.
            Servername = servername;
            Userid = userid;
            Logpass = logpass;
            Databas = databas;
            DBMS = dbms;
            Dsn = dsn;
        }

        public String Servername { get; set; }
        public String Userid { get; set; }
        public String Logpass { get; set; }
        public String Databas { get; set; }
        public String DBMS { get; set; }
        public String Dsn { get; set; }
    }
}
