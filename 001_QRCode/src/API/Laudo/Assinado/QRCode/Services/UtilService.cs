/*
 * Shared helper for the services and the filter. It reads settings, encodes and decodes download
 * keys, resolves QR code contents to a cdg "serie.num" key, runs SQL on the database the
 * configuration selects, and writes log files. Keys are plain UTF-8 Base64. EmbaralharPlus wraps a
 * key with a random 8-character prefix and a yyyyMMddHHmm expiry, and recupera reverses this after
 * validaRequisicaoDownload checks the time. The lookup helpers build SQL text with
 * ValorNumericoSql and ValorTextoSql and run it through DbCommand. When a log file cannot be
 * written, logging falls back to the Windows event log.
 */
using API.Laudo.Assinado.QRCode.Models;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Data.SqlClient;
using BribeMex.Dados;
using System.Diagnostics;
using API.Laudo.Assinado.QRCode.OracleDb;
using API.Laudo.Assinado.QRCode.Db;
using System.Text;
using System;
using System.Globalization;

namespace API.Laudo.Assinado.QRCode.Services
{
    public class UtilService
    {
        /// <summary>
        /// Null when the instance comes from the parameterless constructor, as in the filter.
        /// getAppSettingsValue and everything built on it need the IConfiguration constructor; the
        /// logging members do not.
        /// </summary>
        private readonly IConfiguration _config;

        public UtilService(IConfiguration config)
        {
            _config = config;
        }

        public UtilService()
        {
        }

        /// <summary>
        /// Reversible UTF-8 plus Base64 encoding: "123.45" becomes "MTIzLjQ1". Desembaralhar undoes
        /// it and throws FormatException on invalid Base64.
        /// </summary>
        public string Embaralhar(string chave)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(chave);
            return Convert.ToBase64String(plainTextBytes);
        }

        public string EmbaralharPlus(string chave)
        {
            return modifica(Embaralhar(chave));
        }

        /// <summary>
        /// Token layout before the final Base64: 8 hex characters from a new GUID, then the input,
        /// then a 12-digit yyyyMMddHHmm expiry. recupera relies on those exact widths.
        /// </summary>
        public string modifica(string senha)
        {
            string tempoValidade = getAppSettingsValue("TempoValidadeUrlDownload");
            if (tempoValidade.Length == 0)
            {
                tempoValidade = "02";
            }
            else
            {
                // The validity is in minutes. "5" becomes "05 " and "10" becomes "010"; int.Parse
                // accepts both, including the trailing space, giving 5 and 10. An empty setting
                // gives 2.
                tempoValidade = "0"+tempoValidade.PadRight(2);
            }
            // Local time is used both here and in validaRequisicaoDownload, so both run against
            // the same clock and time zone.
            var data = DateTime.Now;
            data = data.AddMinutes(int.Parse(tempoValidade));
            var hora = data.ToString("yyyyMMddHHmm");
            var hash = (Guid.NewGuid().ToString().Replace("-", "")).Substring(0, 8) + senha + hora;
            var hashReturn = Embaralhar(hash);
            return hashReturn;
        }

