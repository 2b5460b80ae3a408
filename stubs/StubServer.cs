// A stand-in for the music service's server, which is the licence server too; it is not that
// server. It serves a content folder as plain files (devices/<id>/serverSettings.json and so on are
// real files on disk) and refuses every activation.
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VeltaBex.Stub
{
    public static class StubServer
    {
        /// <summary>
        /// dotnet run --project stubs -- CONTENT_FOLDER [URL]; the URL is App.config's ServerUrl.
        /// </summary>
        public static void Main(string[] args)
        {
            Start(args[0], args.Length > 1 ? args[1] : "http://localhost:5080/").WaitForShutdown();
        }

        public static WebApplication Start(string contentFolder, string url)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.ClearProviders();
            WebApplication app = builder.Build();
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(contentFolder)),
                ServeUnknownFileTypes = true
            });
            app.MapPost("/api/activate", () => Results.Json(
                new { Success = false, Message = "This server activates no device." }, statusCode: 403));
            app.Start();
            return app;
        }
    }
}
