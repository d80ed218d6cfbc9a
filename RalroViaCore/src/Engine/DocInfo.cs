/*
 * Copies the five info-dictionary properties in both directions: Read opens the bytes in import
 * mode and takes them from doc.Info, while Write sets them inside PdfLow.Edit and returns the
 * bytes it gives back.
 */
using PdfSharp.Pdf.IO;

namespace RalroVia.Core.Engine;

/// <summary>The document properties of the info dictionary.</summary>
public sealed record DocInfo
{
    public string Title { get; init; } = "";
    public string Author { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Keywords { get; init; } = "";
    public string Creator { get; init; } = "";

    public static DocInfo Read(byte[] pdf)
    {
        using var doc = PdfLow.Open(pdf, PdfDocumentOpenMode.Import);
        var i = doc.Info;
        return new DocInfo { Title = i.Title, Author = i.Author, Subject = i.Subject, Keywords = i.Keywords, Creator = i.Creator };
    }

    /// <summary>
    /// All five entries are set, so a DocInfo with only Title given writes empty strings to the
    /// other four.
    /// </summary>
    public static byte[] Write(byte[] pdf, DocInfo info) => PdfLow.Edit(pdf, doc =>
    {
        var i = doc.Info;
        i.Title = info.Title;
        i.Author = info.Author;
        i.Subject = info.Subject;
        i.Keywords = info.Keywords;
        i.Creator = info.Creator;
    });
}
