/*
 * Builds the response to a QR code lookup. Execute Base64-decodes the incoming token and lets
 * verificaQrCode resolve it to a "serie.num" key. It then appends that key, re-encoded with a time
 * stamp by EmbaralharPlus, to the download base URL, so the link works only until the configured
 * validity ends. The base URL comes from the UrlDownload setting, or from the current request when
 * that setting is empty.
 */
using API.Laudo.Assinado.QRCode.Models;
using Microsoft.AspNetCore.Http;

namespace API.Laudo.Assinado.QRCode.Services;

public class UrlService
{
    
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly UtilService _utilService;
    public UrlService(IHttpContextAccessor httpContextAccessor, UtilService utilService)
    {
        _httpContextAccessor = httpContextAccessor;
        _utilService = utilService;
    }
    
    public async Task<DtoResponse> Execute(string dados)
    {
        
        string cdg_hash =  DecodeToken(dados);
        // An unknown key resolves to "" and still produces a URL. The failure shows up only when
        // the download is attempted.
        cdg_hash = _utilService.verificaQrCode(cdg_hash);

        var response = new DtoResponse();
        response.version = _utilService.getAppSettingsValue("Versao");
        response.prescription = new Prescription();

        var arquivo = new SignatureFile();
        arquivo.url = getUrlDownload()+ embaralhar(cdg_hash);
        
        response.prescription.signatureFiles.Add(arquivo);
        
        return response;

    }

    private string DecodeToken(string token)
    {
        return _utilService.Desembaralhar(token);
    }

    private string getUrlDownload()
    {
        // Reads only appsettings.json from the output directory, on every call. The injected
        // configuration, including environment files and variables, is not consulted here.
        IConfigurationRoot configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
            .Build();
        
        var urldownload = configuration["UrlDownload"];
        
        if (!string.IsNullOrEmpty(urldownload)) {
            return urldownload + "/api/download/";
        }
        
        return _httpContextAccessor.HttpContext.Request.Scheme + "://" +
            _httpContextAccessor.HttpContext.Request.Host.ToString() +
            (_httpContextAccessor.HttpContext.Request.PathBase.Value.Trim().Length > 0 ? (string)_httpContextAccessor.HttpContext.Request.PathBase : "") + "/api/download/";

    }

    private string embaralhar(string chave)
    {
        return _utilService.EmbaralharPlus(chave);
    }
    
}
