using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Engine;

/// <summary>
/// One open document: the bytes of its current revision, the live PDFium view of them, the undo
/// history, the unsaved marker and the protection staged for saving. Every edit is one undo step
/// that replaces the bytes as a whole; <see cref="Changed"/> tells the views what went stale.
/// </summary>
public sealed class PdfSession : IDisposable
{
    readonly Stack<(string Label, byte[] Bytes)> _undo = new(), _redo = new();

    PdfSession(byte[] bytes, PdfiumDocument doc)
    {
        Bytes = bytes;
        Doc = doc;
    }

    /// <summary>A short random id, unique enough to name temp files after a session.</summary>
    public static string NewSessionId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Opens a document from memory. An encrypted one is opened with the password and held as plain
    /// bytes; its protection is remembered in <see cref="Security"/> and written again on save.
    /// </summary>
    public static PdfSession Open(byte[] bytes, string? password = null)
    {
        var doc = PdfiumDocument.Open(bytes, password);
        var (revision, permissions, filePermissions) = PdfiumThread.Invoke(() => (doc.SecurityRevision, doc.Permissions, doc.UserPermissions));
        if (revision <= 0) return new PdfSession(bytes, doc);
        var plain = PdfiumThread.Invoke(() => doc.Save(false, true));
        bool userRequired = password != null && PdfiumDocument.NeedsPassword(bytes);
        var session = new PdfSession(plain, doc);
        var s = session.Security;
        s.Encrypted = true;
        s.Permissions = permissions;
        s.FilePermissions = filePermissions;
        s.UserPasswordRequired = userRequired;
        // PDFium grants every permission only to the owner password (or to a user password that
        // allows everything, where keeping it as both does no harm); a password that grants more
        // than the file's own permissions is the owner password, so the open password stays unknown.
        s.UserPassword = userRequired && permissions == filePermissions ? password : null;
        s.OwnerPassword = permissions == uint.MaxValue ? password : null;
        return session;
    }

    /// <summary>Opens a file; the session then saves back to it and is named after it.</summary>
    public static PdfSession FromDisk(string path, string? password = null)
    {
        var session = Open(File.ReadAllBytes(path), password);
        session.FilePath = path;
        session.DisplayName = Path.GetFileName(path);
        return session;
    }

    public string Id { get; } = NewSessionId();

    /// <summary>The current revision, always unencrypted.</summary>
    public byte[] Bytes { get; private set; }

    /// <summary>PDFium's view of <see cref="Bytes"/>; replaced (and the old one disposed) on every change.</summary>
    public PdfiumDocument Doc { get; private set; }

    public string DisplayName { get; set; } = "Untitled.pdf";

    /// <summary>The file the document was opened from or last saved to; null for a new document.</summary>
    public string? FilePath { get; set; }

    /// <summary>Bumped by every change of the bytes, so caches can tell they are stale.</summary>
    public int Version { get; private set; }

    public bool Dirty { get; private set; }

    /// <summary>The protection the document had when opened and what is staged for the next save.</summary>
    public SecurityState Security { get; } = new();

    public Journal Journal { get; } = new();

    /// <summary>An encrypted document whose permissions do not allow changes.</summary>
    public bool ReadOnly => Security.Encrypted && !Security.MayModify;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// The document is encrypted, nothing new is staged, and neither of its passwords is known (or
    /// its open password is needed and not known), so its protection cannot be written again.
    /// </summary>
    public bool ProtectionNeedsPasswords =>
        Security.Encrypted && !Security.Changed && string.IsNullOrEmpty(Security.UserPassword)
        && (Security.UserPasswordRequired || string.IsNullOrEmpty(Security.OwnerPassword));

    /// <summary>Raised after an edit, undo or redo with what it changed.</summary>
    public event Action<ChangeInfo>? Changed;

    public void MarkDirty() => Dirty = true;

