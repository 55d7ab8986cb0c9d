// Stand-in for the Coravel.Mailer package's mailer: it renders the mailable's Razor view and
// appends the finished message (to, from, subject, body) to the mail log file named in the
// settings under Coravel:Mail:LogFile, instead of sending it.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;

namespace Coravel.Mailer.Mail.Interfaces
{
    /// <summary>
    /// This stub's IMailer declares only SendAsync for a mailable, while the package's interface
    /// also declares RenderAsync.
    /// </summary>
    public interface IMailer
    {
        Task SendAsync<T>(Mailable<T> mailable);
    }

    public class LogMailer : IMailer
    {
        private static readonly object FileLock = new object();
        private readonly IRazorViewEngine _viewEngine;
        private readonly ITempDataProvider _tempDataProvider;
        private readonly IServiceProvider _services;
        private readonly string _logFile;

        public LogMailer(IRazorViewEngine viewEngine, ITempDataProvider tempDataProvider, IServiceProvider services, IConfiguration configuration)
        {
            _viewEngine = viewEngine;
            _tempDataProvider = tempDataProvider;
            _services = services;
            _logFile = configuration.GetSection("Coravel:Mail")["LogFile"] ?? "mail.log";
        }

        public async Task SendAsync<T>(Mailable<T> mailable)
        {
            mailable.Build();
            string body = await RenderAsync(mailable.ViewPath, mailable.ViewModel);
            string message = $"To: {mailable.ToRecipient}\nFrom: {mailable.FromRecipient}\nSubject: {mailable.SubjectText}\nDate: {DateTime.UtcNow:R}\n\n{body}\n----\n";
            lock (FileLock)
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(_logFile));
                Directory.CreateDirectory(dir);
                File.AppendAllText(_logFile, message);
            }
        }

        private async Task<string> RenderAsync<T>(string viewPath, T model)
        {
            var httpContext = new DefaultHttpContext { RequestServices = _services };
            var actionContext = new ActionContext(httpContext, new RouteData(), new ActionDescriptor());
            var viewResult = _viewEngine.GetView(null, viewPath, false);
            if (!viewResult.Success)
            {
                throw new InvalidOperationException($"Mail view {viewPath} not found");
            }
            using (var writer = new StringWriter())
            {
                var viewData = new ViewDataDictionary<T>(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model };
                var viewContext = new ViewContext(actionContext, viewResult.View, viewData, new TempDataDictionary(httpContext, _tempDataProvider), writer, new HtmlHelperOptions());
                await viewResult.View.RenderAsync(viewContext);
                return writer.ToString();
            }
        }
    }
}
