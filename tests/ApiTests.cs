using System.Net;
using System.Text;
using System.Text.Json;
using BribeMex.Dados;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Tests;

// A API como Program.cs a monta, no banco qrcode do PostgreSQL (Conexao SAP_SmartConnection);
// os documentos de teste são da série 900.
public class ApiTests
{
    private static readonly WebApplicationFactory<Program> Api = new WebApplicationFactory<Program>()
        .WithWebHostBuilder(builder => builder.UseSetting("ValidarUrl", "S").UseSetting("HabilitaLog", "S"));

    private static readonly Smart Banco = new Smart("qrcode", "qrcode", "qrcode", "qrcode", "ODBC", "qrcode");
    private readonly HttpClient _client;

    public ApiTests()
    {
        foreach (var tabela in new[] { "pex", "apm", "rcl" })
            Banco.Execute("delete from " + tabela + " where " + tabela + "_cdg_serie = 900");
        Banco.Execute("delete from cdg where cdg_serie = 900");
        _client = Api.CreateClient();
        // no TestServer não há IP remoto: o filtro o lê de X-Forwarded-For, e então lê o Referer
        _client.DefaultRequestHeaders.Add("X-Forwarded-For", "127.0.0.1");
        _client.DefaultRequestHeaders.Add("Referer", "https://validar.iti.gov.br/");
    }

    private static string Base64(string valor) => Convert.ToBase64String(Encoding.UTF8.GetBytes(valor));

    private static string Pkcs7(string corpo) => "-----BEGIN PKCS7-----\n" + Base64(corpo) + "\n-----END PKCS7-----";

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

        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync("api/qrcode/" + Base64("900.1"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync("api/qrcode/" + Base64("900.1") + "?_secretCode=4321")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("api/qrcode/" + Base64("900.99") + "?_secretCode=1234")).StatusCode);
    }

    [Fact]
    public async Task Download_DocumentoDeOutroBanco_LidoPeloCaxComSmart()
    {
        var cax = new Smart("qrcode_cax", "qrcode", "qrcode", "qrcode_cax", "ODBC", "qrcode_cax");
        cax.Execute("delete from cdg where cdg_serie = 900");
        Documento(cax, 5, Pkcs7("laudo no cax"));
        Banco.Execute("delete from cax where cax_id = 900");
        Banco.Execute("insert into cax values (900, 'qrcode_cax', 'qrcode_cax', 'qrcode', 'qrcode', '', 'ODBC')");
        Documento(Banco, 5, "", "900");

        var download = await Baixa("900.5");

        Assert.Equal(Encoding.UTF8.GetBytes("laudo no cax"), await download.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Download_LinkExpirado_400ComAMensagem()
    {
        var chave = Base64("12345678" + Base64("900.1") + "202001010000");

        var download = await _client.GetAsync("api/download/" + chave);

        Assert.Equal(HttpStatusCode.BadRequest, download.StatusCode);
        Assert.Equal("Tempo de válidade do link expirou!", await download.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Filtro_NosDoisEndpoints_DeixaPassarEGravaOIpRemotoNoLog()
    {
        foreach (var log in Directory.GetFiles(AppContext.BaseDirectory, "*.log"))
            File.Delete(log);
        Documento(Banco, 1, Pkcs7("laudo"));

        Assert.Equal(HttpStatusCode.OK, (await Baixa("900.1")).StatusCode);

        // uma linha da consulta e uma do download
        var linhas = Directory.GetFiles(AppContext.BaseDirectory, "*.log").SelectMany(File.ReadAllLines);
        Assert.Equal(2, linhas.Count(linha => linha.EndsWith("remoteIp: 127.0.0.1")));
    }

    [Fact]
    public async Task Swagger_ListaOsDoisEndpoints()
    {
        var swagger = await _client.GetStringAsync("swagger/v1/swagger.json");

        Assert.Contains("\"/api/qrcode/{dados}\"", swagger);
        Assert.Contains("\"/api/download/{chave}\"", swagger);
    }
}
