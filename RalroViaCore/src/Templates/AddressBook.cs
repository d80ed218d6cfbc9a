namespace RalroVia.Core.Templates;

/// <summary>The saved addresses of the template editor outside company mode.</summary>
public static class AddressBook
{
    /// <summary>
    /// Start data of a new document from the saved sender (none saved: an empty one). The kind is
    /// the default; the editor sets the kind it opens.
    /// </summary>
    public static DocData AsData(Sender? templateSender) =>
        new() { Kind = default, Sender = templateSender ?? new() };
}
