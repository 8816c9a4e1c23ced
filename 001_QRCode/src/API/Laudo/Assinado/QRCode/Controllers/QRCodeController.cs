/*
 * Answers the QR code lookup: after the client IP filter, the secret code from the query string is
 * checked against the token, and only then does UrlService build the response. The tests show that
 * response carries the download link.
 */
using API.Laudo.Assinado.QRCode.Filter;
using API.Laudo.Assinado.QRCode.Models;
using API.Laudo.Assinado.QRCode.Services;
using Microsoft.AspNetCore.Mvc;

namespace API.Laudo.Assinado.QRCode.Controllers
{
    // Chamado pelo validador do ITI ao ler o QR code do laudo: dados é o token do documento (base64).
    [ApiController]
    [Route("api/qrcode")]
    [ServiceFilter(typeof(ClientIpCheckActionFilter))]
    public class QRCodeController : ControllerBase
    {
        private readonly UrlService _urlService;
        private readonly UtilService _utilService;

        public QRCodeController(UrlService urlService, UtilService utilService)
        {
            _urlService = urlService;
            _utilService = utilService;
        }

        [HttpGet("{*dados}")]
        public async Task<ActionResult<DtoResponse>> Get(string dados, [FromQuery] string _secretCode)
        {
            try
            {
                // Only -1 and -2 stop the request, as 401 and 404; any other result falls through
                // to the lookup.
                switch (_utilService.ValidaSecretCode(dados, _secretCode))
                {
                    case -1:
                        return Unauthorized();
                    case -2:
                        return NotFound();
                }
                return Ok(await _urlService.Execute(dados));
            }
            catch (Exception ex)
            {
                // Exceptions from either service come back as a 400 with their message.
                return BadRequest(ex.Message);
            }
        }
    }
}
