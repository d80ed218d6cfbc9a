namespace RalroVia.Core.Engine;

/// <summary>Protection staged for a document: its passwords and what the user password allows.</summary>
public sealed record PdfSecurityOptions(string? UserPassword, string? OwnerPassword,
    bool Print, bool PrintHighRes, bool ModifyContent, bool ExtractText,
    bool ModifyAnnotations, bool FillForms, bool Assemble, bool ExtractForAccessibility);
