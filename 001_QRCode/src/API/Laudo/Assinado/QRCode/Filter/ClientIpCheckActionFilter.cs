/*
 * Action filter that, when the ValidarUrl value it is given is "S", decides before an action runs
 * whether the caller may proceed; with any other value every request goes straight through. It
 * works out the client address, trusting X-Forwarded-For only from a loopback proxy, and logs that
 * address and a reverse-DNS host name through UtilService.LogArquivo, gated by the HabilitaLog
 * setting. A request passes if its Referer starts with the validar.iti prefix, if the safelist
 * starts with "*", or if its address equals a safelist entry. Anything else gets a 403 and a
 * warning on the injected ILogger, and the action does not run.
 */
using API.Laudo.Assinado.QRCode.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System.Net;

namespace API.Laudo.Assinado.QRCode.Filter
{
    public class ClientIpCheckActionFilter : ActionFilterAttribute
    {
        
        private readonly ILogger _logger;
        /// <summary>
        /// Semicolon-separated list from the DominiosPermitidos setting (see Program). A first
        /// entry of "*" turns the address check off.
        /// </summary>
        private readonly string _safelist;

        private readonly ConfigurationManager _configuration;

        /// <summary>
        /// Only the exact value "S" enables the check. Any other value skips to the base
        /// implementation.
        /// </summary>
        private readonly string _validarUrl;

        public ClientIpCheckActionFilter(ConfigurationManager configuration, string safelist, ILogger logger, string validarUrl)
        {
            _safelist = safelist;
            _logger = logger;
            _configuration = configuration;
            _validarUrl = validarUrl;
        }
        
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // HabilitaLog must be "S" for any of the LogArquivo calls below to write.
            var habLog = _configuration.GetSection("HabilitaLog").Value;

            var hostName = "";
            var referrer = "";

            var utilService = new UtilService();

            if (_validarUrl.Equals("S"))

            {
                var remoteIp = context.HttpContext.Connection.RemoteIpAddress;
                // Só um proxy local informa o IP do cliente: o último da lista, o que o proxy acrescentou
                if (context.HttpContext.Request.Headers.ContainsKey("X-Forwarded-For") && IPAddress.IsLoopback(remoteIp))
                {
                    // If the last header entry is not a valid address, IPAddress.Parse throws and
                    // the request fails.
                    remoteIp = IPAddress.Parse(context.HttpContext.Request.Headers["X-Forwarded-For"].ToString().Split(',').Last().Trim());
                    // Referer is captured only in this branch. A client connected directly
                    // therefore never reaches the Referer bypass below.
                    referrer = context.HttpContext.Request.Headers["Referer"].ToString();
                    utilService.LogArquivo(habLog, "", "", "referer: " + referrer);
                }
                
                utilService.LogArquivo(habLog, "", "", "remoteIp: " + remoteIp.ToString());
                
                try
                {
                    // Reverse lookup. The host name is only logged here. A failed lookup leaves it
                    // empty and does not reject the request.
                    var hostEntry = System.Net.Dns.GetHostEntry(remoteIp.ToString());
                    hostName = hostEntry.HostName;
                    utilService.LogArquivo(habLog, "", "", "hostname: " + hostName);
                }
                catch (Exception)
                {
                    utilService.LogArquivo(habLog, "", "", "Não foi possível buscar informações de HOST do DNS, validando cabeçalho e ip... ");
                }



                var _IpAddressList = _safelist.Split(';');
                var isNotAllowed = false;
                // A Referer with this prefix admits the request with no address check. It also
                // skips the "Validação OK" log line.
                if ((referrer != null) && (referrer.StartsWith("https://validar.iti")))
                {
                    isNotAllowed = false;
                }
                else
                {
                    // Only the first entry is tested for "*". "*;x" allows everyone, while "x;*"
                    // does not.
                    if (!_IpAddressList.FirstOrDefault().Equals("*"))
                    {
                        isNotAllowed = true;
                        // An IPv4-mapped IPv6 address is converted to plain IPv4 so that it can
                        // equal an IPv4 safelist entry.
                        if (remoteIp.IsIPv4MappedToIPv6)
                        {
                            remoteIp = remoteIp.MapToIPv4();
                        }
                        foreach (var _ipAddress in _IpAddressList)
                        {
                            try
                            {
                                // Entries that parse as addresses are compared by value with the
                                // client address. A match ends the loop and allows the request.
                                var ip = IPAddress.Parse(_ipAddress);
                                if (ip.Equals(remoteIp))
                                {
                                    isNotAllowed = false;
                                    break;
                                }
                                if (ip.Equals(hostName))
                                {
                                    isNotAllowed = false;
                                    break;
                                }

                            }
                            catch (Exception)
                            {
                                if (_ipAddress.Equals(remoteIp))
                                {
                                    isNotAllowed = false;
                                    break;
                                }
                                if (_ipAddress.Equals(hostName))
                                {
                                    isNotAllowed = false;

                                    break;
                                }
                            }

                        }
                    }



                    if (isNotAllowed)
                    {
                        _logger.LogWarning("Forbidden Request from IP: {RemoteIp}", remoteIp);
                        // Setting Result short-circuits the pipeline so the action never runs. The
                        // return also skips the base call.
                        context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
                        return;
                    }
                    else
                    {
                        utilService.LogArquivo(habLog, "", "", "Validação OK ");
                    }
                }
            }

            
            

            base.OnActionExecuting(context);
        }

    }
}
