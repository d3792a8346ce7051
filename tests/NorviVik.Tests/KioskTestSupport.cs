using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using NorviVik.Models;

namespace NorviVik.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a temp folder before any kiosk code
    /// runs, so no real settings, logs or results are touched.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("kiosk-data-").FullName);
    }

    public static string BioGateFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldeRo", "BioGate");

    /// <summary>Saves server settings aimed at the test server and clears the activation.</summary>
    public static void UseServer(TestServer server, string orgPin = "4321")
    {
        new ServerConfigurationModel { BaseApiUrl = server.BaseUrl, OrganizationPin = orgPin }.SaveToFile();
        new ActivationConfigurationModel().SaveToFile();
    }
}

/// <summary>Kiosk tests share the settings files, so they run one at a time.</summary>
[CollectionDefinition("Kiosk settings", DisableParallelization = true)]
public sealed class KioskSettingsCollection
{
}

public sealed record ReceivedRequest(string Method, string Path, string Body);

public sealed record CannedResponse(int Status, string Body, string? Location = null, string ContentType = "application/json")
{
    public byte[]? Bytes { get; init; }
}

/// <summary>
/// A small HTTP server on 127.0.0.1 that answers as the clocking server would, through a handler
/// the test supplies, and records what it received.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<ReceivedRequest, CannedResponse> _handler;

    public TestServer(Func<ReceivedRequest, CannedResponse> handler)
    {
        _handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Prefixes.Add($"http://localhost:{Port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }

    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    public List<ReceivedRequest> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var request = new ReceivedRequest(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, await reader.ReadToEndAsync());
            lock (Requests)
            {
                Requests.Add(request);
            }

            CannedResponse response = _handler(request);
            context.Response.StatusCode = response.Status;
            context.Response.ContentType = response.ContentType;
            if (response.Location != null)
            {
                context.Response.RedirectLocation = response.Location;
            }

            byte[] body = response.Bytes ?? Encoding.UTF8.GetBytes(response.Body);
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public ReceivedRequest Single(string path) => Assert.Single(Requests, r => r.Path == path);

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
