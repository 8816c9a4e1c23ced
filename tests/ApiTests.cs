/*
 * Integration tests that start the real API through WebApplicationFactory on the test database and
 * drive both endpoints. The QR code query must return a link, the link must download the signed
 * content, and failures must map to 401, 404, 403 or 400. Each test first clears the series 900
 * rows. A startup filter supplies the remote IP, which is how the IP filter and its log are
 * exercised.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using API.Laudo.Assinado.QRCode.Services;
using BribeMex.Dados;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests;

// A API como Program.cs a monta, no banco qrcode do PostgreSQL (Conexao SAP_SmartConnection);
// os documentos de teste são da série 900.
public class ApiTests
{
    private static readonly WebApplicationFactory<Program> Api = Fabrica("127.0.0.1");

    /// <summary>
    /// Each call builds a separate host; the filter test builds two with a restricted list and
    /// disposes them with using.
    /// </summary>
    private static WebApplicationFactory<Program> Fabrica(string ipConexao, string permitidos = "*") => new WebApplicationFactory<Program>()
        .WithWebHostBuilder(builder => builder.UseSetting("ValidarUrl", "S").UseSetting("HabilitaLog", "S").UseSetting("DominiosPermitidos", permitidos)
            .ConfigureServices(services => services.AddSingleton<IStartupFilter>(new Conexao(IPAddress.Parse(ipConexao)))));

    // no TestServer não há IP remoto: a conexão vem do IP que o teste dá
    private class Conexao(IPAddress ip) : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            // Added before next(app), so it runs ahead of the app's own pipeline and the IP is set
            // before the filter reads it.
            app.Use((context, proximo) => { context.Connection.RemoteIpAddress = ip; return proximo(context); });
            next(app);
        };
    }

    /// <summary>
    /// Static, so every test instance reuses the same Smart on the qrcode DSN.
    /// </summary>
    private static readonly Smart Banco = new Smart("qrcode", "qrcode", "qrcode", "qrcode", "ODBC", "qrcode");
    private readonly HttpClient _client;

    public ApiTests()
    {
        // xUnit creates a new instance for each test, so this cleanup runs before every test: the
        // pex, apm and rcl rows of series 900 go first, then the documents.
        foreach (var tabela in new[] { "pex", "apm", "rcl" })
            Banco.Execute("delete from " + tabela + " where " + tabela + "_cdg_serie = 900");
        Banco.Execute("delete from cdg where cdg_serie = 900");
        _client = Api.CreateClient();
    }

    private static string Base64(string valor) => Convert.ToBase64String(Encoding.UTF8.GetBytes(valor));

    /// <summary>
    /// Wraps base64 text in PKCS7 armor; the download tests expect back the bytes of the inner text
    /// alone.
    /// </summary>
    private static string Pkcs7(string corpo) => "-----BEGIN PKCS7-----\n" + Base64(corpo) + "\n-----END PKCS7-----";

    /// <summary>
    /// cdg_pac_reg is '1234', the same value the requests pass as _secretCode. caxId is inserted as
    /// raw SQL, so the default "null" leaves the document with no cax link.
    /// </summary>
    private static void Documento(Smart banco, int num, string texto, string caxId = "null") =>
        banco.Execute("insert into cdg (cdg_serie, cdg_num, cdg_pac_reg, cdg_texto, cdg_formato, cdg_titulo, cdg_cax_id) values (900, " + num + ", '1234', '" + texto + "', 'p7s', 'Laudo', " + caxId + ")");

    private async Task<HttpResponseMessage> Baixa(string token)
    {
        var consulta = await _client.GetAsync("api/qrcode/" + Base64(token) + "?_secretCode=1234");
        Assert.Equal(HttpStatusCode.OK, consulta.StatusCode);
        var resposta = JsonDocument.Parse(await consulta.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("1.0.0", resposta.GetProperty("version").GetString());
        var url = resposta.GetProperty("prescription").GetProperty("signatureFiles")[0].GetProperty("url").GetString();
        Assert.StartsWith("http://localhost/api/download/", url);
        return await _client.GetAsync(url);
    }

    /// <summary>
    /// Four token forms: a dotted series.number, and three # forms that each need a row in pex, apm
    /// or rcl ending with series 900 and the document number.
    /// </summary>
    [Theory]
    [InlineData("900.1", 1, null)]
    [InlineData("PEX#9001#2026-01-02 10:30:00", 2, "insert into pex values (9001, '2026-01-02 10:30:00', 900, 2)")]
    [InlineData("PSC#9001#3#4", 3, "insert into apm values (9001, 3, 4, 900, 3)")]
    [InlineData("9001#EX#HB#2026-01-02 10:30:00", 4, "insert into rcl values (9001, 'EX', 'HB', '2026-01-02 10:30:00', 900, 4)")]
    public async Task Consulta_PelasQuatroFormasDoToken_DaOLinkQueBaixaOPkcs7(string token, int num, string? vinculo)
    {
        Documento(Banco, num, Pkcs7("laudo " + num));
        if (vinculo != null)
            Banco.Execute(vinculo);

        var download = await Baixa(token);

        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.EndsWith(".p7s", download.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal(Encoding.UTF8.GetBytes("laudo " + num), await download.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Consulta_SemCodigoOuCodigoErrado401_DocumentoInexistente404()
    {
        Documento(Banco, 1, Pkcs7("laudo"));

        // A missing code and a wrong code both give 401. 900.99 has no document, and the PEX token
        // has no pex row after the constructor's cleanup, so both give 404.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync("api/qrcode/" + Base64("900.1"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync("api/qrcode/" + Base64("900.1") + "?_secretCode=4321")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("api/qrcode/" + Base64("900.99") + "?_secretCode=1234")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("api/qrcode/" + Base64("PEX#9001#2026-01-02 10:30:00") + "?_secretCode=1234")).StatusCode);
    }

    [Fact]
    public async Task Download_DocumentoDeOutroBanco_LidoPeloCaxComSmart()
    {
        var cax = new Smart("qrcode_cax", "qrcode", "qrcode", "qrcode_cax", "ODBC", "qrcode_cax");
        cax.Execute("delete from cdg where cdg_serie = 900");
        // The content lives in the second database. The main cdg row keeps empty text and points
        // at cax 900, whose row holds that database's connection data.
        Documento(cax, 5, Pkcs7("laudo no cax"));
        Banco.Execute("delete from cax where cax_id = 900");
        Banco.Execute("insert into cax values (900, 'qrcode_cax', 'qrcode_cax', 'qrcode', 'qrcode', '', 'ODBC')");
        Documento(Banco, 5, "", "900");

        var download = await Baixa("900.5");

        Assert.Equal(Encoding.UTF8.GetBytes("laudo no cax"), await download.Content.ReadAsByteArrayAsync());
    }

    // inotify do processo (Linux): cada watcher de arquivo soma os seus; um fd fechado no caminho conta 0
    private static int Watches() => Directory.GetFiles("/proc/self/fdinfo").Sum(fd =>
    {
        // Only lines starting "inotify wd" count, one per watch, so any other descriptor adds 0.
        try { return File.ReadLines(fd).Count(linha => linha.StartsWith("inotify wd")); }
        catch (IOException) { return 0; }
    });

    [Fact]
    public async Task Consulta_Repetida_NaoAcumulaWatchersDoAppsettings()
    {
        Documento(Banco, 1, Pkcs7("laudo"));
        // One request before counting, so any watchers created once on first use are already in
        // the baseline.
        await _client.GetAsync("api/qrcode/" + Base64("900.1") + "?_secretCode=1234");
        var antes = Watches();

        for (var i = 0; i < 3; i++)
            Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("api/qrcode/" + Base64("900.1") + "?_secretCode=1234")).StatusCode);

        Assert.Equal(antes, Watches());
    }

    [Fact]
    public async Task Download_DocumentoInexistenteNoBancoOuNoCax_404()
    {
        Banco.Execute("delete from cax where cax_id = 900");
        Banco.Execute("insert into cax values (900, 'qrcode_cax', 'qrcode_cax', 'qrcode', 'qrcode', '', 'ODBC')");
        // Document 6 exists only as a pointer to cax 900, and the cax database has no series 900
        // document 6, so the loop covers a miss in either database.
        Documento(Banco, 6, "", "900");

        foreach (var documento in new[] { "900.99", "900.6" })
        {
            // Key built by hand from eight characters, the base64 document id and trailing digits;
            // the expired-link test uses the same layout with other trailing digits and gets a 400
            // instead.
            var download = await _client.GetAsync("api/download/" + Base64("12345678" + Base64(documento) + "209901010000"));
            Assert.Equal(HttpStatusCode.NotFound, download.StatusCode);
        }
    }

    [Fact]
    public async Task Download_LinkExpirado_400ComAMensagem()
    {
        // Differs from the 404 keys only in the trailing digits. The service throws, and the
        // controller returns the exception message as the body.
        var chave = Base64("12345678" + Base64("900.1") + "202001010000");

        var download = await _client.GetAsync("api/download/" + chave);

        Assert.Equal(HttpStatusCode.BadRequest, download.StatusCode);
        Assert.Equal("Tempo de válidade do link expirou!", await download.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Filtro_NosDoisEndpoints_DeixaPassarEGravaOIpRemotoNoLog()
    {
        // Deletes earlier logs so the count starts from zero.
        foreach (var log in Directory.GetFiles(AppContext.BaseDirectory, "*.log"))
            File.Delete(log);
        Documento(Banco, 1, Pkcs7("laudo"));

        Assert.Equal(HttpStatusCode.OK, (await Baixa("900.1")).StatusCode);

        // uma linha da consulta e uma do download
        var linhas = Directory.GetFiles(AppContext.BaseDirectory, "*.log").SelectMany(File.ReadAllLines);
        // Matching the loopback address shows that the filter logs the IP set by the startup
        // filter.
        Assert.Equal(2, linhas.Count(linha => linha.EndsWith("remoteIp: 127.0.0.1")));
    }

    [Fact]
    public async Task Filtro_ComLista_RecusaIpForaDelaEUsaXForwardedForSoDeProxyLocal()
    {
        Documento(Banco, 1, Pkcs7("laudo"));
        using var direto = Fabrica("10.0.0.2", "10.0.0.1");
        using var proxyLocal = Fabrica("127.0.0.1", "10.0.0.1");

        async Task<HttpStatusCode> Consulta(WebApplicationFactory<Program> api, string? encaminhado)
        {
            var client = api.CreateClient();
            if (encaminhado != null)
                client.DefaultRequestHeaders.Add("X-Forwarded-For", encaminhado);
            return (await client.GetAsync("api/qrcode/" + Base64("900.1") + "?_secretCode=1234")).StatusCode;
        }

        Assert.Equal(HttpStatusCode.Forbidden, await Consulta(direto, null));
        Assert.Equal(HttpStatusCode.Forbidden, await Consulta(direto, "10.0.0.1"));
        Assert.Equal(HttpStatusCode.OK, await Consulta(proxyLocal, "10.0.0.2, 10.0.0.1"));
        Assert.Equal(HttpStatusCode.Forbidden, await Consulta(proxyLocal, "10.0.0.1, 10.0.0.2"));
    }

    [Fact]
    public void ValidaRequest_SoDominioPermitidoOuSeuSubdominio()
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["DominiosPermitidos"] = "iti.gov.br;" }).Build();
        var utilService = new UtilService(config);

        // A subdomain passes. A host that only starts with the allowed domain fails, and so does
        // an unrelated host.
        Assert.True(utilService.validaRequest("validar.iti.gov.br"));
        Assert.False(utilService.validaRequest("iti.gov.br.outro.example"));
        Assert.False(utilService.validaRequest("outro.example"));
    }

    [Fact]
    public async Task Swagger_ListaOsDoisEndpoints()
    {
        // The catch-all routes appear in the document as {dados} and {chave}, without the
        // asterisk.
        var swagger = await _client.GetStringAsync("swagger/v1/swagger.json");

        Assert.Contains("\"/api/qrcode/{dados}\"", swagger);
        Assert.Contains("\"/api/download/{chave}\"", swagger);
    }
}
