using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalroVia.App.Account;

/// <summary>The redaction service's refusal: why the snapshot was not redacted.</summary>
public sealed record RedactionError(string Reason, string Message);

/// <summary>The redaction service's result: the redacted PDF as base64.</summary>
public sealed record RedactionFile(string Data, string Name);

/// <summary>Reads the JSON bodies of the redaction service (<c>/users/me/redactions/snapshot</c>).</summary>
public static class RedactionModels
{
    /// <summary>The error of a failed call, or null when the body carries none.</summary>
    public static RedactionError? Err(string body)
    {
        if (Parse(body) is not JsonObject o) return null;
        // The error is either an object {reason, message} or a plain string.
        return o["error"] switch
        {
            JsonObject e => new RedactionError((string?)e["reason"] ?? "", (string?)e["message"] ?? ""),
            JsonValue v when v.TryGetValue<string>(out var s) => new RedactionError((string?)o["reason"] ?? "", s),
            _ => o["reason"] is JsonValue r && r.TryGetValue<string>(out var rs) ? new RedactionError(rs, "") : null,
        };
    }

    /// <summary>The redacted file of a successful call, or null when the body has no data.</summary>
    public static RedactionFile? File(string body)
    {
        if (Parse(body) is not JsonObject o) return null;
        var f = o["file"] as JsonObject ?? o;
        return (string?)f["data"] is { Length: > 0 } data ? new RedactionFile(data, (string?)f["name"] ?? "") : null;
    }

    private static JsonNode? Parse(string body)
    {
        try { return JsonNode.Parse(body); }
        catch (JsonException) { return null; }
    }
}
