using System;
using System.Collections.Generic;

namespace BribeMex.Models
{
    /// <summary>
    /// COMANDO DE ATUALIZAÇÃO E SEUS PARÂMETROS (NOME, VALOR)
    /// </summary>
    public class DtoUpdate
    {
        public String Query { get; set; }
        /// <summary>
        /// Starts empty, so a command with no parameters runs as is. With ODBC, insertion order is
        /// the order of the ? marks.
        /// </summary>
        public Dictionary<string, object> Parametros { get; set; } = new Dictionary<string, object>();
    }
}