    /// <summary>Runs a byte-to-byte edit off the calling thread as one undo step; false on a read-only document.</summary>
    public async Task<bool> ApplyAsync(string label, Func<byte[], byte[]> edit, ChangeInfo? change)
    {
        if (ReadOnly) return false;
        var before = Bytes;
        var after = await Task.Run(() => edit(before));
        await Commit(label, after, change);
        return true;
    }

    /// <summary>
    /// Runs an edit through PDFium on a working copy of the current revision, as one undo step; the
    /// saved copy becomes the next revision. False on a read-only document.
    /// </summary>
    public async Task<bool> ApplyPdfiumAsync(string label, Action<PdfiumDocument> edit, ChangeInfo? change)
    {
        if (ReadOnly) return false;
        var before = Bytes;
        byte[] after;
        using (var work = await Task.Run(() => PdfiumDocument.Open(before)))
            after = await PdfiumThread.Run(() => { edit(work); return work.Save(); });
        await Commit(label, after, change);
        return true;
    }

    async Task Commit(string label, byte[] after, ChangeInfo? change)
    {
        _undo.Push((label, await Replace(after)));
        _redo.Clear();
        Changed?.Invoke(change ?? ChangeInfo.All);
    }

    /// <summary>Steps back to the revision before the last edit; false when there is none.</summary>
    public async Task<bool> UndoAsync()
    {
        if (_undo.Count == 0) return false;
        var (label, bytes) = _undo.Pop();
        _redo.Push((label, await Replace(bytes)));
        Changed?.Invoke(ChangeInfo.All);
        return true;
    }

    /// <summary>Repeats the last undone edit; false when there is none.</summary>
    public async Task<bool> RedoAsync()
    {
        if (_redo.Count == 0) return false;
        var (label, bytes) = _redo.Pop();
        _undo.Push((label, await Replace(bytes)));
        Changed?.Invoke(ChangeInfo.All);
        return true;
    }

    /// <summary>Makes <paramref name="bytes"/> the current revision and returns the one it replaces.</summary>
    async Task<byte[]> Replace(byte[] bytes)
    {
        var doc = await Task.Run(() => PdfiumDocument.Open(bytes));
        var (old, previous) = (Doc, Bytes);
        Bytes = bytes;
        Doc = doc;
        Version++;
        Dirty = true;
        // Work already queued on the old document (renders, field reads) runs before it is closed.
        _ = PdfiumThread.Run(old.Dispose, WorkPriority.Idle);
        return previous;
    }

    /// <summary>
    /// The bytes to write: with the staged protection applied (or removed), else with the protection
    /// the document was opened with.
    /// </summary>
    public byte[] BytesForSaving()
    {
        var s = Security;
        if (s.Changed) return s.NewOptions is null ? Bytes : PdfSecurity.Encrypt(Bytes, s.NewOptions);
        if (!s.Encrypted) return Bytes;
        var p = s.FilePermissions;
        // PDF numbers the permission bits from 1: print 3, modify 4, copy 5, annotate 6, fill forms 9,
        // accessibility 10, assemble 11, high-quality print 12.
        bool Bit(int n) => (p & (1u << (n - 1))) != 0;
        return PdfSecurity.Encrypt(Bytes, new PdfSecurityOptions(
            s.UserPasswordRequired ? s.UserPassword : "", s.OwnerPassword,
            Print: Bit(3), PrintHighRes: Bit(12), ModifyContent: Bit(4), ExtractText: Bit(5),
            ModifyAnnotations: Bit(6), FillForms: Bit(9), Assemble: Bit(11), ExtractForAccessibility: Bit(10)));
    }

    /// <summary>Writes the document to <paramref name="path"/>, which becomes its file; clears the unsaved marker.</summary>
    public void SaveTo(string path)
    {
        File.WriteAllBytes(path, BytesForSaving());
        FilePath = path;
        DisplayName = Path.GetFileName(path);
        Dirty = false;
    }

    /// <summary>A fresh, unencrypted copy of the current revision written by PDFium.</summary>
    public Task<byte[]> ExportBytesAsync() => PdfiumThread.Run(() => Doc.Save());

    public void Dispose() => Doc.Dispose();
}
