using System.Collections;
using System.Data;
using BribeMex.Models;

namespace BribeMex.Resource
{
    /// <summary>
    /// CONFIGURAÇÃO GLOBAL DA CONEXÃO E UTILITÁRIOS
    /// </summary>
    public class UtilConn
    {
        /// <summary>
        /// One shared instance. Every connection string reads Data.Connection, so it must be set
        /// before connecting and is the same for the whole process.
        /// </summary>
        public static readonly UtilConn Data = new UtilConn();

        public DataConn Connection { get; set; }

        /// <summary>
        /// LÊ O IDATAREADER ATÉ O FIM E O FECHA
        /// </summary>
        /// <returns>ARRAYLIST COM UM OBJECT[] POR LINHA, NA ORDEM DAS COLUNAS</returns>
        public ArrayList ReaderToArray(IDataReader reader)
        {
            ArrayList ret = new ArrayList();
            using (reader)
            {
                while (reader.Read())
                {
                    object[] linha = new object[reader.FieldCount];
                    // GetValues fills the array it is given, hence a new array per row. Null
                    // columns stay DBNull.
                    reader.GetValues(linha);
                    ret.Add(linha);
                }
            }
            return ret;
        }
    }
}
