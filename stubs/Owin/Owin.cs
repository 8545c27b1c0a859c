// Stand-in for OWIN self-hosting (Owin, Microsoft.Owin, Microsoft.Owin.Hosting, System.Web.Http.Owin):
// WebApp.Start serves HTTP with HttpListener, runs the app's middleware and hands each request on
// to System.Web.Http's HttpServer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler);
    }

    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// In this stub UseWebApi only stores the HttpServer, and that server runs after every
        /// middleware added with Use, whatever the registration order. In Katana, Web API takes its
        /// place in the pipeline at the point where UseWebApi is called.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            ((Microsoft.Owin.Hosting.WebApp)app).Server = new HttpServer(configuration);
            return app;
        }
    }
}

namespace Microsoft.Owin
{
    public interface IOwinResponse
    {
        /// <summary>
        /// In this stub the headers are a string-to-string dictionary. Microsoft.Owin's
        /// IOwinResponse.Headers is an IHeaderDictionary whose values are string arrays.
        /// </summary>
        IDictionary<string, string> Headers { get; }
    }

    public interface IOwinContext
    {
        IOwinResponse Response { get; }
    }
}

namespace Microsoft.Owin.Hosting
{
    public sealed class WebApp : global::Owin.IAppBuilder, IDisposable
    {
        private readonly List<Func<IOwinContext, Func<Task>, Task>> _middleware = new List<Func<IOwinContext, Func<Task>, Task>>();
        private readonly HttpListener _listener = new HttpListener();
        internal HttpServer Server;

        private WebApp() { }

        public static IDisposable Start<TStartup>(string url)
        {
            var app = new WebApp();
            var startup = Activator.CreateInstance(typeof(TStartup), true);
            typeof(TStartup).GetMethod("Configuration").Invoke(startup, new object[] { app });
            app._listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            app._listener.Start();
            Task.Run(app.Listen);
            return app;
        }

        public global::Owin.IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler)
        {
            _middleware.Add(handler);
            return this;
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private sealed class Context : IOwinContext, IOwinResponse
        {
            public IOwinResponse Response => this;
            public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        }

        private async Task Handle(HttpListenerContext listenerContext)
        {
            var context = new Context();
            var index = 0;
            Func<Task> next = null;
            next = () => index < _middleware.Count ? _middleware[index++](context, next) : Forward(listenerContext, context);
            try
            {
                await next();
            }
            catch (Exception)
            {
                listenerContext.Response.StatusCode = 500;
            }
            listenerContext.Response.Close();
        }

        private async Task Forward(HttpListenerContext listenerContext, Context context)
        {
            var request = listenerContext.Request;
            var message = new HttpRequestMessage(new HttpMethod(request.HttpMethod), request.Url);
            if (request.HasEntityBody)
                message.Content = new StreamContent(request.InputStream);
            foreach (var name in request.Headers.AllKeys)
                if (!message.Headers.TryAddWithoutValidation(name, request.Headers.GetValues(name)))
                    message.Content?.Headers.TryAddWithoutValidation(name, request.Headers.GetValues(name));

            var response = await new HttpMessageInvoker(Server).SendAsync(message, CancellationToken.None);
            var output = listenerContext.Response;
            output.StatusCode = (int)response.StatusCode;
            foreach (var header in context.Headers)
                output.Headers[header.Key] = header.Value;
            foreach (var header in response.Headers.Concat(response.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
                if (header.Key != "Content-Length")
                    output.Headers[header.Key] = string.Join(",", header.Value);
            if (response.Content != null)
            {
                var body = await response.Content.ReadAsByteArrayAsync();
                output.ContentLength64 = body.Length;
                await output.OutputStream.WriteAsync(body, 0, body.Length);
            }
        }

        public void Dispose()
        {
            _listener.Close();
            Server?.Dispose();
        }
    }
}
