/*
 * Resolves where a sync service's API lives and how to open its UI, falling back to fixed defaults
 * when fields are blank. ApiBaseFor is the root that PortFor, HostFor, OpenArgs, OpenApp and
 * IsLocal all build on, so changing its fallback order moves every one of them.
 */
using System;

namespace VallaVo.Manager;

/// <summary>Defaults and address resolution for a sync service.</summary>
public static class SyncDefaults
{
    public const string ApiBase = "http://127.0.0.1:8112";
    public const string Exe = "C:\\AirSuiteSync\\ui\\AirSuiteSync.exe";
    public const int LedgerLines = 1000;

    public static readonly TimeSpan Window = TimeSpan.FromHours(24);
    public static readonly TimeSpan AtRiskWindow = TimeSpan.FromMinutes(60);
    public static readonly TimeSpan ActiveShowWindow = TimeSpan.FromDays(21);
    public static readonly TimeSpan HungAfter = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan LedgerBackstop = TimeSpan.FromMinutes(5);

    /// <summary>The configured API base, else one built from host and port,
    /// else the loopback default.</summary>
    public static string ApiBaseFor(ServiceDef svc)
    {
        if (!string.IsNullOrWhiteSpace(svc.ApiBase))
            return svc.ApiBase.Trim().TrimEnd('/');
        if (svc.Port > 0)
            return $"http://{(string.IsNullOrWhiteSpace(svc.Host) ? "127.0.0.1" : svc.Host.Trim())}:{svc.Port}";
        return ApiBase;
    }

    /// <summary>
    /// Falls back to the configured port only when the resolved base is not an absolute URI; the
    /// default base yields 8112.
    /// </summary>
    public static int PortFor(ServiceDef svc) =>
        Uri.TryCreate(ApiBaseFor(svc), UriKind.Absolute, out var uri) ? uri.Port : svc.Port;

    /// <summary>The remote host, or null for a loopback or unparsable base.</summary>
    public static string? HostFor(ServiceDef svc) =>
        Uri.TryCreate(ApiBaseFor(svc), UriKind.Absolute, out var uri) && !uri.IsLoopback
            ? uri.Host
            : null;

    public static string ExeFor(ServiceDef svc) =>
        string.IsNullOrWhiteSpace(svc.Exe) ? Exe : svc.Exe.Trim();

    public static string OpenArgs(ServiceDef svc) => "--api \"" + ApiBaseFor(svc) + "\"";

    public static AppDef OpenApp(ServiceDef svc) =>
        new AppDef { Name = svc.Name, Exe = ExeFor(svc), Args = OpenArgs(svc) };

    /// <summary>
    /// A configured Host makes the service non-local even when it names the loopback, because the
    /// Host check comes first.
    /// </summary>
    public static bool IsLocal(ServiceDef svc) =>
        string.IsNullOrWhiteSpace(svc.Host)
        && (!Uri.TryCreate(ApiBaseFor(svc), UriKind.Absolute, out var uri) || uri.IsLoopback);
}
