/*
 * Holds a fetched document: its raw content, a generated name and the stored format.
 */
namespace API.Laudo.Assinado.QRCode.Models
{
    public class FileDto
    {
        public FileDto()
        {
          
        }
        public object doc { get; set; }
        public string nome { get; set; }
        public string extensao { get; set; }

    }
}
