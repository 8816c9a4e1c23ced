/*
 * Serves a document for a download key: DownloadService looks the key up, UtilService turns the
 * returned content into a file, and the action streams that file back. The class-level
 * ServiceFilter has the client IP check resolved from dependency injection and run before the
 * action.
 */
using API.Laudo.Assinado.QRCode.Filter;
using API.Laudo.Assinado.QRCode.Services;
using Microsoft.AspNetCore.Mvc;

namespace API.Laudo.Assinado.QRCode.Controllers
{
    // O link que UrlService monta: a chave expira em TempoValidadeUrlDownload minutos.
    [ApiController]
    [Route("api/download")]
    [ServiceFilter(typeof(ClientIpCheckActionFilter))]
    public class DownloadController : ControllerBase
    {
        private readonly DownloadService _downloadService;
        private readonly UtilService _utilService;

        public DownloadController(DownloadService downloadService, UtilService utilService)
        {
            _downloadService = downloadService;
            _utilService = utilService;
        }

        /// <summary>
        /// The catch-all parameter keeps a key that contains '/', which base64 allows, in one
        /// piece.
        /// </summary>
        [HttpGet("{*chave}")]
        public IActionResult Get(string chave)
        {
            try
            {
                var file = _downloadService.ExecuteGetFile(chave);
                if (file.doc == null)
                {
                    return NotFound();
                }
                // The returned value is a file path, so the response is streamed from disk with
                // the name nome plus extensao.
                var arquivo = _utilService.saveBase64ToFile(file);
                return PhysicalFile(arquivo, "application/octet-stream", file.nome + "." + file.extensao);
            }
            catch (Exception ex)
            {
                // Any failure becomes a 400 whose body is the exception message; the tests rely on
                // this for an expired link.
                return BadRequest(ex.Message);
            }
        }
    }
}
