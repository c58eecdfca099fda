// Shared part of the HTTP stand-ins under stubs/: an HttpListener on 127.0.0.1 that hands each
// request to the stand-in's Handle, one at a time.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Stubs;

public abstract class HttpStub : IDisposable
{
    private readonly HttpListener listener = new();

    protected HttpStub(int port)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Serve();
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { await Handle(context.Request, context.Response); }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                await Write(context.Response, ex.Message, "text/plain");
            }
            context.Response.Close();
        }
    }

    protected abstract Task Handle(HttpListenerRequest request, HttpListenerResponse response);

    /// <summary>The form body of a POST, or the query of a GET.</summary>
    protected static async Task<NameValueCollection> Form(HttpListenerRequest request) => request.HasEntityBody
        ? HttpUtility.ParseQueryString(await new StreamReader(request.InputStream).ReadToEndAsync())
        : request.QueryString;

    protected static Task Json(HttpListenerResponse response, object body) =>
        Write(response, JsonSerializer.Serialize(body), "application/json");

    protected static async Task Write(HttpListenerResponse response, string body, string contentType) =>
        await Write(response, Encoding.UTF8.GetBytes(body), contentType);

    protected static async Task Write(HttpListenerResponse response, byte[] body, string contentType)
    {
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    public void Dispose() => listener.Close();
}
