// Replacement for Microsoft.AspNet.WebApi.SelfHost, which no package registry here serves. Only the
// members this program calls: HttpSelfHostConfiguration(baseAddress) and HttpSelfHostServer with
// OpenAsync/CloseAsync, bridging System.Net.HttpListener to Web API's HttpServer.
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;

namespace System.Web.Http.SelfHost
{
    public class HttpSelfHostConfiguration : HttpConfiguration
    {
        public HttpSelfHostConfiguration(string baseAddress)
        {
            BaseAddress = new Uri(baseAddress, UriKind.Absolute);
            // Under Mono the loaded assemblies' WPF types cannot be loaded; controller discovery
            // passes over a type that fails to load instead of failing as a whole.
            Services.Replace(typeof(IHttpControllerTypeResolver), new DefaultHttpControllerTypeResolver(IsControllerType));
        }

        private static bool IsControllerType(Type type)
        {
            try
            {
                return type != null && type.IsClass && type.IsVisible && !type.IsAbstract
                    && typeof(IHttpController).IsAssignableFrom(type) && type.Name.EndsWith("Controller", StringComparison.OrdinalIgnoreCase);
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        public Uri BaseAddress { get; }
    }

    public class HttpSelfHostServer : HttpServer
    {
        private readonly HttpListener listener = new HttpListener();

        public HttpSelfHostServer(HttpSelfHostConfiguration configuration) : base(configuration)
        {
            string prefix = configuration.BaseAddress.GetLeftPart(UriPartial.Path);
            listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
        }

        public Task OpenAsync()
        {
            Configuration.EnsureInitialized();
            listener.Start();
            Task.Run(Listen);
            return Task.FromResult(0);
        }

        public Task CloseAsync()
        {
            listener.Close();
            return Task.FromResult(0);
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var ignored = Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            try
            {
                // Only the method, URL, body and Content-Type are carried over, and on the way
                // back only status, Content-Type and body are copied; the Web API self-host passes
                // the other request and response headers through as well.
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                if (context.Request.HasEntityBody)
                {
                    request.Content = new StreamContent(context.Request.InputStream);
                    if (context.Request.ContentType != null)
                    {
                        request.Content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType);
                    }
                }
                using (var invoker = new HttpMessageInvoker(this, false))
                using (var response = await invoker.SendAsync(request, CancellationToken.None))
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    if (response.Content != null)
                    {
                        context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
                        byte[] body = await response.Content.ReadAsByteArrayAsync();
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                }
            }
            catch (Exception)
            {
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }
    }
}
