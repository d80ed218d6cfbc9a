/*
 * Tests PdfSession, which holds the current PDF bytes and an open Pdfium document and applies
 * edits as undoable revisions. Edits arrive either as byte-to-byte functions through ApplyAsync or
 * as Pdfium mutations through ApplyPdfiumAsync. A successful edit replaces Bytes, advances
 * Version, sets Dirty and raises Changed with the caller's ChangeInfo. The protection tests stage
 * options on Security and check what SaveTo and BytesForSaving write, and how the password given
 * at open decides ReadOnly and ProtectionNeedsPasswords.
 */
using RalroVia.Core.Content;
using RalroVia.Core.Editing;
using RalroVia.Core.Engine;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;

namespace RalroVia.Tests;

public class SessionTests
{
    /// <summary>The rotate command's edit (AppCommands.Pages).</summary>
    static Func<byte[], byte[]> Rotate(int page, int degrees) => b => PageOps.Rotate(b, [page], degrees);

    /// <summary>
    /// Rotation is read in quarter turns: a 90 degree rotate reads back as 1, and 90 plus 270 reads
    /// back as 0.
    /// </summary>
    static int Rotation(PdfSession s, int page) => PdfiumThread.Invoke(() => s.Doc.Geometry[page].Rotation);

    /// <summary>
    /// Printing and extraction are always granted; modify switches content changes, annotations and
    /// assembly together.
    /// </summary>
    static PdfSecurityOptions Protection(string? user, string? owner, bool modify) =>
        new(user, owner, Print: true, PrintHighRes: true, ModifyContent: modify, ExtractText: true,
            ModifyAnnotations: modify, FillForms: true, Assemble: modify, ExtractForAccessibility: true);

    [Fact]
    public async Task EditChangesBytesVersionDirtyAndTellsListeners()
    {
        using var s = PdfSession.Open(TestPdf.Make("one", "two"));
        var before = s.Bytes;
        ChangeInfo? told = null;
        s.Changed += c => told = c;
        // The Changed handler must receive this same ChangeInfo instance, passed through
        // untouched.
        var change = ChangeInfo.ForPages(1);

        Assert.True(await s.ApplyAsync("rotate", Rotate(1, 90), change));

        Assert.NotSame(before, s.Bytes);
        Assert.Equal(1, s.Version);
        Assert.True(s.Dirty);
        Assert.Same(change, told);
        Assert.Equal(1, Rotation(s, 1));
        Assert.Equal(0, Rotation(s, 0));
    }

    [Fact]
    public async Task UndoAndRedoRestoreEachRevision()
    {
        using var s = PdfSession.Open(TestPdf.Make("one"));
        var r0 = s.Bytes;
        await s.ApplyAsync("rotate", Rotate(0, 90), null);
        var r1 = s.Bytes;
        await s.ApplyAsync("rotate", Rotate(0, 90), null);
        var r2 = s.Bytes;
        Assert.True(s.CanUndo);
        Assert.False(s.CanRedo);

        Assert.True(await s.UndoAsync());
        // Undo returns the exact earlier array instance, so revisions are stored rather than
        // recomputed.
        Assert.Same(r1, s.Bytes);
        Assert.Equal(1, Rotation(s, 0));
        Assert.True(await s.UndoAsync());
        Assert.Same(r0, s.Bytes);
        Assert.Equal(0, Rotation(s, 0));
        Assert.False(s.CanUndo);
        // With no history left, UndoAsync reports false instead of throwing.
        Assert.False(await s.UndoAsync());

        Assert.True(await s.RedoAsync());
        Assert.Same(r1, s.Bytes);
        // A new edit after an undo drops what could have been redone.
        await s.ApplyAsync("rotate", Rotate(0, 270), null);
        Assert.False(s.CanRedo);
        Assert.Equal(0, Rotation(s, 0));
        Assert.NotSame(r2, s.Bytes);
        // Version counts every move through the history, not its depth: two edits, two undos, one
        // redo and one more edit make 6.
        Assert.Equal(6, s.Version);
    }

    /// <summary>
    /// The edit mutates the open Pdfium document, yet the session must also serialize it into Bytes
    /// (checked by reopening them) and keep the prior bytes as a single undo step.
    /// </summary>
    [Fact]
    public async Task PdfiumEditIsOneUndoStep()
    {
        using var s = PdfSession.Open(TestPdf.Make("first"));
        var before = s.Bytes;
        ChangeInfo? told = null;
        s.Changed += c => told = c;
        var change = ChangeInfo.ForPages(0);

        // The add-text command's edit (AppCommands.Objects).
        Assert.True(await s.ApplyPdfiumAsync("add text", d => PageEditor.AddText(d, 0, 72, 400, "added line", 14, Rgb.Black, false), change));

        Assert.Same(change, told);
        Assert.Equal((1, true), (s.Version, s.Dirty));
        Assert.Contains("added line", PdfiumThread.Invoke(() => s.Doc.PageTextString(0)));
        using (var saved = PdfiumDocument.Open(s.Bytes))
            Assert.Contains("added line", PdfiumThread.Invoke(() => saved.PageTextString(0)));
        Assert.True(await s.UndoAsync());
        Assert.Same(before, s.Bytes);
        Assert.DoesNotContain("added line", PdfiumThread.Invoke(() => s.Doc.PageTextString(0)));
    }

