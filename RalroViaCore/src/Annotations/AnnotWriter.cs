/*
 * Reads, writes and edits PDF annotation dictionaries through PDFsharp objects. Each public edit
 * takes the PDF bytes and hands PdfLow.Edit a lambda that receives the opened PdfDocument, and
 * returns the resulting bytes. An item is found by its page and its position in that page's
 * /Annots; Each looks all items up before any edit runs. Write first removes every key a spec
 * owns, then sets them again from an AnnotSpec and builds a normal appearance through Appearance,
 * which calls FreeText, Stamp and the path helpers. Read turns a dictionary back into a spec, so
 * Resize, Update and SetContents all run Read, change the spec, then Write.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;
using RalroVia.Core.Templates;

namespace RalroVia.Core.Annotations;

/// <summary>
/// Writes /Annot dictionaries and their normal appearance streams from an <see cref="AnnotSpec"/>,
/// reads them back into specs, and edits them in place. An item is (page, index in the page's
/// /Annots), the numbering PDFium uses too.
/// </summary>
public static class AnnotWriter
{
    /// <summary>
    /// Bit values of the /F annotation flags. Write and SetFlag set them with | and clear them with
    /// &amp; ~. For example, Print | NoZoom | NoRotate = 28 is the value replies and notes get when
    /// they have no flags yet.
    /// </summary>
    const int Hidden = 2, Print = 4, NoZoom = 8, NoRotate = 16, Locked = 128;

    /// <summary>The keys a spec owns; a rewrite drops them first so no stale entry survives.</summary>
    static readonly string[] Owned =
    [
        "/Subtype", "/Rect", "/C", "/IC", "/CA", "/BS", "/Border", "/BE", "/Contents", "/T", "/Subj", "/M", "/IT",
        "/QuadPoints", "/InkList", "/Vertices", "/L", "/LE", "/DA", "/Q", "/CL", "/RD", "/Name", "/Open", "/FS",
        "/A", "/Dest", "/H", "/OverlayText", "/State", "/StateModel", "/Measure", "/AP", "/TALMERIOStamp", "/TALMERIOLabel",
    ];

    /// <summary>
    /// All specs are added in one edit. AddTo appends each one to its own page, so the order of
    /// specs is the order they take in each page's /Annots.
    /// </summary>
    public static byte[] Add(byte[] pdf, IReadOnlyList<AnnotSpec> specs)
        => PdfLow.Edit(pdf, doc => { foreach (var s in specs) AddTo(doc, s); });

    /// <summary>Appends the annotation to its page's /Annots and returns its index there.</summary>
    public static int AddTo(PdfDocument doc, AnnotSpec s)
    {
        var page = doc.Pages[s.Page];
        var d = new PdfDictionary(doc);
        // The dictionary is registered as an indirect object before anything else, so it has a
        // Reference that /Annots and the spec's own keys can point to.
        doc.Internals.AddObject(d);
        d.Elements["/Type"] = new PdfName("/Annot");
        d.Elements["/P"] = PdfLow.Ref(page);
        // A spec read back keeps its /NM, so the annotation's identity survives a rewrite. An
        // empty name gets a fresh GUID.
        d.Elements["/NM"] = PdfLow.Text(s.Name.Length > 0 ? s.Name : Guid.NewGuid().ToString());
        // /CreationDate is not in Owned, so Write never removes it and later rewrites keep the
        // date set here.
        d.Elements["/CreationDate"] = new PdfString(PdfLow.Date(s.Created));
        Write(d, s);
        // The new reference is appended last. The returned Count - 1 is therefore the index that
        // Each and the other (page, index) methods use for this item.
        var annots = PdfLow.Annots(page);
        annots.Elements.Add(d.Reference!);
        return annots.Elements.Count - 1;
    }

    // ───────────────────────── edits of existing annotations ─────────────────────────

    /// <summary>Shifts every coordinate of the items by (dx, dy); their appearances move along unchanged.</summary>
    public static byte[] Move(byte[] pdf, IEnumerable<(int Page, int Index)> items, double dx, double dy) => Each(pdf, items, (doc, d, _, _) =>
    {
        // Each key holds a flat x, y, x, y… array, so Shift moves even positions by dx and odd
        // positions by dy. A missing key gives no array and is skipped. The appearance is not
        // redrawn: its BBox starts at 0, 0 and viewers map it onto /Rect, so moving /Rect moves
        // the drawing.
        foreach (var key in new[] { "/Rect", "/QuadPoints", "/Vertices", "/L", "/CL" }) Shift(d.Elements[key], dx, dy);
        // /InkList is an array of strokes, and each stroke is a flat array of its own, so each one
        // is shifted separately.
        if (PdfLow.Array(d.Elements["/InkList"]) is { } ink) foreach (var stroke in ink.Elements) Shift(stroke, dx, dy);
        // The popup's rectangle moves by the same amount, so the popup keeps its place next to the
        // annotation.
        if (PdfLow.Dict(d.Elements["/Popup"]) is { } popup) Shift(popup.Elements["/Rect"], dx, dy);
        d.Elements["/M"] = new PdfString(PdfLow.Date(DateTimeOffset.Now));
    });

    /// <summary>Gives one annotation a new rectangle; its geometry is scaled from the old rectangle onto the new one.</summary>
    public static byte[] Resize(byte[] pdf, int page, int index, RectD to) => Each(pdf, [(page, index)], (doc, d, _, turns) =>
    {
        // Popups, widgets and unknown subtypes give no spec and are left untouched.
        if (Read(d, page, turns) is not { } s) return;
        var r = s.Rect;
        // The scale factors map the old rectangle onto the new one. A side of zero length keeps
        // factor 1, which avoids dividing by zero. Example: r = (100, 100, 50, 20) and to = (100,
        // 100, 100, 20) give kx = 2 and ky = 1, so the point (125, 110) goes to (150, 110).
        double kx = r.W > 0 ? to.W / r.W : 1, ky = r.H > 0 ? to.H / r.H : 1;
        PointD P(PointD p) => new(to.X + (p.X - r.X) * kx, to.Y + (p.Y - r.Y) * ky);
        // A rectangle is mapped through both of its corners, and FromPoints rebuilds it. TextBox
        // and Quads keep their place inside the annotation relative to the other geometry.
        RectD R(RectD q) => RectD.FromPoints(to.X + (q.X - r.X) * kx, to.Y + (q.Y - r.Y) * ky, to.X + (q.Right - r.X) * kx, to.Y + (q.MaxY - r.Y) * ky);
        // Write computes /Rect through Bounds again. For ink, lines, polygons and callouts the
        // stored /Rect can therefore be larger than `to` by the padding for border and arrows.
        Write(d, s with
        {
            Rect = to,
            Quads = [.. s.Quads.Select(R)],
            Ink = [.. s.Ink.Select(st => (IReadOnlyList<PointD>)[.. st.Select(P)])],
            Vertices = [.. s.Vertices.Select(P)],
            Start = s.Start is { } a ? P(a) : null,
            End = s.End is { } b ? P(b) : null,
            Callout = [.. s.Callout.Select(P)],
            TextBox = s.TextBox is { } t ? R(t) : null,
        });
    });

    public static byte[] SetContents(byte[] pdf, int page, int index, string text) => Each(pdf, [(page, index)], (doc, d, _, turns) =>
    {
        // The new text is written before Read runs below, so the re-read spec already carries it.
        d.Elements["/Contents"] = PdfLow.Text(text);
        d.Elements["/M"] = new PdfString(PdfLow.Date(DateTimeOffset.Now));
        // A text box draws its contents, so its appearance is drawn again with the new text.
        if (Read(d, page, turns) is { Subtype: AnnotSubtype.FreeText } s) Write(d, s);
    });

    /// <summary>Adds a reply (a /Text annotation with /IRT) to an annotation. A reply carrying a
    /// state is hidden, as review states are; none of them paints anything.</summary>
    public static byte[] Reply(byte[] pdf, int page, int index, string text, string author, string state = "", string stateModel = "")
        => Each(pdf, [(page, index)], (doc, parent, _, _) =>
    {
        var d = new PdfDictionary(doc);
        doc.Internals.AddObject(d);
        // The reply takes the parent's rectangle, so it sits at the same place. A /Rect that does
        // not hold exactly four numbers falls back to a zero rectangle.
        var rect = PdfLow.ReadFloats(parent.Elements["/Rect"]);
        d.Elements["/Type"] = new PdfName("/Annot");
        d.Elements["/Subtype"] = new PdfName("/Text");
        d.Elements["/P"] = PdfLow.Ref(doc.Pages[page]);
        // /IRT points at the parent. Delete follows this link to remove replies together with
        // their parent.
        d.Elements["/IRT"] = PdfLow.Ref(parent);
        d.Elements["/Rect"] = PdfLow.Floats(doc, rect.Length == 4 ? rect : [0, 0, 0, 0]);
        d.Elements["/Contents"] = PdfLow.Text(text);
        d.Elements["/T"] = PdfLow.Text(author);
        d.Elements["/NM"] = PdfLow.Text(Guid.NewGuid().ToString());
        d.Elements["/Name"] = new PdfName("/Comment");
        // 28 for a plain reply. With a state the Hidden bit is added, giving 30.
        d.Elements["/F"] = new PdfInteger(Print | NoZoom | NoRotate | (state.Length > 0 ? Hidden : 0));
        // Both dates get the same moment of creation.
        d.Elements["/CreationDate"] = d.Elements["/M"] = new PdfString(PdfLow.Date(DateTimeOffset.Now));
        // The state and its model are stored only when a state is given. SetState passes Marked as
        // the model for Marked and Unmarked, and Review for every other state.
        if (state.Length > 0)
        {
            d.Elements["/State"] = PdfLow.Text(state);
            d.Elements["/StateModel"] = PdfLow.Text(stateModel);
        }
        // An empty appearance keeps viewers from drawing a note icon of their own for the reply.
        d.Elements["/AP"] = new Ap(doc, new RectD(0, 0, 1, 1)).Finish();
        // The reply is appended to the page's /Annots. Each has already looked up the parent, so
        // the new index does not disturb any other item of the same call.
        PdfLow.Annots(doc.Pages[page]).Elements.Add(d.Reference!);
    });

    /// <summary>A review state (Accepted, Rejected, Cancelled, Completed, None) or a mark (Marked, Unmarked).</summary>
    public static byte[] SetState(byte[] pdf, int page, int index, string state, string author)
        => Reply(pdf, page, index, state, author, state, state is "Marked" or "Unmarked" ? "Marked" : "Review");

    public static byte[] SetFlag(byte[] pdf, IEnumerable<(int Page, int Index)> items, int flag, bool on) => Each(pdf, items, (doc, d, _, _) =>
    {
        // A missing or non-integer /F counts as 0.
        int f = PdfLow.Resolve(d.Elements["/F"]) is PdfInteger i ? i.Value : 0;
        // Example: f = 4 (Print) and flag = Hidden (2). With on, the result is 6; with off, it is
        // 4 & ~2 = 4, so the other bits stay as they are.
        d.Elements["/F"] = new PdfInteger(on ? f | flag : f & ~flag);
        d.Elements["/M"] = new PdfString(PdfLow.Date(DateTimeOffset.Now));
    });

    /// <summary>Removes the items together with their popups and replies.</summary>
    public static byte[] Delete(byte[] pdf, IEnumerable<(int Page, int Index)> items) => PdfLow.Edit(pdf, doc =>
    {
        // Items are grouped by page, so each page's /Annots is read once and its indexes are taken
        // before anything is removed.
        foreach (var group in items.GroupBy(i => i.Page))
        {
            var arr = PdfLow.Annots(doc.Pages[group.Key], false);
            // Entries that do not resolve to a dictionary stay in the list as null. This keeps
            // positions in `all` equal to positions in the /Annots array.
            var all = arr.Elements.Select(PdfLow.Dict).ToList();
            // Membership is by object identity, so two annotations with equal content are still
            // told apart.
            var gone = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            // Indexes outside the array are ignored.
            foreach (var (_, i) in group)
                if (i >= 0 && i < all.Count && all[i] is { } d)
                {
                    gone.Add(d);
                    if (PdfLow.Dict(d.Elements["/Popup"]) is { } p) gone.Add(p);
                }
            // Replies to a removed annotation go too, and replies to those.
            for (bool more = true; more;)
            {
                // The loop repeats until a pass adds nothing. Each pass takes the replies to
                // anything already in `gone`, so chains of replies of any depth go too. Only
                // replies on the same page are found.
                more = false;
                foreach (var d in all)
                    if (d is not null && !gone.Contains(d) && PdfLow.Dict(d.Elements["/IRT"]) is { } irt && gone.Contains(irt))
                    {
                        gone.Add(d);
                        if (PdfLow.Dict(d.Elements["/Popup"]) is { } p) gone.Add(p);
                        more = true;
                    }
            }
            // Removing from the end backwards keeps the positions in `all` valid for the entries
            // still to be checked.
            for (int i = all.Count - 1; i >= 0; i--)
                if (all[i] is { } d && gone.Contains(d)) arr.Elements.RemoveAt(i);
        }
    });

    /// <summary>Reads each item, lets change alter the spec and writes it back with a new appearance.</summary>
    public static byte[] Update(byte[] pdf, IEnumerable<(int Page, int Index)> items, Func<AnnotSpec, AnnotSpec> change)
        => Each(pdf, items, (doc, d, page, turns) =>
    {
        // The changed spec is pinned to the item's own page, so a change to Page cannot move the
        // annotation. Items that Read cannot parse are skipped.
        if (Read(d, page, turns) is { } s) Write(d, change(s) with { Page = page });
    });

    /// <summary>Runs edit on each item's dictionary with its page and the page's quarter turns.</summary>
    static byte[] Each(byte[] pdf, IEnumerable<(int Page, int Index)> items, Action<PdfDocument, PdfDictionary, int, int> edit) => PdfLow.Edit(pdf, doc =>
    {
        // All items are looked up before the first edit, so an edit that appends never shifts them.
        var found = items.Select(i => (i.Page, d: i.Page >= 0 && i.Page < doc.PageCount ? PdfLow.AnnotAt(doc.Pages[i.Page], i.Index) : null)).ToList();
        // Pages outside the document give a null dictionary and are skipped. `/` binds tighter
        // than `&`, so a rotation of 270 gives 3, -90 gives -1 & 3 = 3 and 450 gives 5 & 3 = 1:
        // always a quarter-turn count from 0 to 3.
        foreach (var (p, d) in found)
            if (d is not null) edit(doc, d, p, doc.Pages[p].Rotate / 90 & 3);
    });

    static void Shift(PdfItem? item, double dx, double dy)
    {
        // Anything that is not an array, including a missing key, is left alone.
        if (PdfLow.Array(item) is not { } arr) return;
        var v = PdfLow.ReadFloats(arr);
        // The array is changed only when every element was read as a number, so mixed arrays keep
        // their content.
        if (v.Length != arr.Elements.Count) return;
        // Even positions are x and odd positions are y. Values are rounded to four decimals to
        // keep the file compact.
        for (int i = 0; i < v.Length; i++) arr.Elements[i] = new PdfReal(Math.Round(v[i] + (i % 2 == 0 ? dx : dy), 4));
    }

    // ───────────────────────── writing ─────────────────────────

    static void Write(PdfDictionary d, AnnotSpec s)
    {
        // Every new object belongs to the annotation's own document.
        var doc = d.Owner;
        // Text markup drawn as a box (area highlight, redaction) covers its rectangle.
        if (s.Subtype is AnnotSubtype.Highlight or AnnotSubtype.Underline or AnnotSubtype.StrikeOut or AnnotSubtype.Squiggly or AnnotSubtype.Redact
            && s.Quads.Count == 0 && !s.Rect.IsEmpty) s = s with { Quads = [s.Rect] };
        // A stamp with neither text nor image (an image stamp read back, or another program's
        // stamp) keeps the appearance it has: there is nothing to draw it again from.
        var keep = s.Subtype == AnnotSubtype.Stamp && s.Image is null && s.StampText.Length == 0 ? d.Elements["/AP"] : null;
        // The existing flags are kept. Without an /F entry, text notes start as Print | NoZoom |
        // NoRotate and everything else starts as Print.
        int oldFlags = PdfLow.Resolve(d.Elements["/F"]) is PdfInteger fi ? fi.Value : s.Subtype == AnnotSubtype.Text ? Print | NoZoom | NoRotate : Print;
        // Keys outside Owned, such as /P, /NM, /CreationDate, /F, /Popup and /IRT, survive the
        // rewrite.
        foreach (var k in Owned) d.Elements.Remove(k);
        var e = d.Elements;
        var rect = Bounds(s);
        e["/Subtype"] = new PdfName("/" + s.Subtype);
        // /Rect is written as lower-left x, y and upper-right x, y of the computed bounds.
        e["/Rect"] = PdfLow.Floats(doc, rect.X, rect.Y, rect.Right, rect.MaxY);
        // Only Hidden and Locked come from the spec, and every other bit is kept. `&` binds before
        // `|`. Example: old flags 6 (Print and Hidden) with Hidden false and Locked true give 4 |
        // 128 = 132.
        e["/F"] = new PdfInteger(oldFlags & ~(Hidden | Locked) | (s.Hidden ? Hidden : 0) | (s.Locked ? Locked : 0));
        e["/M"] = new PdfString(PdfLow.Date(DateTimeOffset.Now));
        e["/C"] = PdfLow.Floats(doc, s.Color.R, s.Color.G, s.Color.B);
        if (s.Interior is { } ic) e["/IC"] = PdfLow.Floats(doc, ic.R, ic.G, ic.B);
        // An opacity of 1 is left out, which is why Read treats a missing /CA as 1.
        if (s.Opacity < 1) e["/CA"] = new PdfReal(Math.Round(s.Opacity, 4));
        if (s.Contents.Length > 0) e["/Contents"] = PdfLow.Text(s.Contents);
        if (s.Author.Length > 0) e["/T"] = PdfLow.Text(s.Author);
        if (s.Subject.Length > 0) e["/Subj"] = PdfLow.Text(s.Subject);
        if (s.Intent.Length > 0) e["/IT"] = new PdfName("/" + s.Intent);
        if (s.State.Length > 0) { e["/State"] = PdfLow.Text(s.State); e["/StateModel"] = PdfLow.Text(s.StateModel); }
        // A link without a visible border gets /Border [0 0 0] and no /BS. Every other annotation
        // gets a /BS with its width and a solid or dashed style.
        if (s.Subtype != AnnotSubtype.Link || s.BorderVisible)
        {
            var bs = new PdfDictionary(doc);
            bs.Elements["/W"] = new PdfReal(s.BorderWidth);
            bs.Elements["/S"] = new PdfName(s.Dash is { Length: > 0 } ? "/D" : "/S");
            if (s.Dash is { Length: > 0 }) bs.Elements["/D"] = PdfLow.Floats(doc, s.Dash);
            e["/BS"] = bs;
        }
        else e["/Border"] = PdfLow.Floats(doc, 0, 0, 0);
        // /BE with style C and intensity 1 asks viewers for a cloudy border. Read checks only the
        // style.
        if (s.Cloudy)
        {
            var be = new PdfDictionary(doc);
            be.Elements["/S"] = new PdfName("/C");
            be.Elements["/I"] = new PdfInteger(1);
            e["/BE"] = be;
        }
        if (s.Quads.Count > 0)
            e["/QuadPoints"] = PdfLow.Floats(doc, [.. s.Quads.SelectMany(q => new[] { q.X, q.MaxY, q.Right, q.MaxY, q.X, q.Y, q.Right, q.Y })]);
        if (s.Subtype == AnnotSubtype.Ink)
        {
            var ink = new PdfArray(doc);
            // Each stroke becomes its own flat x, y array inside /InkList.
            foreach (var st in s.Ink) ink.Elements.Add(PdfLow.Floats(doc, [.. st.SelectMany(p => new[] { p.X, p.Y })]));
            e["/InkList"] = ink;
        }
        if (s.Vertices.Count > 0) e["/Vertices"] = PdfLow.Floats(doc, [.. s.Vertices.SelectMany(p => new[] { p.X, p.Y })]);
        if (s.Subtype == AnnotSubtype.Line && s.Start is { } a && s.End is { } b)
            e["/L"] = PdfLow.Floats(doc, a.X, a.Y, b.X, b.Y);
        // A callout's /LE holds the single OpenArrow name. Otherwise both endings are written by
        // their enum names, and Read parses them back with Enum.TryParse. For that reason Read
        // takes endings only when there is no /CL.
        if (s.StartEnding != LineEnding.None || s.EndEnding != LineEnding.None || s.Callout.Count > 0)
            e["/LE"] = s.Callout.Count > 0 ? PdfLow.Names(doc, "OpenArrow") : PdfLow.Names(doc, s.StartEnding.ToString(), s.EndEnding.ToString());
        if (s.Subtype == AnnotSubtype.FreeText)
        {
            var fc = s.FontColor;
            // The order is font name, size, Tf, then red, green, blue, rg. Read depends on it: it
            // finds the "Tf" and "rg" tokens and reads the tokens just before them. The font names
            // match the resource names that Ap.Font registers.
            e["/DA"] = new PdfString($"/{(s.Bold ? "HeBo" : "Helv")} {N(s.FontSize)} Tf {N(fc.R)} {N(fc.G)} {N(fc.B)} rg");
            // Alignment is 0 for left, 1 for centre and 2 for right, the same values FreeText uses
            // for layout.
            e["/Q"] = new PdfInteger(s.Align);
            if (s.Callout.Count > 0)
            {
                e["/CL"] = PdfLow.Floats(doc, [.. s.Callout.SelectMany(p => new[] { p.X, p.Y })]);
                var box = s.TextBox ?? s.Rect;
                // /RD holds the insets of the text box from /Rect: left, bottom, right, top.
                // Example: rect (0, 0, 200, 100) and box (50, 20, 100, 50) give 50 20 50 30. Read
                // reverses this to get TextBox back.
                e["/RD"] = PdfLow.Floats(doc, box.X - rect.X, box.Y - rect.Y, rect.Right - box.Right, rect.MaxY - box.MaxY);
            }
        }
        if (s.Subtype is AnnotSubtype.Text or AnnotSubtype.FileAttachment) e["/Name"] = new PdfName("/" + s.Icon);
        if (s.Subtype == AnnotSubtype.Text && s.OpenPopup) e["/Open"] = new PdfBoolean(true);
        if (s.Subtype == AnnotSubtype.FileAttachment && s.FileData is not null) e["/FS"] = FileSpec(doc, s.FileName, s.FileData);
        if (s.Subtype == AnnotSubtype.Stamp && s.StampText.Length > 0)
        {
            // The stamp's /Name is its text with every character outside A–Z, a–z and 0–9 removed,
            // so "Approved 2!" gives /Approved2. Text with none of those characters gives /Stamp.
            e["/Name"] = new PdfName("/" + (Regex.Replace(s.StampText, "[^A-Za-z0-9]", "") is { Length: > 0 } nm ? nm : "Stamp"));
            var st = new PdfArray(doc);
            // Text, sub-text and shape are stored in this order. Read takes them back by position,
            // and a missing entry becomes "".
            foreach (var t in new[] { s.StampText, s.StampSubText, s.StampShape }) st.Elements.Add(PdfLow.Text(t));
            e["/TALMERIOStamp"] = st;
        }
        if (s.Subtype == AnnotSubtype.Redact && s.OverlayText.Length > 0) e["/OverlayText"] = PdfLow.Text(s.OverlayText);
        if (s.MeasureLabel.Length > 0) e["/TALMERIOLabel"] = PdfLow.Text(s.MeasureLabel);
        if (s.Scale is { } ms) e["/Measure"] = Measure(doc, ms);
        if (s.Subtype == AnnotSubtype.Link)
        {
            // /H /I asks viewers to invert the link area when it is clicked.
            e["/H"] = new PdfName("/I");
            // A URI takes precedence. A page destination is written only without one, and only
            // when DestPage lies inside the document.
            if (s.Uri.Length > 0)
            {
                var act = new PdfDictionary(doc);
                act.Elements["/S"] = new PdfName("/URI");
                act.Elements["/URI"] = new PdfString(s.Uri);
                e["/A"] = act;
            }
            else if (s.DestPage >= 0 && s.DestPage < doc.PageCount)
            {
                var dest = new PdfArray(doc);
                dest.Elements.Add(PdfLow.Ref(doc.Pages[s.DestPage]));
                // /XYZ with null left and null zoom keeps the reader's horizontal position and
                // zoom and jumps to height y. Without a y, /Fit shows the whole page.
                if (s.DestY is { } y) { dest.Elements.Add(new PdfName("/XYZ")); dest.Elements.Add(PdfNull.Value); dest.Elements.Add(new PdfReal(y)); dest.Elements.Add(PdfNull.Value); }
                else dest.Elements.Add(new PdfName("/Fit"));
                e["/Dest"] = dest;
            }
            // A visible link gets its border drawn; an invisible one has no appearance.
            if (!s.BorderVisible) return;
        }
        // The appearance is built last, once the spec has its final form. A kept stamp appearance
        // is put back in place of the /AP that Owned removal dropped.
        e["/AP"] = keep ?? Appearance(doc, s, rect);
    }

    static PdfDictionary FileSpec(PdfDocument doc, string name, byte[] data)
    {
        // The file data goes into its own stream. /Params /Size records the data length in bytes.
        var file = PdfLow.Stream(doc, data);
        file.Elements["/Type"] = new PdfName("/EmbeddedFile");
        var ps = new PdfDictionary(doc);
        ps.Elements["/Size"] = new PdfInteger(data.Length);
        file.Elements["/Params"] = ps;
        var ef = new PdfDictionary(doc);
        // /F and /UF point at the same stream, and the name is stored under both keys too. Read
        // prefers /UF for the file name.
        ef.Elements["/F"] = file.Reference;
        ef.Elements["/UF"] = file.Reference;
        var spec = new PdfDictionary(doc);
        spec.Elements["/Type"] = new PdfName("/Filespec");
        spec.Elements["/F"] = PdfLow.Text(name);
        spec.Elements["/UF"] = PdfLow.Text(name);
        spec.Elements["/EF"] = ef;
        return spec;
    }

    /// <summary>A /Measure dictionary (ISO 32000 12.9): the ratio as text and the factors for lengths and areas.</summary>
    static PdfDictionary Measure(PdfDocument doc, MeasureScale m)
    {
        PdfArray Fmt(string unit, double factor)
        {
            var f = new PdfDictionary(doc);
            f.Elements["/U"] = PdfLow.Text(unit);
            f.Elements["/C"] = new PdfReal(factor);
            // /D is the denominator for displayed precision: 2 decimals give 100. ReadScale turns
            // it back with log10.
            f.Elements["/D"] = new PdfInteger((int)Math.Pow(10, m.Decimals));
            var a = new PdfArray(doc);
            a.Elements.Add(f);
            return a;
        }
        var d = new PdfDictionary(doc);
        d.Elements["/Type"] = new PdfName("/Measure");
        d.Elements["/Subtype"] = new PdfName("/RL");
        d.Elements["/R"] = PdfLow.Text(m.Ratio);
        // /X converts page points into real units through RealPerPoint. Distance and area then
        // count in those units with factor 1.
        d.Elements["/X"] = Fmt(m.RealUnit, m.RealPerPoint);
        d.Elements["/D"] = Fmt(m.RealUnit, 1);
        d.Elements["/A"] = Fmt(m.RealUnit + "²", 1);
        return d;
    }

    /// <summary>The rectangle the annotation covers: from its geometry where it has one, else its Rect.</summary>
    static RectD Bounds(AnnotSpec s)
    {
        // The geometry is widened by half the border, and by a cloud's bulge when there is one.
        // Example: border 2 with clouds gives pad = 1 + (4 + 2) = 7.
        double pad = s.BorderWidth / 2 + (s.Cloudy ? Cloud(s.BorderWidth) : 0);
        RectD r = s.Subtype switch
        {
            AnnotSubtype.Highlight or AnnotSubtype.Underline or AnnotSubtype.StrikeOut or AnnotSubtype.Squiggly or AnnotSubtype.Redact when s.Quads.Count > 0
                => s.Quads.Aggregate(default(RectD), (u, q) => u.Union(q)),
            AnnotSubtype.Ink when s.Ink.Any(st => st.Count > 0) => Around(s.Ink.SelectMany(p => p)).Inflate(pad + 1),
            AnnotSubtype.Polygon or AnnotSubtype.PolyLine when s.Vertices.Count > 0 => Around(s.Vertices).Inflate(pad + 1),
            AnnotSubtype.Line when s.Start is { } a && s.End is { } b => Around([a, b]).Inflate(pad + Arrow(s.BorderWidth) + 1),
            AnnotSubtype.FreeText when s.Callout.Count > 0 => Around(s.Callout).Inflate(Arrow(s.BorderWidth) + 1).Union(s.TextBox ?? s.Rect),
            _ => s.Rect,
        };
        // A measurement label is included, so its text stays inside /Rect and inside the
        // appearance's BBox.
        if (Label(s) is { } l) r = r.Union(l.Box);
        // A rectangle without area still gets one, so every viewer can hit and draw it.
        return new RectD(r.X, r.Y, Math.Max(r.W, 1), Math.Max(r.H, 1));
    }

    /// <summary>
    /// Requires at least one point, because Min and Max throw on an empty list. The cases in Bounds
    /// check Count or Any before calling it.
    /// </summary>
    static RectD Around(IEnumerable<PointD> pts)
    {
        var l = pts.ToList();
        return RectD.FromPoints(l.Min(p => p.X), l.Min(p => p.Y), l.Max(p => p.X), l.Max(p => p.Y));
    }

    /// <summary>
    /// The arrowhead length and the cloud bulge radius grow with the border width: border 1 gives
    /// an arrow of 7 and a radius of 5.
    /// </summary>
    static double Arrow(double bw) => 4 + 3 * bw;
    static double Cloud(double bw) => 4 + bw;

    /// <summary>Where a measurement's label goes: above the middle of a line, in the centre of an
    /// area, after the last vertex of a path.</summary>
    static (double X, double Y, RectD Box)? Label(AnnotSpec s)
    {
        // w is the label's width in Helvetica metrics at the spec's font size, and h is the font
        // size itself.
        if (s.MeasureLabel.Length == 0) return null;
        double w = WinAnsi.Measure(s.MeasureLabel, s.FontSize), h = s.FontSize;
        (double x, double y) = s.Subtype switch
        {
            AnnotSubtype.Line when s.Start is { } a && s.End is { } b => ((a.X + b.X) / 2 - w / 2, (a.Y + b.Y) / 2 + 3),
            AnnotSubtype.Polygon when s.Vertices.Count > 0 => (s.Vertices.Average(p => p.X) - w / 2, s.Vertices.Average(p => p.Y) - h / 3),
            AnnotSubtype.PolyLine when s.Vertices.Count > 0 => (s.Vertices[^1].X + 4, s.Vertices[^1].Y + 3),
            _ => (s.Rect.X, s.Rect.MaxY + 3),
        };
        // The hit box runs from a quarter of the size below the baseline to 1.2 sizes high, with 1
        // point spare on each side. Example: size 10 and width 40 on a line from (0, 0) to (100,
        // 0) give x = 30, y = 3 and box (29, 0.5, 42, 12).
        return (x, y, new RectD(x - 1, y - h * 0.25, w + 2, h * 1.2));
    }

    // ───────────────────────── appearance streams ─────────────────────────

    static string N(double v) => ContentBuilder.N(v);

    /// <summary>One form XObject under construction: content in coordinates relative to the
    /// annotation rectangle's lower-left corner, and its resources.</summary>
    sealed class Ap(PdfDocument doc, RectD rect)
    {
        /// <summary>
        /// Drawing operators collect here, and Finish wraps them into the form stream.
        /// </summary>
        public readonly ContentBuilder C = new();
        readonly PdfDictionary _fonts = new(doc), _states = new(doc), _images = new(doc);
        /// <summary>
        /// The form's BBox starts at 0, 0, so page coordinates are moved by the rectangle's
        /// lower-left corner.
        /// </summary>
        public double X(double x) => x - rect.X;
        public double Y(double y) => y - rect.Y;

        public string Font(bool bold)
        {
            string name = bold ? "HeBo" : "Helv";
            // Each font is created once per appearance (??=). The names HeBo and Helv match those
            // in /DA.
            _fonts.Elements["/" + name] ??= Annotations.Appearance.StandardFont(doc, bold ? "Helvetica-Bold" : "Helvetica");
            return name;
        }

        public void State(double opacity, bool multiply)
        {
            // Full opacity without blending needs no graphics state.
            if (opacity >= 1 && !multiply) return;
            var gs = new PdfDictionary(doc);
            gs.Elements["/Type"] = new PdfName("/ExtGState");
            // The same alpha applies to stroking and filling, clamped to 0–1. Multiply blending is
            // used for highlights and lets the text underneath show through. Every call writes the
            // single /GS0 entry.
            gs.Elements["/CA"] = gs.Elements["/ca"] = new PdfReal(Math.Round(Math.Clamp(opacity, 0, 1), 4));
            if (multiply) gs.Elements["/BM"] = new PdfName("/Multiply");
            _states.Elements["/GS0"] = gs;
            C.Op("/GS0 gs");
        }

        public string Image(byte[] data)
        {
            var img = new PdfImage(doc, XImage.FromStream(new MemoryStream(data)));
            doc.Internals.AddObject(img);
            // The appearance holds one image, named Im0.
            _images.Elements["/Im0"] = img.Reference;
            return "Im0";
        }

        public PdfDictionary Finish()
        {
            var form = PdfLow.Stream(doc, C.Bytes());
            form.Elements["/Type"] = new PdfName("/XObject");
            form.Elements["/Subtype"] = new PdfName("/Form");
            // The BBox spans the annotation rectangle from 0, 0. This matches the X and Y
            // translation used for all content.
            form.Elements["/BBox"] = PdfLow.Floats(doc, 0, 0, rect.W, rect.H);
            var res = new PdfDictionary(doc);
            // Only non-empty resource groups are written.
            if (_fonts.Elements.Count > 0) res.Elements["/Font"] = _fonts;
            if (_states.Elements.Count > 0) res.Elements["/ExtGState"] = _states;
            if (_images.Elements.Count > 0) res.Elements["/XObject"] = _images;
            form.Elements["/Resources"] = res;
            var ap = new PdfDictionary(doc);
            // Only a normal (/N) appearance is produced.
            ap.Elements["/N"] = form.Reference;
            return ap;
        }
    }

    static PdfDictionary Appearance(PdfDocument doc, AnnotSpec s, RectD rect)
    {
        var ap = new Ap(doc, rect);
        var c = ap.C;
        double w = rect.W, h = rect.H, bw = s.BorderWidth;
        string Pt(PointD p) => $"{N(ap.X(p.X))} {N(ap.Y(p.Y))}";
        // Save and the Restore at the end keep every colour, width and dash setting inside this
        // appearance.
        c.Save();
        // Only highlights use multiply blending.
        ap.State(s.Opacity, s.Subtype == AnnotSubtype.Highlight);
        c.Stroke(s.Color).Fill(s.Interior ?? s.Color).Op($"{N(bw)} w");
        if (s.Dash is { Length: > 0 } dash) c.Op($"[{string.Join(" ", dash.Select(N))}] 0 d");
        // Without an interior the shape is only stroked. With an interior it is filled and stroked
        // (B), or just filled (f) when the border width is 0.
        string paint = s.Interior is null ? "S" : bw > 0 ? "B" : "f";
        switch (s.Subtype)
        {
            case AnnotSubtype.Highlight:
                // A highlight fills each quad. The opacity and blend set above apply to these
                // fills.
                foreach (var q in s.Quads) c.Op($"{N(ap.X(q.X))} {N(ap.Y(q.Y))} {N(q.W)} {N(q.H)} re f");
                break;
            case AnnotSubtype.Underline or AnnotSubtype.StrikeOut:
                foreach (var q in s.Quads)
                {
                    // The line width is at least 0.5 and grows with line height. An underline sits
                    // one line width above the bottom, and a strike-out at 40 % of the height.
                    // Example: H = 14 gives width 1, underline at bottom + 1 and strike at bottom
                    // + 5.6.
                    double lw = Math.Max(0.5, q.H / 14), y = ap.Y(q.Y) + (s.Subtype == AnnotSubtype.Underline ? lw : q.H * 0.4);
                    c.Op($"{N(lw)} w {N(ap.X(q.X))} {N(y)} m {N(ap.X(q.Right))} {N(y)} l S");
                }
                break;
            case AnnotSubtype.Squiggly:
                foreach (var q in s.Quads)
                {
                    // The wave's amplitude is at least 1 and a twelfth of the height, with one
                    // peak per step. Example: H = 24 gives amp 2, step 4, a centre at bottom + 2,
                    // and points at x = 4 (up 1.6) and x = 8 (down 1.6).
                    double amp = Math.Max(1, q.H / 12), step = amp * 2, y = ap.Y(q.Y) + amp;
                    var sb = new StringBuilder($"{N(Math.Max(0.5, q.H / 20))} w {N(ap.X(q.X))} {N(y)} m");
                    for (double x = step; x <= q.W; x += step) sb.Append($" {N(ap.X(q.X) + x)} {N(y + ((int)(x / step) % 2 == 1 ? amp : -amp) * 0.8)} l");
                    c.Op(sb + " S");
                }
                break;
            case AnnotSubtype.Square or AnnotSubtype.Link:
                // The cloud's corners are inset by half the border plus one bulge radius, so the
                // bulges stay inside the rectangle that Bounds padded.
                if (s.Cloudy) c.Op(CloudPath([new(bw / 2 + Cloud(bw), bw / 2 + Cloud(bw)), new(w - bw / 2 - Cloud(bw), bw / 2 + Cloud(bw)), new(w - bw / 2 - Cloud(bw), h - bw / 2 - Cloud(bw)), new(bw / 2 + Cloud(bw), h - bw / 2 - Cloud(bw))], Cloud(bw)) + " " + paint);
                else c.Op($"{N(bw / 2)} {N(bw / 2)} {N(w - bw)} {N(h - bw)} re {paint}");
                break;
            case AnnotSubtype.Circle:
                // The radii are reduced by half the border, so the stroke stays inside the BBox.
                c.Op(Ellipse(w / 2, h / 2, w / 2 - bw / 2, h / 2 - bw / 2) + " " + paint);
                break;
            case AnnotSubtype.Line when s.Start is { } a && s.End is { } b:
                c.Op($"{Pt(a)} m {Pt(b)} l S");
                // Each ending points away from the other end of the line. It is filled only when
                // the line has an interior colour.
                c.Op(Ending(s.StartEnding, ap.X(a.X), ap.Y(a.Y), a.X - b.X, a.Y - b.Y, Arrow(bw), s.Interior is not null));
                c.Op(Ending(s.EndEnding, ap.X(b.X), ap.Y(b.Y), b.X - a.X, b.Y - a.Y, Arrow(bw), s.Interior is not null));
                break;
            case AnnotSubtype.Polygon or AnnotSubtype.PolyLine when s.Vertices.Count > 0:
                bool closed = s.Subtype == AnnotSubtype.Polygon;
                // Only closed polygons get clouds. A polyline stays open and is only stroked.
                if (closed && s.Cloudy) c.Op(CloudPath([.. s.Vertices.Select(p => new PointD(ap.X(p.X), ap.Y(p.Y)))], Cloud(bw)) + " " + paint);
                else c.Op($"{Pt(s.Vertices[0])} m {string.Join(" ", s.Vertices.Skip(1).Select(p => Pt(p) + " l"))} {(closed ? "h " + paint : "S")}");
                break;
            case AnnotSubtype.Ink:
                // Round caps and joins. A stroke of one point draws a line to itself, which with
                // round caps shows as a dot.
                c.Op("1 J 1 j");
                foreach (var st in s.Ink.Where(st => st.Count > 0))
                    c.Op($"{Pt(st[0])} m {string.Join(" ", (st.Count > 1 ? st.Skip(1) : st).Select(p => Pt(p) + " l"))} S");
                break;
            case AnnotSubtype.Text:
                // A speech bubble with three lines of text in it.
                c.Op($"0.5 w 0.3 0.3 0.3 RG 0.5 {N(h * 0.3)} {N(w - 1)} {N(h * 0.7 - 0.5)} re {N(w * 0.25)} {N(h * 0.3)} m {N(w * 0.2)} 0.5 l {N(w * 0.5)} {N(h * 0.3)} l B");
                for (int i = 1; i <= 3; i++) c.Op($"{N(w * 0.2)} {N(h * (0.3 + 0.7 * i / 4))} m {N(w * 0.8)} {N(h * (0.3 + 0.7 * i / 4))} l S");
                break;
            case AnnotSubtype.Caret:
                // A filled caret: a triangle with a notch at 30 % of the height.
                c.Op($"0 0 m {N(w / 2)} {N(h)} l {N(w)} 0 l {N(w / 2)} {N(h * 0.3)} l h f");
                break;
            case AnnotSubtype.FileAttachment:
                // A sheet with a folded corner.
                c.Op($"1 1 1 rg 0.8 w 1 1 m 1 {N(h - 1)} l {N(w * 0.6)} {N(h - 1)} l {N(w - 1)} {N(h * 0.7)} l {N(w - 1)} 1 l h B {N(w * 0.6)} {N(h - 1)} m {N(w * 0.6)} {N(h * 0.7)} l {N(w - 1)} {N(h * 0.7)} l S");
                break;
            case AnnotSubtype.Redact:
                // A redaction is only outlined here. Without quads it covers the whole rectangle,
                // whose X and Y here are 0.
                foreach (var q in s.Quads.Count > 0 ? s.Quads : [rect]) c.Op($"{N(ap.X(q.X))} {N(ap.Y(q.Y))} {N(q.W)} {N(q.H)} re S");
                break;
            case AnnotSubtype.FreeText:
                FreeText(ap, s, rect);
                break;
            case AnnotSubtype.Stamp:
                Stamp(ap, s, rect);
                break;
        }
        if (Label(s) is { } lab)
            c.Fill(s.Color).Text(ap.Font(false), s.FontSize, ap.X(lab.X), ap.Y(lab.Y), s.MeasureLabel);
        c.Restore();
        return ap.Finish();
    }

    static void FreeText(Ap ap, AnnotSpec s, RectD rect)
    {
        var c = ap.C;
        double bw = s.BorderWidth;
        // With a callout the text sits in TextBox, or in Rect when TextBox is missing. Otherwise
        // it fills the whole annotation rectangle.
        var box = s.Callout.Count > 0 ? s.TextBox ?? s.Rect : rect;
        if (s.Callout.Count > 0)
        {
            var pts = s.Callout.Select(p => new PointD(ap.X(p.X), ap.Y(p.Y))).ToList();
            c.Op($"{N(Math.Max(bw, 0.5))} w {N(pts[0].X)} {N(pts[0].Y)} m {string.Join(" ", pts.Skip(1).Select(p => $"{N(p.X)} {N(p.Y)} l"))} S");
            // The arrow sits at the first callout point, and its direction comes from the first
            // two points.
            c.Op(Ending(LineEnding.OpenArrow, pts[0].X, pts[0].Y, pts[0].X - pts[1].X, pts[0].Y - pts[1].Y, Arrow(bw), false));
        }
        double bx = ap.X(box.X), by = ap.Y(box.Y);
        // A frame is drawn only when there is an interior or a border, inset by half the border.
        if (s.Interior is not null || bw > 0)
            c.Op($"{N(bx + bw / 2)} {N(by + bw / 2)} {N(box.W - bw)} {N(box.H - bw)} re {(s.Interior is null ? "S" : bw > 0 ? "B" : "f")}");
        // The text is laid out in an upright frame that is turned with the page.
        var f = Annotations.Appearance.TextFrame(box, s.PageRotation);
        // The frame's matrix turns the text with the page rotation. Its offset is added to the
        // box's corner inside the form.
        c.Save().Cm(f.A, f.B, f.C, f.D, bx + f.E, by + f.F);
        // Clipping to the frame keeps overflowing lines from drawing outside the box.
        c.Op($"0 0 {N(f.W)} {N(f.H)} re W n");
        // Example: border 1 and size 12 give padding 3, line spacing 14.04 and a first baseline at
        // f.H − 3 − 10.8.
        double pad = bw + 2, size = s.FontSize, lead = size * 1.17;
        // Lines wrap to the frame width minus padding on both sides, measured in the same font
        // used for drawing.
        var lines = TextWrap.Wrap(s.Contents, f.W - 2 * pad, t => WinAnsi.Measure(t, size, s.Bold));
        string font = ap.Font(s.Bold);
        c.Fill(s.FontColor);
        for (int i = 0; i < lines.Count; i++)
        {
            double lw = WinAnsi.Measure(lines[i], size, s.Bold);
            double x = s.Align switch { 1 => (f.W - lw) / 2, 2 => f.W - pad - lw, _ => pad };
            c.Text(font, size, x, f.H - pad - size * 0.9 - i * lead, lines[i]);
        }
        c.Restore();
    }

    static void Stamp(Ap ap, AnnotSpec s, RectD rect)
    {
        var c = ap.C;
        // The frame covers the whole appearance and is turned with the page, so stamp text stays
        // upright for the reader.
        var f = Annotations.Appearance.TextFrame(new RectD(0, 0, rect.W, rect.H), s.PageRotation);
        c.Cm(f.A, f.B, f.C, f.D, f.E, f.F);
        double w = f.W, h = f.H;
        if (s.Image is not null)
        {
            // Images are painted into a unit square, so scaling by w and h stretches the image
            // over the frame. An image stamp gets no border or text.
            c.Save().Cm(w, 0, 0, h, 0, 0).Do(ap.Image(s.Image)).Restore();
            return;
        }
        // The border is at least 1.5 wide. i is half of it, which keeps the stroke inside the
        // frame.
        double bw = Math.Max(s.BorderWidth, 1.5), i = bw / 2;
        switch (s.StampShape)
        {
            case "rect": c.Op($"{N(i)} {N(i)} {N(w - bw)} {N(h - bw)} re S"); break;
            case "ellipse": c.Op(Ellipse(w / 2, h / 2, w / 2 - i, h / 2 - i) + " S"); break;
            case "double": c.Op($"{N(i)} {N(i)} {N(w - bw)} {N(h - bw)} re S {N(i + 2 * bw)} {N(i + 2 * bw)} {N(w - 5 * bw)} {N(h - 5 * bw)} re S"); break;
            // An unknown or empty shape draws a rounded rectangle with corner radius 20 % of the
            // shorter side.
            default: c.Op(RoundRect(i, i, w - bw, h - bw, Math.Min(h, w) * 0.2) + " S"); break;
        }
        bool sub = s.StampSubText.Length > 0;
        // The width the text may use: 70 % inside an ellipse, otherwise the frame minus the border
        // space.
        double inner = s.StampShape == "ellipse" ? w * 0.7 : w - 4 * bw - 6;
        // The text gets the smaller of a height-based size and the size that fits `inner`. Measure
        // at size 1 gives the width per unit of size. Example: h = 40, w = 120, border 1.5 and a
        // width of 5 per unit give inner 108 and size min(24, 21.6) = 21.6, with a baseline at (40
        // − 15.55) / 2 ≈ 12.2.
        double size = Math.Min(h * (sub ? 0.42 : 0.6), inner / Math.Max(1, WinAnsi.Measure(s.StampText, 1, true)));
        double y = sub ? h * 0.45 : (h - size * 0.72) / 2;
        c.Fill(s.Color).Text(ap.Font(true), size, (w - WinAnsi.Measure(s.StampText, size, true)) / 2, y, s.StampText);
        if (sub)
        {
            // The sub-text is at most a fifth of the height and 60 % of the main size, and also
            // must fit `inner`. It is centred below the main line.
            double ss = Math.Min(Math.Min(h * 0.2, size * 0.6), inner / Math.Max(1, WinAnsi.Measure(s.StampSubText, 1)));
            c.Text(ap.Font(false), ss, (w - WinAnsi.Measure(s.StampSubText, ss)) / 2, h * 0.45 - ss * 1.3, s.StampSubText);
        }
    }

    /// <summary>A line ending at (x, y); (dx, dy) points outwards along the line.</summary>
    static string Ending(LineEnding e, double x, double y, double dx, double dy, double size, bool filled)
    {
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length direction gives no ending, so the division below is never by zero.
        if (len == 0 || e == LineEnding.None) return "";
        // u is the unit vector outwards, p is its left-hand perpendicular. P(along, across) places
        // points relative to the line's end.
        double ux = dx / len, uy = dy / len, px = -uy, py = ux;
        string P(double along, double across) => $"{N(x + ux * along + px * across)} {N(y + uy * along + py * across)}";
        // Example: end (0, 0), outward direction (1, 0) and size 7 give an open arrow through (−7,
        // 3.5), (0, 0) and (−7, −3.5).
        return e switch
        {
            LineEnding.OpenArrow => $"{P(-size, size / 2)} m {P(0, 0)} l {P(-size, -size / 2)} l S",
            LineEnding.ClosedArrow => $"{P(-size, size / 2)} m {P(0, 0)} l {P(-size, -size / 2)} l h {(filled ? "B" : "S")}",
            LineEnding.Circle => Ellipse(x, y, size / 2, size / 2) + (filled ? " B" : " S"),
            LineEnding.Square => $"{P(size / 2, size / 2)} m {P(size / 2, -size / 2)} l {P(-size / 2, -size / 2)} l {P(-size / 2, size / 2)} l h {(filled ? "B" : "S")}",
            LineEnding.Butt => $"{P(0, size / 2)} m {P(0, -size / 2)} l S",
            _ => "",
        };
    }

    /// <summary>
    /// The well-known cubic Bézier factor for a quarter circle, 4/3·(√2 − 1) ≈ 0.5523.
    /// </summary>
    const double K = 0.5523;

    /// <summary>A closed ellipse path of four Bézier arcs.</summary>
    internal static string Ellipse(double cx, double cy, double rx, double ry) =>
        $"{N(cx + rx)} {N(cy)} m " +
        $"{N(cx + rx)} {N(cy + ry * K)} {N(cx + rx * K)} {N(cy + ry)} {N(cx)} {N(cy + ry)} c " +
        $"{N(cx - rx * K)} {N(cy + ry)} {N(cx - rx)} {N(cy + ry * K)} {N(cx - rx)} {N(cy)} c " +
        $"{N(cx - rx)} {N(cy - ry * K)} {N(cx - rx * K)} {N(cy - ry)} {N(cx)} {N(cy - ry)} c " +
        $"{N(cx + rx * K)} {N(cy - ry)} {N(cx + rx)} {N(cy - ry * K)} {N(cx + rx)} {N(cy)} c h";

    /// <summary>
    /// The straight edges stop r short of each corner, and each corner is a quarter arc with its
    /// control points K·r along the edges.
    /// </summary>
    static string RoundRect(double x, double y, double w, double h, double r) =>
        $"{N(x + r)} {N(y)} m {N(x + w - r)} {N(y)} l {N(x + w - r + r * K)} {N(y)} {N(x + w)} {N(y + r - r * K)} {N(x + w)} {N(y + r)} c " +
        $"{N(x + w)} {N(y + h - r)} l {N(x + w)} {N(y + h - r + r * K)} {N(x + w - r + r * K)} {N(y + h)} {N(x + w - r)} {N(y + h)} c " +
        $"{N(x + r)} {N(y + h)} l {N(x + r - r * K)} {N(y + h)} {N(x)} {N(y + h - r + r * K)} {N(x)} {N(y + h - r)} c " +
        $"{N(x)} {N(y + r)} l {N(x)} {N(y + r - r * K)} {N(x + r - r * K)} {N(y)} {N(x + r)} {N(y)} c h";

    /// <summary>A cloudy border: half circles of about radius r bulging outwards along each edge of a polygon.</summary>
    static string CloudPath(IReadOnlyList<PointD> pts, double r)
    {
        // Orientation decides which side is outside: counter-clockwise polygons bulge to the right of each edge.
        double area = 0;
        // The shoelace sum gives twice the signed area, which is positive for counter-clockwise
        // points in PDF's upward y. It then bulges to the right of each edge (side −1).
        for (int i = 0; i < pts.Count; i++) area += pts[i].X * pts[(i + 1) % pts.Count].Y - pts[(i + 1) % pts.Count].X * pts[i].Y;
        double side = area > 0 ? -1 : 1;
        var sb = new StringBuilder($"{N(pts[0].X)} {N(pts[0].Y)} m");
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % pts.Count];
            double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            // Each edge is split into arcs about 2r long, at least one. Example: an edge 50 long
            // with r = 5 gives 5 arcs.
            int n = Math.Max(1, (int)Math.Round(len / (2 * r)));
            // The normal has 4/3 of the chord's length. Control points at half of that, 2/3 of the
            // chord, are 4/3 of the half-chord radius out, which approximates a half circle with
            // one cubic.
            double ux = (b.X - a.X) / n, uy = (b.Y - a.Y) / n, nx = -uy * side * 4 / 3, ny = ux * side * 4 / 3;
            for (int k = 0; k < n; k++)
            {
                double x0 = a.X + ux * k, y0 = a.Y + uy * k, x1 = x0 + ux, y1 = y0 + uy;
                sb.Append($" {N(x0 + nx * 0.5)} {N(y0 + ny * 0.5)} {N(x1 + nx * 0.5)} {N(y1 + ny * 0.5)} {N(x1)} {N(y1)} c");
            }
        }
        return sb.Append(" h").ToString();
    }

    // ───────────────────────── reading ─────────────────────────

    /// <summary>The spec of an annotation dictionary; null for popups, widgets and unknown subtypes.
    /// quarterTurns is the page's rotation, which text appearances are drawn upright against.</summary>
    public static AnnotSpec? Read(PdfDictionary annot, int page, int quarterTurns)
    {
        // Subtype names match case-sensitively. Popups, widgets and names outside the enum give
        // null.
        if (!Enum.TryParse<AnnotSubtype>(PdfLow.Str(annot, "/Subtype"), false, out var sub)
            || sub is AnnotSubtype.Unknown or AnnotSubtype.Popup or AnnotSubtype.Widget) return null;
        var e = annot.Elements;
        var r = PdfLow.ReadFloats(e["/Rect"]);
        // FromPoints orders the corners. A malformed /Rect leaves the default rectangle.
        var rect = r.Length == 4 ? RectD.FromPoints(r[0], r[1], r[2], r[3]) : default;
        var bs = PdfLow.Dict(e["/BS"]);
        var border = PdfLow.ReadFloats(e["/Border"]);
        var da = PdfLow.Str(annot, "/DA").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Positions of the Tf and rg operators in /DA. FontSize, Bold and FontColor read the
        // tokens just before them.
        int tf = Array.IndexOf(da, "Tf"), rg = Array.IndexOf(da, "rg");
        int flags = PdfLow.Resolve(e["/F"]) is PdfInteger fi ? fi.Value : 0;
        var cl = Points(e["/CL"]);
        var rd = PdfLow.ReadFloats(e["/RD"]);
        // Non-string entries of the stamp array become "".
        var stamp = PdfLow.Array(e["/TALMERIOStamp"])?.Elements.Select(x => (PdfLow.Resolve(x) as PdfString)?.Value ?? "").ToArray() ?? [];
        // Ending names outside LineEnding become None.
        var le = PdfLow.Array(e["/LE"])?.Elements.Select(x => Enum.TryParse<LineEnding>((PdfLow.Resolve(x) as PdfName)?.Value.TrimStart('/'), out var v) ? v : LineEnding.None).ToArray() ?? [];
        var line = PdfLow.ReadFloats(e["/L"]);
        var fs = PdfLow.Dict(e["/FS"]);
        var (destPage, destY) = Destination(annot);
        // Missing values get defaults: red colour, opacity 1, border width from /BS /W, else from
        // the third /Border number, else 1.
        var spec = new AnnotSpec
        {
            Subtype = sub, Page = page, Rect = rect,
            Color = Color(e["/C"]) ?? Rgb.Red,
            Interior = Color(e["/IC"]),
            Opacity = Number(e["/CA"]) ?? 1,
            BorderWidth = (bs is null ? null : Number(bs.Elements["/W"])) ?? (border.Length >= 3 ? border[2] : 1),
            Dash = bs is null ? null! : PdfLow.ReadFloats(bs.Elements["/D"]) is { Length: > 0 } dd ? dd : null!,
            Contents = PdfLow.Str(annot, "/Contents"),
            Author = PdfLow.Str(annot, "/T"),
            Subject = PdfLow.Str(annot, "/Subj"),
            Name = PdfLow.Str(annot, "/NM"),
            Created = ParseDate(PdfLow.Str(annot, "/CreationDate")) ?? ParseDate(PdfLow.Str(annot, "/M")) ?? DateTimeOffset.Now,
            PageRotation = quarterTurns,
            Intent = PdfLow.Str(annot, "/IT"),
            Quads = Quads(e["/QuadPoints"]),
            Ink = PdfLow.Array(e["/InkList"])?.Elements.Select(st => (IReadOnlyList<PointD>)Points(st)).ToList() ?? [],
            Vertices = Points(e["/Vertices"]),
            Start = line.Length == 4 ? new PointD(line[0], line[1]) : null,
            End = line.Length == 4 ? new PointD(line[2], line[3]) : null,
            StartEnding = cl.Count == 0 && le.Length > 0 ? le[0] : LineEnding.None,
            EndEnding = cl.Count == 0 && le.Length > 1 ? le[1] : LineEnding.None,
            FontSize = tf > 0 && double.TryParse(da[tf - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var size) ? size : 12,
            FontColor = rg >= 3 ? new Rgb(D(da[rg - 3]), D(da[rg - 2]), D(da[rg - 1])) : Rgb.Black,
            Bold = tf > 1 && da[tf - 2] == "/HeBo",
            Align = PdfLow.Resolve(e["/Q"]) is PdfInteger q ? q.Value : 0,
            Callout = cl,
            TextBox = cl.Count > 0 && rd.Length == 4 ? RectD.FromPoints(rect.X + rd[0], rect.Y + rd[1], rect.Right - rd[2], rect.MaxY - rd[3]) : null,
            Cloudy = PdfLow.Dict(e["/BE"]) is { } be && PdfLow.Str(be, "/S") == "C",
            Icon = sub is AnnotSubtype.Text or AnnotSubtype.FileAttachment && PdfLow.Str(annot, "/Name") is { Length: > 0 } icon ? icon : "Comment",
            OpenPopup = PdfLow.Resolve(e["/Open"]) is PdfBoolean { Value: true },
            FileData = fs is null ? null! : Attachments.Decode(Attachments.FileStream(fs)),
            FileName = fs is null ? "" : PdfLow.Str(fs, "/UF") is { Length: > 0 } uf ? uf : PdfLow.Str(fs, "/F"),
            StampText = stamp.ElementAtOrDefault(0) ?? "",
            StampSubText = stamp.ElementAtOrDefault(1) ?? "",
            StampShape = stamp.ElementAtOrDefault(2) ?? "",
            Uri = PdfLow.Dict(e["/A"]) is { } act ? PdfLow.Str(act, "/URI") : "",
            DestPage = destPage,
            DestY = destY,
            BorderVisible = sub == AnnotSubtype.Link && (bs is not null ? (Number(bs.Elements["/W"]) ?? 1) > 0 : border.Length < 3 || border[2] > 0),
            MeasureLabel = PdfLow.Str(annot, "/TALMERIOLabel"),
            Scale = PdfLow.Dict(e["/Measure"]) is { } m ? ReadScale(m)! : null!,
            State = PdfLow.Str(annot, "/State"),
            StateModel = PdfLow.Str(annot, "/StateModel"),
            OverlayText = PdfLow.Str(annot, "/OverlayText"),
            Hidden = (flags & Hidden) != 0,
            Locked = (flags & Locked) != 0,
        };
        return spec;
    }

    /// <summary>
    /// An unparsable number gives 0.
    /// </summary>
    static double D(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// References are resolved first. Both real and integer numbers are accepted, and anything else
    /// is null.
    /// </summary>
    internal static double? Number(PdfItem? item) => PdfLow.Resolve(item) switch
    {
        PdfReal r => r.Value,
        PdfInteger i => i.Value,
        _ => null,
    };

    /// <summary>A colour array: one number is grey, three RGB, four CMYK; empty or missing is none.</summary>
    internal static Rgb? Color(PdfItem? item)
    {
        // CMYK is turned into RGB as (1 − c)(1 − k) per channel. Example: 0 1 1 0 gives pure red.
        var v = PdfLow.ReadFloats(item);
        return v.Length switch
        {
            1 => new Rgb(v[0], v[0], v[0]),
            3 => new Rgb(v[0], v[1], v[2]),
            4 => new Rgb((1 - v[0]) * (1 - v[3]), (1 - v[1]) * (1 - v[3]), (1 - v[2]) * (1 - v[3])),
            _ => null,
        };
    }

    static List<PointD> Points(PdfItem? item)
    {
        var v = PdfLow.ReadFloats(item);
        // Numbers are taken in pairs, and an odd last number is dropped.
        return [.. Enumerable.Range(0, v.Length / 2).Select(i => new PointD(v[2 * i], v[2 * i + 1]))];
    }

    static List<RectD> Quads(PdfItem? item)
    {
        var v = PdfLow.ReadFloats(item);
        var list = new List<RectD>();
        // Each quad takes eight numbers, and an incomplete tail is ignored. Taking min and max
        // accepts any corner order.
        for (int i = 0; i + 7 < v.Length; i += 8)
        {
            var xs = new[] { v[i], v[i + 2], v[i + 4], v[i + 6] };
            var ys = new[] { v[i + 1], v[i + 3], v[i + 5], v[i + 7] };
            list.Add(RectD.FromPoints(xs.Min(), ys.Min(), xs.Max(), ys.Max()));
        }
        return list;
    }

    /// <summary>The page index and top of a /Dest or GoTo action; (-1, null) when there is none.</summary>
    static (int Page, double? Y) Destination(PdfDictionary annot)
    {
        var dest = PdfLow.Array(annot.Elements["/Dest"]);
        // A /Dest entry comes first. Otherwise a GoTo action's /D array is used. Named
        // destinations are not arrays and give no page.
        if (dest is null && PdfLow.Dict(annot.Elements["/A"]) is { } a && PdfLow.Str(a, "/S") == "GoTo") dest = PdfLow.Array(a.Elements["/D"]);
        if (dest is null || dest.Elements.Count == 0 || annot.Owner is not { } doc) return (-1, null);
        int page = -1;
        // The page is found by comparing object numbers with each page's reference. A first
        // element that is not a reference leaves the page at −1.
        if (dest.Elements[0] is PdfReference pr)
            for (int p = 0; p < doc.PageCount && page < 0; p++)
                if (doc.Pages[p].Reference?.ObjectID == pr.ObjectID) page = p;
        // Only /XYZ destinations with at least four entries give a height. Its fourth element is
        // the top.
        double? y = dest.Elements.Count >= 4 && (PdfLow.Resolve(dest.Elements[1]) as PdfName)?.Value == "/XYZ" ? Number(dest.Elements[3]) : null;
        return (page, y);
    }

    static MeasureScale? ReadScale(PdfDictionary m)
    {
        // The ratio text must read number unit = number unit, as in "1 cm = 0.5 m", which gives 1,
        // cm, 0.5 and m.
        var match = Regex.Match(PdfLow.Str(m, "/R"), @"^\s*([\d.]+)\s*(\S+)\s*=\s*([\d.]+)\s*(\S+)\s*$");
        if (!match.Success) return null;
        // The decimals come from the first /X format's denominator: 100 gives 2. Without one, 2 is
        // used.
        int decimals = PdfLow.Array(m.Elements["/X"]) is { Elements.Count: > 0 } x && PdfLow.Dict(x.Elements[0]) is { } f && Number(f.Elements["/D"]) is { } dv
            ? (int)Math.Round(Math.Log10(Math.Max(1, dv))) : 2;
        return new MeasureScale(D(match.Groups[1].Value), match.Groups[2].Value, D(match.Groups[3].Value), match.Groups[4].Value, decimals);
    }

    /// <summary>A PDF date (D:yyyyMMddHHmmss+hh'mm'); null when it does not parse.</summary>
    static DateTimeOffset? ParseDate(string s)
    {
        // Only the year is required. A missing month or day counts as 1, a missing time of day as
        // 0, and Z or no sign as offset zero.
        var m = Regex.Match(s, @"^D:(\d{4})(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\d{2})?([Z+-])?(\d{2})?'?(\d{2})?");
        if (!m.Success) return null;
        int G(int i, int def) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : def;
        // The offset sign applies to hours and minutes together: "-05'30" gives −5 h 30 min.
        var offset = m.Groups[7].Value is "+" or "-" ? new TimeSpan(G(8, 0), G(9, 0), 0) * (m.Groups[7].Value == "-" ? -1 : 1) : TimeSpan.Zero;
        // Out-of-range parts such as month 13 make the constructor throw
        // ArgumentOutOfRangeException, which derives from ArgumentException and gives null.
        try { return new DateTimeOffset(G(1, 1), G(2, 1), G(3, 1), G(4, 0), G(5, 0), G(6, 0), offset); }
        catch (ArgumentException) { return null; }
    }
}