        public string Desembaralhar(string chave)
        {
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(chave));
        }

        /// <summary>
        /// Trace: decoding gives 8 random characters + "MTIzLjQ1" + 12 digits, a length of 28.
        /// Substring(8, 28 - 20) takes the middle 8 characters, and Desembaralhar turns them into
        /// "123.45".
        /// </summary>
        public string recupera(string senhaCripto)
        {
            var valorDesemb = Desembaralhar(senhaCripto);
            var valido = validaRequisicaoDownload(valorDesemb);
            if (!valido)
            {
                throw new Exception("Tempo de válidade do link expirou!");
            }
            var hashDownload = valorDesemb.Substring(8, valorDesemb.Length - 20);
            return Desembaralhar(hashDownload);
        }

        /// <summary>
        /// Compares at minute precision. A link still works during its expiry minute and fails from
        /// the next minute on. A string shorter than 12 characters throws.
        /// </summary>
        public bool validaRequisicaoDownload(string valor) 
        {
            var dataAtual = DateTime.Now.ToString("yyyyMMddHHmm");
            var validade = valor.Substring(valor.Length - 12, 12);
            if (DateTime.ParseExact(dataAtual, "yyyyMMddHHmm", null) > DateTime.ParseExact(validade, "yyyyMMddHHmm", null))
            {
                return false;
            }
            return true;
        }

        public string getAppSettingsValue(string valor)
        {
            // Accepts nested keys written with ':', such as ConnectionStrings:name. A missing key
            // returns null.
            return _config.GetValue<String>(valor);
        }

        /// <summary>
        /// Writes into the application base directory as nome.extensao and returns the full path.
        /// File.Create overwrites an existing file of that name. Whitespace left inside the Base64
        /// body is ignored by the decoder.
        /// </summary>
        public string saveBase64ToFile(FileDto file)
        {
            var path = System.AppContext.BaseDirectory;
            var name = path + file.nome + "."+ file.extensao;

            using (FileStream fs = File.Create(name))
            {
                var data = Convert.FromBase64String(file.doc.ToString());
                fs.Write(data, 0, data.Length);
            }
            return name;
        }

        /// <summary>
        /// Host check against DominiosPermitidos. An empty value or "*" allows every host.
        /// Otherwise a host passes when it equals an entry or ends with "." plus the entry, so
        /// "example.org" admits "a.example.org" but not "badexample.org". The comparison is
        /// case-sensitive.
        /// </summary>
        public Boolean validaRequest(string hostRequest)
        {
            LogArquivo("", "permitidos00");

            var permitidos = getAppSettingsValue("DominiosPermitidos");

            LogArquivo("", "permitidos01");
            LogArquivo("", permitidos);

            if (permitidos.Length == 0 || permitidos.Equals("*"))
            {
                LogArquivo("", "bloco01");
                return true;
            }

            LogArquivo("", "split");

            foreach (var dominio in permitidos.Split(";", StringSplitOptions.RemoveEmptyEntries))
            {
                LogArquivo("", dominio);
                if (hostRequest.Equals(dominio) || hostRequest.EndsWith("." + dominio))
                {
                    LogArquivo("", "validoupermitido");
                    return true;
                }
            }

            LogArquivo("", "nao_validoupermitido");
            return false;
        }

        /// <summary>
        /// The title, or the message when the title is empty, is used as the event source name.
        /// </summary>
        private void LogWindows(String pTitulo, String pMensagem, String pDetalhe, EventLogEntryType pEventLogEntryType)
        {
            System.Diagnostics.EventLog.WriteEntry(string.IsNullOrEmpty(pTitulo) ? pMensagem : pTitulo, pDetalhe, pEventLogEntryType);
        }

        /// <summary>
        /// Appends one line to a per-day file under C:\SMART\QRCODE, writing only the title when
        /// one is given. Write errors go to the Windows event log.
        /// </summary>
        private void LogArquivo(String pTitulo, String pMensagem, String pDetalhe)
        {
            try
            {
                String vDiretorio = @"C:\SMART\QRCODE";
                if (!System.IO.Directory.Exists(vDiretorio))
                {
                    System.IO.Directory.CreateDirectory(vDiretorio);
                }
                System.IO.StreamWriter pLogWriter = new System.IO.StreamWriter(vDiretorio + @"\" + DateTime.Today.ToString("yyyy-dd-MM") + "-log.txt", true, UTF8Encoding.UTF8);
                if (!string.IsNullOrEmpty(pTitulo))
                {
                    pLogWriter.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + pTitulo);
                }
                else
                {
                    pLogWriter.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " -  " + (string.IsNullOrEmpty(pMensagem) ? "" : pMensagem) + ". " + (string.IsNullOrEmpty(pDetalhe) ? "" : "Detalhe:" + pDetalhe));
                }
                pLogWriter.Flush();
                pLogWriter.Close();
            }
            catch (Exception ex)
            {
                LogWindows("Erro ao gravar arquivo de Log", ex.Message, ex.StackTrace, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Nothing is written unless habLog is exactly "S". A non-empty path is passed on as an
        /// explicit file path.
        /// </summary>
        public void LogArquivo(String habLog, String dif, String path, String pMensagem)
        {
            if (habLog.Equals("S"))
            {
                LogArquivo(path, pMensagem);
            }
        }

        /// <summary>
        /// The default file is logs\yyyy-dd-MM.log under the base directory, with the day before
        /// the month. C:\SMART\TEMP is used instead when a debugger is attached or the logs folder
        /// cannot be created. A non-empty path replaces the whole file path, and each line is
        /// prefixed with the base directory.
        /// </summary>
        public void LogArquivo(String path, String pMensagem)
        {
            try
            {
                if (path == null)
                {
                    path = "";
                }

                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var vDiretorio = baseDir + @"logs\";
                if (Debugger.IsAttached)
                {
                    vDiretorio = @"C:\SMART\TEMP";
                }
                else
                if (!System.IO.Directory.Exists(vDiretorio))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory((vDiretorio));
                    }
                    catch (Exception)
                    {
                        vDiretorio = @"C:\SMART\TEMP";
                    }
                }

                String _path = vDiretorio + @"\" + DateTime.Today.ToString("yyyy-dd-MM") + ".log";

                if (path.Length > 0)
                {
                    _path = path;
                }

                var v_Linha = DateTime.Now.ToString("HH:mm:ss") + " -  " + (string.IsNullOrEmpty(pMensagem) ? "" : pMensagem);
                using (System.IO.StreamWriter sw = System.IO.File.AppendText(_path))
                {
                    sw.WriteLine(baseDir + " | " + v_Linha);
                    sw.Flush();
                    sw.Close();
                }
                
            }
            catch (Exception ex)
            {
                LogWindows("QrCode, erro ao gravar arquivo de Log: ", ex.Message, ex.StackTrace, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Sends the text to the Trace listeners, using the same title-or-message rule as the file
        /// log.
        /// </summary>
        private void DebugView(String pTitulo, String pMensagem, String pDetalhe)
        {
            try
            {
                if (!string.IsNullOrEmpty(pTitulo))
                {
                    System.Diagnostics.Trace.WriteLine(pTitulo);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine((string.IsNullOrEmpty(pMensagem) ? "" : pMensagem) + ". " + (string.IsNullOrEmpty(pDetalhe) ? "" : "Detalhe:" + pDetalhe));
                }
            }
            catch (Exception ex)
            {
                LogWindows("Erro ao enviar log DebugView", ex.Message, ex.StackTrace, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Input for SQL text must parse as a 64-bit integer, and its canonical form is returned. "
        /// 42" becomes "42" and "-7" stays "-7", while "4.2", "1e3" or an out-of-range value throws
        /// ArgumentException.
        /// </summary>
        public string ValorNumericoSql(string valor)
        {
            long numero;
            if (!long.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out numero))
            {
                throw new ArgumentException("Valor numérico inválido.");
            }
            return numero.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal: "d'x" becomes "d''x". Null
        /// becomes "", and callers add the surrounding quotes.
        /// </summary>
        public string ValorTextoSql(string valor)
        {
            return valor == null ? "" : valor.Replace("'", "''");
        }

        /// <summary>
        /// The Conexao setting both names the connection string (ConnectionStrings:&lt;Conexao&gt;)
        /// and selects the backend. A value that matches no case returns an empty DataSet with no
        /// tables, which the callers' Tables.Count checks treat as not found.
        /// </summary>
        public DataSet DbCommand(string query)
        {
            string server = "";
            
            var conexao = getAppSettingsValue("Conexao");
            string connection = getAppSettingsValue("ConnectionStrings:" + conexao); 
            
            DataSet dsService = new DataSet();

            switch (conexao)
            {
                case "ORACLE_SmartConnection":

                    OracleDbConnection oradb = new OracleDbConnection(connection);
                    
                    dsService = oradb.oracleSelect(query); 

                    break;

                case "MSSQL_SmartConnection":

                    SqlConnectionStringBuilder conn = new SqlConnectionStringBuilder(connection);
                    server = "MSS";

                    var Dados = new Smart(conn.DataSource, conn.UserID, conn.Password, conn.InitialCatalog, server, conn.DataSource);
                    dsService = Dados.getDataSet(query);

                    break;
                case "SAP_SmartConnection":

                    server = "ODB"; 
                    MaxDb _maxdb = new MaxDb(connection); // CONNEXÃO SAP

                    dsService = _maxdb.ExecuteSelect(query); // SELECT NO SAP
                    
                    break;
            }

            return dsService;

        }

        /// <summary>
        /// Connects using the first row of a cax result, read by column position: 0 server, 1
        /// database, 2 user, 3 password, 5 dbms. A dbms containing "ORA" uses Oracle with server,
        /// user and password only; any other value goes to Smart with dbms as the database type.
        /// </summary>
        public DataSet DbCommand(string query, DataSet dsCaxConnection)
        {
            var dbms = dsCaxConnection.Tables[0].Rows[0][5].ToString();
            
            DataSet dsService;
            if (dbms.Contains("ORA"))
            {
                string conexao = "Data Source=" + dsCaxConnection.Tables[0].Rows[0][0].ToString();
                conexao += ";User ID=" + dsCaxConnection.Tables[0].Rows[0][2].ToString();
                conexao += ";Password=" + dsCaxConnection.Tables[0].Rows[0][3].ToString(); 
                  
                OracleDbConnection oradb = new OracleDbConnection(conexao);
                dsService = oradb.oracleSelect(query);
            }
            else 
            {
                var Dados = new Smart(
                            dsCaxConnection.Tables[0].Rows[0][0].ToString(), // cax_servername
                            dsCaxConnection.Tables[0].Rows[0][2].ToString(), // cax_bd_usr
                            dsCaxConnection.Tables[0].Rows[0][3].ToString(), // cax_bd_pwd
                            dsCaxConnection.Tables[0].Rows[0][1].ToString(), // cax_bd_name
                            dbms, // tipo banco de dados
                            dsCaxConnection.Tables[0].Rows[0][0].ToString()); // cax_servername
                
                 dsService = Dados.getDataSet(query);
            }
            return dsService;
        }

        /// <summary>
        /// Returns 1 when secretCode equals the row's cdg_pac_reg and -1 when secretCode is empty
        /// or differs. Returns -2 when the token resolves to no key or no cdg row. The token is
        /// decoded and resolved before the empty check, so a malformed token throws even without a
        /// secret.
        /// </summary>
        public int ValidaSecretCode(string token, string secretCode)
        {
            string value =  this.Desembaralhar(token);
            value = verificaQrCode(value);

            if (string.IsNullOrEmpty(secretCode))
            {
                return  -1;
            }

            if (value.Length == 0)
            {
                return -2;
            }

            var arrHash =  value.Split(".");

            // Grouping by cdg_pac_reg gives one row per distinct value, and only the first row is
            // compared.
            var query = "select cdg_pac_reg, count(cdg_pac_reg) from cdg where cdg_serie = " + ValorNumericoSql(arrHash[0]) + " and cdg_num = " + ValorNumericoSql(arrHash[1]) + " group by cdg_pac_reg";

            var dataSet = this.DbCommand(query);
            
            if ((dataSet.Tables.Count > 0) && (dataSet.Tables[0].Rows.Count > 0))
            {
                var secretCodeData = dataSet.Tables[0].Rows[0]["cdg_pac_reg"].ToString();

                if (secretCodeData == secretCode)
                {
                    return 1;

                }
                else
                {
                    return -1;
                }
            }
            return -2;

        }

        /// <summary>
        /// The order of the tests matters: PEX and PSC contents are split on '#' by their handlers,
        /// so they must be caught before the generic '#' case. Anything else is returned unchanged
        /// as an existing "serie.num" key.
        /// </summary>
        public string verificaQrCode(string chave) 
        {

           if (chave.Contains("PEX"))
            {
                return BuscaCdgPex(chave);
            }
            if (chave.Contains("PSC"))
            {
                return BuscaCdgPsc(chave);
            }
            if (chave.Contains('#'))
            {
                return BuscaCdgRcl(chave);
            }
            return chave;
        
        }

        /// <summary>
        /// Expects four '#'-separated fields: numeric rcl_pac, text rcl_tpcod, text rcl_cod and a
        /// date-time. Fewer fields throw IndexOutOfRangeException. Returns "serie.num" from the
        /// first matching rcl row, or "" when no row matches.
        /// </summary>
        public string BuscaCdgRcl(string chave)
        {
            string[] RclArray;
            RclArray = chave.Split("#");

            var retorno = "";

            var conexao = getAppSettingsValue("Conexao");
            string query = "";
            if (conexao == "ORACLE_SmartConnection")
            {
                // On Oracle, the last four characters of the date field are removed before TO_DATE
                // parses it with the 'YYYY-MM-DD HH24:MI:SS' mask. The other backends compare the
                // full text.
                RclArray[3] = RclArray[3].Substring(0, RclArray[3].Length - 4);
                query = "select rcl_cdg_serie, rcl_cdg_num  from rcl where rcl_pac = " + ValorNumericoSql(RclArray[0]) + " and rcl_tpcod = '" + ValorTextoSql(RclArray[1]) + "' and rcl_cod = '" + ValorTextoSql(RclArray[2]) + "' and rcl_dthr = TO_DATE ('" + ValorTextoSql(RclArray[3]) + "', 'YYYY-MM-DD HH24:MI:SS' )";
            }
            else
            {
                query = "select rcl_cdg_serie, rcl_cdg_num  from rcl where rcl_pac = " + ValorNumericoSql(RclArray[0]) + " and rcl_tpcod = '" + ValorTextoSql(RclArray[1]) + "' and rcl_cod = '" + ValorTextoSql(RclArray[2]) + "' and rcl_dthr = '" + ValorTextoSql(RclArray[3]) + "'";
            }

            var dataSet = this.DbCommand(query);

            if ((dataSet.Tables.Count > 0) && (dataSet.Tables[0].Rows.Count > 0))
            {
               // Joining the two columns with "." gives the "serie.num" shape that DownloadService
               // and ValidaSecretCode split.
               retorno = dataSet.Tables[0].Rows[0]["rcl_cdg_serie"].ToString() + "." + dataSet.Tables[0].Rows[0]["rcl_cdg_num"].ToString();
            }
            return retorno;
        }

        public string BuscaCdgPsc(string chave)
        {
            string[] PscArray;

            var retorno = "";
            
            
            // The first four characters are dropped. The rest holds three numeric fields: apm_pac,
            // apm_hsp and apm_num.
            chave = chave.Substring(4);

            PscArray = chave.Split("#");


            var query = "select apm_cdg_serie,apm_cdg_num from apm where apm_pac = " + ValorNumericoSql(PscArray[0]) + " and apm_hsp = " + ValorNumericoSql(PscArray[1]) + " and apm_num = " + ValorNumericoSql(PscArray[2]);

            var dataSet = this.DbCommand(query);

            if ((dataSet.Tables.Count > 0) && (dataSet.Tables[0].Rows.Count > 0))
            {
                retorno = dataSet.Tables[0].Rows[0]["apm_cdg_serie"].ToString() + "." + dataSet.Tables[0].Rows[0]["apm_cdg_num"].ToString();
            }

            return retorno;

        }

        public string BuscaCdgPex(string chave)
        {
            string[] PexArray;
            var retorno = "";
           

            // After the first four characters are dropped, field 0 is the numeric pex_pac and
            // field 1 is the date-time text.
            chave = chave.Substring(4);
            

            PexArray = chave.Split("#");

            string query = "";
            var conexao = getAppSettingsValue("Conexao");

            // Se o banco de dados for o oracle, a busca vai ter um formato diferente
            if (conexao == "ORACLE_SmartConnection")
            {
                query = "select pex_cdg_serie, pex_cdg_num from pex where pex_pac = " + ValorNumericoSql(PexArray[0]) + " and  pex_dthr = TO_DATE ('" + ValorTextoSql(PexArray[1]) + "', 'YYYY-MM-DD HH24:MI:SS' )";
            }
            else 
            {
                query = "select pex_cdg_serie, pex_cdg_num from pex where pex_pac = " + ValorNumericoSql(PexArray[0]) + " and pex_dthr = '" + ValorTextoSql(PexArray[1]) + "'";
            }

            var dataSet = this.DbCommand(query);

            if ((dataSet.Tables.Count > 0) && (dataSet.Tables[0].Rows.Count > 0))
            {
                retorno = dataSet.Tables[0].Rows[0]["pex_cdg_serie"].ToString() + "." + dataSet.Tables[0].Rows[0]["pex_cdg_num"].ToString();
            }

            return retorno;

        }

    }

}
