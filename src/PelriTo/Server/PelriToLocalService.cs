/*
 * Hosts a Kestrel server bound to the loopback address on the configured port, and builds
 * dashboard snapshots from the repository. Every request goes through HandleAsync. The
 * PelriToAccessPolicy check runs first. A GET to /health gets the health probe as JSON, and
 * anything else passes to the next middleware. In all cases a timeline item with the method, path
 * and status is posted to the repository's telemetry. StartAsync and StopAsync own the host,
 * IsRunning reflects whether a started host is held, and BuildSnapshotAsync reports "stopped" when
 * none is.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PelriTo.Server.Models;
using PelriTo.Server.Services;

namespace PelriTo.Server;

/// <summary>
/// PelriTo's local HTTP service on 127.0.0.1: every request passes the access gate and is recorded as activity.
/// This version serves <c>/health</c>; MCP requests pass the gate and then get the host's 404.
/// </summary>
internal sealed class PelriToLocalService
{
    /// <summary>
    /// Web defaults write camelCase property names in the /health JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly AppPaths _paths;
    private IWebHost? _host;

    internal PelriToLocalService(AppPaths paths, PelriToRepository repository, ILoggerFactory loggerFactory)
    {
        _paths = paths;
        Repository = repository;
        // Resolved once here, so the service keeps this port even if the config changes later.
        Port = paths.ResolvePort();
        MoSl = new MoSlDatabase(paths, loggerFactory.CreateLogger<MoSlDatabase>());
    }

    internal int Port { get; }

    internal PelriToRepository Repository { get; }

    internal MoSlDatabase MoSl { get; }

    internal bool IsRunning => _host is not null;

    internal async Task StartAsync()
    {
        IWebHost host = new WebHostBuilder()
            .UseKestrel(options => options.Listen(IPAddress.Loopback, Port))
            .ConfigureServices(services =>
            {
                services.AddSingleton(_paths);
                services.AddHttpContextAccessor();
                services.AddSingleton<PelriToAccessPolicy>();
            })
            .Configure(app => app.Use(HandleAsync))
            .Build();
        try
        {
            await host.StartAsync();
        }
        catch
        {
            // A host that failed to start is disposed and never stored, so IsRunning stays false
            // and the original exception reaches the caller.
            host.Dispose();
            throw;
        }

        _host = host;
    }

    internal async Task StopAsync()
    {
        if (_host is null)
        {
            return;
        }

        await _host.StopAsync();
        _host.Dispose();
        _host = null;
    }

    internal async Task<DashboardSnapshot> BuildSnapshotAsync()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string state = IsRunning ? (await PelriToHealth.ProbeAsync(MoSl, Repository)).Status : "stopped";
        // The timeline takes the newest TimelineLength events. Activity times go back 7 × 86400
        // seconds, the span of the Week range the builder buckets.
        return DashboardSnapshotBuilder.Build(
            state,
            Port,
            Repository.QueryDashboardEvents(now, DashboardSnapshotBuilder.TimelineLength),
            Repository.QueryActivityTimes(now - 7 * 86400),
            now);
    }

    private async Task HandleAsync(HttpContext context, Func<Task> next)
    {
        // Path and method are read before the gate and the rest of the pipeline run, so the
        // activity record describes the request as it arrived.
        PathString arrived = context.Request.Path;
        string method = context.Request.Method;
        try
        {
            // The gate signals refusal by throwing UnauthorizedAccessException, which becomes a
            // bare 401 below; the /health branch is only reached once it passes.
            context.RequestServices.GetRequiredService<PelriToAccessPolicy>().Select(context);
            if (HttpMethods.IsGet(method) && context.Request.Path == "/health")
            {
                DashboardHealth health = await PelriToHealth.ProbeAsync(MoSl, Repository);
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(health, JsonOptions));
            }
            else
            {
                await next();
            }
        }
        catch (UnauthorizedAccessException)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        }
        finally
        {
            // Posted in finally, so denied requests, /health calls and requests handled further
            // down are all recorded. The source is MCP for /mcp paths and HTTP otherwise. The
            // detail is the status code as it stands when this handler leaves.
            Repository.Telemetry.TryPost(new DashboardTimelineItem(
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                LocalAuthenticationPolicy.IsMcpTransportPath(arrived) ? DashboardSnapshotBuilder.McpChannel : DashboardSnapshotBuilder.HttpChannel,
                method + " " + PelriToAccessPolicy.SafePath(arrived),
                context.Response.StatusCode.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
