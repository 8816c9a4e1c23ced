/*
 * Starts the web API. It registers UrlService, DownloadService and UtilService per request, along
 * with the HTTP context accessor that UrlService needs, the controllers and a Swagger document. It
 * then builds the pipeline with CORS, Swagger UI, HTTPS redirection, authorization and controller
 * routing, in that order. The client check filter is a scoped service made by a factory that
 * passes it the configuration, the DominiosPermitidos and ValidarUrl values read once at startup,
 * and a typed logger.
 */
using API.Laudo.Assinado.QRCode.Filter;
using API.Laudo.Assinado.QRCode.Services;


class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddScoped<UrlService>();
        builder.Services.AddScoped<DownloadService>();
        builder.Services.AddScoped<UtilService>();
        // One accessor serves all requests, returning the context of the request in progress each
        // time it is used.
        builder.Services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
        builder.Services.AddControllers();
        builder.Services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo
            {
                Title = "Api Laudo Assinado QRCode",
                Version = "v1",
                Description = "",
                Contact = new Microsoft.OpenApi.Models.OpenApiContact
                {
                    Name = "Velvibex",
                    Url = new Uri("https://www.velvibex.example/")
                },
            });
        });

        ConfigurationManager configuration = builder.Configuration;
        // These values are read once at startup, so changes to them reach the filter only after a
        // restart. HabilitaLog, by contrast, is read on each request.
        string dominiosPermitidos = configuration.GetSection("DominiosPermitidos").Value;
        string validarUrl = configuration.GetSection("ValidarUrl").Value;

        // A factory is needed because the constructor takes plain strings, which the container
        // cannot supply.
        builder.Services.AddScoped<ClientIpCheckActionFilter>(container =>
        {
            var loggerFactory = container.GetRequiredService<ILoggerFactory>();
            var logger = loggerFactory.CreateLogger<ClientIpCheckActionFilter>();

            return new ClientIpCheckActionFilter(configuration, dominiosPermitidos, logger, validarUrl);
        });
        builder.Services.AddCors();
        var app = builder.Build();
        
        // Both branches allow any origin, header and method. The "S" branch also enables
        // wildcard-subdomain origin matching.
        if((validarUrl != null)&&(validarUrl.Equals("S")))
            app.UseCors(c => { 
            c.SetIsOriginAllowedToAllowWildcardSubdomains();
            c.AllowAnyHeader();
            c.AllowAnyMethod();
            c.AllowAnyOrigin();
        });
        else
            app.UseCors(c => { c.AllowAnyHeader(); c.AllowAnyMethod(); c.AllowAnyOrigin();
        });

        app.UseSwagger().UseSwaggerUI(c =>
        {
            // The path is relative to the UI page, so it resolves under whatever path base the app
            // is hosted at.
            c.SwaggerEndpoint("../swagger/v1/swagger.json", "Api Laudo Assinado QRCode");
        });

        app.UseHttpsRedirection();
         
        app.UseAuthorization();

        app.MapControllers();

        app.Run();

    }
}
