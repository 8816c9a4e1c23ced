/*
 * Response returned by UrlService: a version string and a prescription that lists signature files,
 * each with a download url. The constructors pre-create the nested objects so entries can be added
 * at once.
 */
namespace API.Laudo.Assinado.QRCode.Models
{
    public class Prescription
    {
        public Prescription()
        {
            signatureFiles = new List<SignatureFile>();
        }

        public List<SignatureFile> signatureFiles { get; set; }
    }

    public class DtoResponse
    {
        public DtoResponse()
        {
            prescription = new Prescription();
        }

        public string version { get; set; }

        public Prescription prescription { get; set; }
        
    }

    public class SignatureFile
    {
        public string url { get; set; }
    }
}
