using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevan.Core.Platform.Elevation;

/// <summary>
/// One request on the privileged channel: which operation, which program, what to
/// feed its standard input. The helper matches <see cref="Op"/> and <see cref="File"/>
/// against its <see cref="HelperPolicy"/> and refuses anything it has not been told
/// about — a request built that way still cannot make the helper do something else.
/// </summary>
public sealed class HelperRequest
{
    /// <summary>
    /// The helper compares this against its policy.
    /// </summary>
    public required string Op { get; init; }

    /// <summary>The executable name. A real helper resolves it to a path itself.</summary>
    public string? File { get; init; }
    public string[] Args { get; init; } = [];

    /// <summary>Paths an operation acts on — delete targets must all lie under an allowed root.</summary>
    public string[] Paths { get; init; } = [];

    /// <summary>Content for a file write.</summary>
    public string? Content { get; init; }
    public string? Stdin { get; init; }

    /// <summary>Explicit environment for helper-owned tools. Root HOME/PATH cannot come from the normal UI process.</summary>
    public Dictionary<string, string>? Env { get; init; }

    /// <summary>A wedged update must not hang forever behind a spinner.</summary>
    public int TimeoutSeconds { get; init; } = 600;

    /// <summary>Expected digest of a trusted downloaded helper binary.</summary>
    public string? Sha256 { get; init; }
}

/// <summary>
/// The helper's answer to one request, surfaced to callers through its
/// <see cref="ToCommandResult"/> projection.
/// </summary>
public sealed class HelperResponse
{
    /// <summary>
    /// True once the helper has carried the operation out — independent of the
    /// command's own exit status, which travels in <see cref="Code"/>.
    /// </summary>
    public bool Ok { get; init; }
    /// <summary>
    /// This is only meaningful as a command exit status when Ok is true. Otherwise ToCommandResult
    /// turns a 0 into 1, so Fail("refused", 0) reports exit 1.
    /// </summary>
    public int Code { get; init; }

    /// <summary>
    /// Project a privileged helper's answer into the shape UI code expects from an
    /// ordinary command result. A refused or failed helper request must never look
    /// like a successful command merely because code stayed zero.
    /// </summary>
    public CommandResult ToCommandResult() =>
        new(Ok ? Code : (Code == 0 ? 1 : Code), Out, Err);

    /// <summary>The helper's *wrapper* failed (refused request, could not spawn) — not the command.</summary>
    public static HelperResponse Fail(string message, int code = 1) =>
        new() { Ok = false, Code = code, Err = message };

    /// <summary>A clean success, optionally with output worth showing the user.</summary>
    public static HelperResponse Success(string output = "") =>
        new() { Ok = true, Code = 0, Out = output };
    /// <summary>
    /// The empty default keeps the projected result free of null output.
    /// </summary>
    public string Out { get; init; } = "";
    public string Err { get; init; } = "";
}

/// <summary>
/// Wire format for the helper channel. One JSON object per line, in each
/// direction. System.Text.Json never emits a raw newline — strings escape theirs
/// as \n — so the separator needs no quoting rule of its own.
/// </summary>
public static class HelperJson
{
    /// <summary>
    /// Both ends of the channel must use these options. Null members are left out when writing and
    /// read back as null, and names match regardless of case.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Unsafe relaxed escaping keeps ı, ü, ş and other Turkish paths readable in
        // structured root helper logs instead of \uXXXX escapes; controls remain escaped.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// A raw newline could only appear between tokens, where a space means the same to JSON, so
    /// this keeps one message per line without changing its meaning.
    /// </summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options).Replace('\n', ' ');

    /// <summary>
    /// Malformed JSON throws JsonException. A bare "null" line returns null. A request without "op"
    /// also throws, because Op is required.
    /// </summary>
    public static T? Deserialize<T>(string line) => JsonSerializer.Deserialize<T>(line, Options);
}
