using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DeltaSquad.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 for the client's Api: it answers with whatever a test sets and
/// keeps the last request. The module initializer points Api.BASE at it and ApplicationData at a
/// temp folder before Api or Session is first touched.
/// </summary>
static class TestServer
{
    public static int Port { get; private set; }
    public static int Status = 200;
    public static string Answer = "{\"code\":200,\"msg\":\"ok\",\"data\":null}";
    public static string Method = "", Path = "", Authorization = "", ContentType = "", Body = "";

    [ModuleInitializer]
    internal static void Init()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("DELTASQUAD_API", $"http://127.0.0.1:{Port}");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("deltasquad-tests").FullName);

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                Method = ctx.Request.HttpMethod;
                Path = ctx.Request.RawUrl ?? "";
                Authorization = ctx.Request.Headers["Authorization"] ?? "";
                ContentType = ctx.Request.ContentType ?? "";
                using (var reader = new StreamReader(ctx.Request.InputStream)) Body = await reader.ReadToEndAsync();
                var bytes = System.Text.Encoding.UTF8.GetBytes(Answer);
                ctx.Response.StatusCode = Status;
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    /// <summary>The next answers: an HTTP status and a body.</summary>
    public static void Answers(string body, int status = 200) => (Answer, Status) = (body, status);
}
