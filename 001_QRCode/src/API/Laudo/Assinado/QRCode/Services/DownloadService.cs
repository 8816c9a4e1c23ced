/*
 * Turns a time-limited download key back into a document record. ExecuteGetFile has
 * UtilService.recupera check the expiry and unwrap the key to "serie.num". getFile then reads that
 * row from cdg on the configured database. When the row points to a cax entry, getFileCax reads
 * the connection details stored in cax and repeats the lookup on that database. Both paths strip
 * the PKCS7 armor lines and the surrounding whitespace so that doc holds the bare Base64 body.
 */
using API.Laudo.Assinado.QRCode.Models;

namespace API.Laudo.Assinado.QRCode.Services
{
    public class DownloadService
    {
        private readonly UtilService _utilService;

        public DownloadService(UtilService utilService)
        {
            _utilService = utilService;
        }

        public FileDto ExecuteGetFile(string chave) 
        {
            // Throws when the link has expired or the key is not valid Base64. The result has the
            // form "123.45".
            var hash = _utilService.recupera(chave);

            var hashArray = hash.Split('.');
            // A hash without a dot makes hashArray[1] throw IndexOutOfRangeException. This
            // happens, for example, with the empty string that verificaQrCode returns when no row
            // matches.
            var cdg_serie = hashArray[0];
            var cdg_num = hashArray[1];

            return getFile(cdg_serie, cdg_num);
            
        }

        public string[] Split(string chave)
        {
            return chave.Split('.');

        }

        public FileDto getFile(string cdg_serie, string cdg_numero)
        {
            FileDto fileDto = new FileDto();
            
            var query = "select cdg_serie, cdg_num, cdg_texto, cdg_formato, cdg_titulo, cdg_cax_id from cdg where cdg_serie = " + _utilService.ValorNumericoSql(cdg_serie) + " and cdg_num = " + _utilService.ValorNumericoSql(cdg_numero);

            var dataSet = _utilService.DbCommand(query);
            int cdg_cax_id = 0;
            if ((dataSet.Tables.Count > 0) && (dataSet.Tables[0].Rows.Count > 0))
            {
                fileDto.doc = dataSet.Tables[0].Rows[0]["cdg_texto"];
                // The name comes from the current time in Windows file-time ticks, not from
                // cdg_titulo.
                fileDto.nome = DateTime.Now.ToFileTime().ToString();
                fileDto.extensao = dataSet.Tables[0].Rows[0]["cdg_formato"].ToString();
                var cax_id = dataSet.Tables[0].Rows[0]["cdg_cax_id"];
                // A NULL column arrives as DBNull, whose ToString() is empty. The external lookup
                // is therefore attempted only when cdg_cax_id holds a value.
                if (cax_id != null && cax_id.ToString().Length > 0)
                {
                    cdg_cax_id = (int)cax_id;
                }
            }
            
            // With no row or no cax id, the local content is used. Otherwise the local content is
            // discarded and read again from the external database.
            if (cdg_cax_id > 0)
            {
                return this.getFileCax(cdg_serie, cdg_numero, cdg_cax_id.ToString());
            }
                   
            // Removing the armor lines and trimming leaves the Base64 body that saveBase64ToFile
            // decodes. If no row was found, doc stays null through the ?. chain.
            fileDto.doc = fileDto.doc?.ToString().Replace("-----BEGIN PKCS7-----", "");
            fileDto.doc = fileDto.doc?.ToString().Replace("-----END PKCS7-----", "");
            fileDto.doc = fileDto.doc?.ToString().TrimStart(); 
            fileDto.doc = fileDto.doc?.ToString().TrimEnd();
            return fileDto;
        }

        public FileDto getFileCax(string cdg_serie, string cdg_numero, string cax_id)
        {
            FileDto fileDto = new FileDto();

            // Column order matters here: DbCommand(query, DataSet) reads server, database, user,
            // password and dbms by position 0, 1, 2, 3 and 5.
            var query = "select cax_servername, cax_bd_name, cax_bd_usr, cax_bd_pwd, cax_dbparm, cax_dbms from cax where cax_id = " + _utilService.ValorNumericoSql(cax_id);

            var dataSet = _utilService.DbCommand(query);
            if ((dataSet.Tables.Count > 0) && (dataSet.Tables[0].Rows.Count > 0))
            {
                query = "select cdg_texto, cdg_formato, cdg_titulo, cdg_cax_id from cdg where cdg_serie = " + _utilService.ValorNumericoSql(cdg_serie) + " and cdg_num = " + _utilService.ValorNumericoSql(cdg_numero);
                // Passing the cax DataSet makes DbCommand connect to that database instead of the
                // configured one.
                dataSet = _utilService.DbCommand(query, dataSet);

                if ((dataSet.Tables.Count > 0) && (dataSet.Tables[0].Rows.Count > 0))
                {
                    fileDto.doc = dataSet.Tables[0].Rows[0]["cdg_texto"];
                    fileDto.nome = DateTime.Now.ToFileTime().ToString();
                    fileDto.extensao = dataSet.Tables[0].Rows[0]["cdg_formato"].ToString();
                }
                fileDto.doc = fileDto.doc?.ToString().Replace("-----BEGIN PKCS7-----", "");
                fileDto.doc = fileDto.doc?.ToString().Replace("-----END PKCS7-----", "");
                fileDto.doc = fileDto.doc?.ToString().TrimStart();
                fileDto.doc = fileDto.doc?.ToString().TrimEnd();
            }

            // Returns an empty FileDto when the cax row or the remote cdg row is missing.
            return fileDto;
        }

    }
}
