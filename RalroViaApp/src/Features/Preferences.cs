/*
 * Immutable records describe preference pages, each an id with an array of typed, keyed items.
 */
namespace RalroVia.App.Features;

public sealed record PrefItem(PrefKind Kind, string Key, string Default = "", string? Bind = null,
                              string[]? Options = null, double Min = 0, double Max = 0, string Unit = "",
                              string? Command = null, int Indent = 0);
/// <summary>
/// Record equality compares Items by array reference, not by contents.
/// </summary>
public sealed record PrefPage(string Id, PrefItem[] Items);
