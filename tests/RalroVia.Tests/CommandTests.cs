using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;

namespace RalroVia.Tests;

/// <summary>The core calls behind the commands of the program: change comment type, bookmarks
/// every n pages, bookmark text export/import, word count.</summary>
public class CommandTests
{
    static AnnotSpec Box => new() { Subtype = AnnotSubtype.Square, Page = 0, Rect = new RectD(100, 300, 120, 60), Color = Rgb.Red, Contents = "Kasten" };

    [Fact]
    public void ChangedTypeIsWrittenWithTheGeometryItNeeds()
    {
        var pdf = AnnotWriter.Add(TestPdf.Make("Typ"), [Box]);
        // comments.type → ChangeType: the rectangle's corners become the line's ends.
        var line = AnnotWriter.Update(pdf, [(0, 0)], s => s with { Subtype = AnnotSubtype.Line, Start = new PointD(100, 300), End = new PointD(220, 360) });
        var a = TestPdf.Read(line, d => d.Annotations(0)).Single();
        Assert.Equal(AnnotSubtype.Line, a.Subtype);
        Assert.Equal("Kasten", a.Contents);
        Assert.Equal(100, a.LineStart!.Value.X, 1);
        Assert.Equal(360, a.LineEnd!.Value.Y, 1);

        // To a text markup type the rectangle is the one quad.
        var mark = AnnotWriter.Update(pdf, [(0, 0)], s => s with { Subtype = AnnotSubtype.Highlight, Quads = [s.Rect] });
        var h = TestPdf.Read(mark, d => d.Annotations(0)).Single();
        Assert.Equal(AnnotSubtype.Highlight, h.Subtype);
        Assert.Single(h.Quads);
    }

    [Fact]
    public void BookmarksEveryNthPageGoIntoTheOutline()
    {
        var pdf = TestPdf.Make("1", "2", "3", "4", "5");
        var outline = Bookmarks.Write(pdf, Bookmarks.EveryNth(5, 2, "Seite {Seite}"));
        var roots = TestPdf.Read(outline, d => d.Bookmarks());
        Assert.Equal(["Seite 1", "Seite 3", "Seite 5"], roots.Select(r => r.Title));
        Assert.Equal([0, 2, 4], roots.Select(r => r.PageIndex));
    }

    [Fact]
    public void BookmarkTextComesBackWithItsNestingAndPages()
    {
        var chapter = new BookmarkNode { Title = "Kapitel", PageIndex = 0 };
        chapter.Children.Add(new BookmarkNode { Title = "Abschnitt", PageIndex = 1 });
        var text = Bookmarks.ExportText([chapter, new BookmarkNode { Title = "Anhang", PageIndex = 2 }]);

        var back = Bookmarks.ImportText(text, 3);
        Assert.Equal(["Kapitel", "Anhang"], back.Select(r => r.Title));
        Assert.Equal("Abschnitt", back[0].Children.Single().Title);
        Assert.Equal(1, back[0].Children[0].PageIndex);

        // Imported into a shorter document, a page past the end lands on the last page.
        Assert.Equal(1, Bookmarks.ImportText(text, 2)[1].PageIndex);
    }

    [Fact]
    public void WordCountCountsTheWordsOfEachPage()
    {
        var pdf = TestPdf.Make("eins zwei drei", "vier");
        Assert.Equal((3, 1), TestPdf.Read(pdf, d => (d.WordCount(0), d.WordCount(1))));
    }
}
