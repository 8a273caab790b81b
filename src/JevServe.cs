using System.Diagnostics;

namespace VallaVo.Manager;

/// <summary>
/// What the desk knows about a configured <c>jev-serve</c> service wrapper: the script that starts
/// it, the service it serves, and the key file it is started with.
/// </summary>
public sealed class JevServeDef
{
    public string Script { get; set; } = "";

    /// <summary>The service the wrapper serves.</summary>
    public string Service { get; set; } = "library";

    /// <summary>The Jev key file, when the wrapper is configured for one.</summary>
    public string? CredentialFile { get; set; }
}

/// <summary>Which start a library gets (see <see cref="LibraryStart.Route"/>).</summary>
public enum StartRoute { None, JevServe, Vbs }

/// <summary>What a plan starts: nothing, jev-serve, or a bare node server.js.</summary>
public enum LibraryStartKind { Refused, JevServe, KeylessFallback }

/// <summary>What a start came to (see <see cref="LibraryStart.ReadReport"/>).</summary>
public enum LibraryStartOutcome { Refused, Failed, KeyUnknown, Started, StartedWithoutKey }

/// <summary>
/// The plan for launching the configured wrapper. It describes the process without creating one,
/// so its arguments and credential requirement can be tested deterministically.
/// </summary>
public sealed class LibraryStartPlan
{
    public LibraryStartKind Kind { get; init; }
    public ProcessStartInfo? StartInfo { get; init; }
    public string Why { get; init; } = "";
}

/// <summary>
/// The result of starting the wrapper: a <i>launch</i>, never a liveness verdict - a process that
/// exits immediately and one still running carry the same outcome here.
/// </summary>
public sealed class LibraryStartReport
{
    /// <summary>
    /// NotConfirmedKeyed is true for StartedWithoutKey and KeyUnknown alike. KeyWarning returns
    /// null for every other outcome.
    /// </summary>
    public LibraryStartOutcome Outcome { get; init; }
    public int? Pid { get; init; }
    public string? CredentialFile { get; init; }
    /// <summary>
    /// An empty Detail is left out of both warnings, not shown as a blank paragraph. A blank
    /// CredentialFile likewise drops the "Looked for the key at" part.
    /// </summary>
    public string Detail { get; init; } = "";
    /// <summary>No key confirmation is available - the key is known to be missing, or was never reported.</summary>
    public bool NotConfirmedKeyed => Outcome is LibraryStartOutcome.StartedWithoutKey or LibraryStartOutcome.KeyUnknown;

    /// <summary>
    /// The word screams only when the file is known to be missing; an unknown outcome gets a
    /// quiet "did not report" instead of a false all-clear. An empty <see cref="Detail"/> is
    /// simply left out.
    /// </summary>
    public string? KeyWarning(string name) => Outcome switch
    {
        LibraryStartOutcome.StartedWithoutKey =>
            name + " was started WITHOUT the Jev key.\n\n"
            + "The service is running, but ingest suggestions are off until it is restarted with the key.\n\n"
            + (Detail.Length > 0 ? Detail + "\n\n" : "")
            + (string.IsNullOrWhiteSpace(CredentialFile) ? "" : "Looked for the key at:\n" + CredentialFile + "\n\n")
            + "To fix: store the key as this Windows user with tools\\jev-key.ps1 -Action Store, then restart the library service.",
        LibraryStartOutcome.KeyUnknown =>
            name + " was started, but jev-serve did not report whether the Jev key loaded, so this window cannot say that it did.\n\n"
            + (Detail.Length > 0 ? Detail + "\n\n" : "")
            + "Treat ingest suggestions as off until that is checked.",
        _ => null
    };

    /// <summary>The one honest sentence the Jev row keeps once the confirmation popup is gone.</summary>
    public string RowNote(DateTime at) => Outcome == LibraryStartOutcome.StartedWithoutKey
        ? $"started here {at:HH:mm} WITHOUT the Jev key - ingest suggestions are off"
        : $"started here {at:HH:mm} - jev-serve did not say whether the Jev key loaded";
}