    [Fact]
    public void StagedProtectionIsWrittenOnSaveAndKeptOnTheNextSave()
    {
        // A unique temporary path for each run; the finally block deletes it even when an
        // assertion fails.
        var path = Path.Combine(Path.GetTempPath(), PdfSession.NewSessionId() + ".pdf");
        try
        {
            using (var s = PdfSession.Open(TestPdf.Make("secret text")))
            {
                // Protection is staged by setting Changed and NewOptions. MarkDirty marks the
                // session unsaved without an edit, and SaveTo then writes the file and adopts the
                // path as FilePath and its file name as DisplayName.
                s.Security.Changed = true;
                s.Security.NewOptions = Protection("usr", "own", modify: false);
                s.MarkDirty();
                s.SaveTo(path);
                Assert.False(s.Dirty);
                Assert.Equal(path, s.FilePath);
                Assert.Equal(Path.GetFileName(path), s.DisplayName);
            }
            var saved = File.ReadAllBytes(path);
            Assert.Throws<PdfPasswordException>(() => PdfiumDocument.Open(saved));
            using (var d = PdfiumDocument.Open(saved, "usr"))
                Assert.Contains("secret text", PdfiumThread.Invoke(() => d.PageTextString(0)));

            // Reopened with the user password: restricted, so read-only, and saved with the same
            // protection again.
            using var again = PdfSession.FromDisk(path, "usr");
            Assert.True(again.Security.Encrypted);
            Assert.True(again.ReadOnly);
            Assert.False(again.ProtectionNeedsPasswords);
            // BytesForSaving re-applies the protection, so the result again demands the user
            // password and opens read-only.
            var resaved = again.BytesForSaving();
            Assert.Throws<PdfPasswordException>(() => PdfiumDocument.Open(resaved));
            using var third = PdfSession.Open(resaved, "usr");
            Assert.True(third.ReadOnly);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Opening with the user password and no modify rights makes the session read-only. Both Apply
    /// methods then return false and leave the bytes, the version, the dirty flag and the history
    /// unchanged.
    /// </summary>
    [Fact]
    public async Task ReadOnlySessionRefusesEdits()
    {
        var locked = PdfSecurity.Encrypt(TestPdf.Make("x"), Protection("usr", "own", modify: false));
        using var s = PdfSession.Open(locked, "usr");
        var before = s.Bytes;
        Assert.True(s.ReadOnly);
        Assert.False(await s.ApplyAsync("rotate", Rotate(0, 90), null));
        Assert.False(await s.ApplyPdfiumAsync("noop", _ => { }, null));
        Assert.Same(before, s.Bytes);
        Assert.Equal(0, s.Version);
        Assert.False(s.Dirty);
        Assert.False(s.CanUndo);
    }

    [Fact]
    public void ProtectionWithoutAnyKnownPasswordNeedsPasswords()
    {
        // Opens without a password (empty user password), restricted by an unknown owner password.
        var restricted = PdfSecurity.Encrypt(TestPdf.Make("x"), Protection("", "own", modify: false));
        using var s = PdfSession.Open(restricted);
        Assert.True(s.Security.Encrypted);
        Assert.True(s.ProtectionNeedsPasswords);
        // Staging new protection (or its removal) makes saving possible again.
        s.Security.Changed = true;
        // Changed together with null NewOptions stages the removal of protection, so
        // BytesForSaving returns unencrypted bytes.
        s.Security.NewOptions = null;
        Assert.False(s.ProtectionNeedsPasswords);
        Assert.False(PdfSecurity.IsEncrypted(s.BytesForSaving()));
    }

    [Fact]
    public async Task OwnerOpenOrUnlockKeepsTheFilesOpenPasswordAndPermissions()
    {
        // Open password, owner password; low-resolution printing and form filling only.
        var file = PdfSecurity.Encrypt(TestPdf.Make("x"), new("open-1", "owner-2", Print: true, PrintHighRes: false,
            ModifyContent: false, ExtractText: false, ModifyAnnotations: false, FillForms: true, Assemble: false, ExtractForAccessibility: false));
        uint own;
        // The permissions seen with the open password are the reference the later sessions must
        // reproduce.
        using (var user = PdfSession.Open(file, "open-1")) own = user.Security.Permissions;

        // Opened with the owner password: editable, but the open password is unknown, so saving asks for it.
        using (var owner = PdfSession.Open(file, "owner-2"))
        {
            Assert.False(owner.ReadOnly);
            Assert.True(owner.ProtectionNeedsPasswords);
            // Owner access unlocks editing, but FilePermissions still holds the file's restricted
            // bits.
            Assert.Equal(own, owner.Security.FilePermissions);
        }

        // Opened with the open password, unlocked as UnlockOwner does, edited and saved.
        using var s = PdfSession.Open(file, "open-1");
        // Setting OwnerPassword and full Permissions mimics the unlock. The saved file must still
        // require the open password and carry the original restricted permissions, so it reopens
        // read-only.
        s.Security.OwnerPassword = "owner-2";
        s.Security.Permissions = uint.MaxValue;
        Assert.True(await s.ApplyAsync("rotate", Rotate(0, 90), null));
        var saved = s.BytesForSaving();
        Assert.Throws<PdfPasswordException>(() => PdfiumDocument.Open(saved));
        using var again = PdfSession.Open(saved, "open-1");
        Assert.Equal(own, again.Security.Permissions);
        Assert.True(again.ReadOnly);
    }

    [Fact]
    public void DocInfoRoundTrips()
    {
        // Non-ASCII letters in the fields check that Write and Read keep the text intact through
        // the PDF string encoding.
        var info = new DocInfo { Title = "Angebot Nr. 7", Author = "Jörg Müller", Subject = "Dächer", Keywords = "pdf, test" };
        var read = DocInfo.Read(DocInfo.Write(TestPdf.Make("x"), info));
        Assert.Equal(info.Title, read.Title);
        Assert.Equal(info.Author, read.Author);
        Assert.Equal(info.Subject, read.Subject);
        Assert.Equal(info.Keywords, read.Keywords);
    }
}
