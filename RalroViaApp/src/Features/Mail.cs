/*
 * Opens a mail draft with file attachments through MAPI's MAPISendMailW. Compose writes one
 * MapiFileDesc per file into a single unmanaged block and puts its pointer into a MapiMessage. It
 * then calls MAPI with the logon and dialog flags, so the mail program shows the draft to the user
 * instead of sending it. The finally block frees the marshaled strings and the block whether the
 * call works, fails or throws.
 */
using System.Runtime.InteropServices;

namespace RalroVia.App.Features;

/// <summary>Versand auf MAPI-Basis – das Standard-MAPI-Profil des Nutzers (Outlook, Thunderbird, …) bestimmt mit.</summary>
public static class Mail
{
    [DllImport("MAPI32.DLL", EntryPoint = "MAPISendMailW", CharSet = CharSet.Unicode)]
    static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

    /// <summary>
    /// Compose passes MAPI_LOGON_UI | MAPI_DIALOG, which is 0x9.
    /// </summary>
    const int MAPI_LOGON_UI = 0x1, MAPI_DIALOG = 0x8, SUCCESS = 0, USER_ABORT = 1;

    /// <summary>
    /// The order of the fields must match the native MapiMessage layout, because MAPI reads them by
    /// position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    sealed class MapiMessage
    {
        public int Reserved;
        public string? Subject;
        public string? NoteText;
        public string? MessageType;
        public string? DateReceived;
        public string? ConversationID;
        public int Flags;
        public IntPtr Originator;
        public int RecipCount;
        public IntPtr Recips;
        public int FileCount;
        public IntPtr Files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MapiFileDesc
    {
        public int Reserved;
        public int Flags;
        public int Position;
        public string PathName;
        public string FileName;
        public IntPtr FileType;
    }

    /// <summary>true = das Mailprogramm hat den Entwurf geöffnet.</summary>
    public static bool Compose(IntPtr owner, string subject, string body, IReadOnlyList<string> files)
    {
        var fdSize = Marshal.SizeOf<MapiFileDesc>();
        var ptr = Marshal.AllocHGlobal(fdSize * files.Count);
        try
        {
            for (var i = 0; i < files.Count; i++)
            {
                // Position -1 tells MAPI not to place the attachment at a position in the body
                // text.
                var fd = new MapiFileDesc { Position = -1, PathName = files[i], FileName = Path.GetFileName(files[i]) };
                // The memory is freshly allocated and holds no earlier structure, so fDeleteOld is
                // false.
                Marshal.StructureToPtr(fd, ptr + i * fdSize, false);
            }
            var msg = new MapiMessage { Subject = subject, NoteText = body, FileCount = files.Count, Files = ptr };
            int rc;
            try { rc = MAPISendMail(IntPtr.Zero, owner, msg, MAPI_LOGON_UI | MAPI_DIALOG, 0); }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            // USER_ABORT means the draft was shown and then cancelled, so it counts as success and
            // is not logged.
            if (rc is not SUCCESS and not USER_ABORT) { Log.Error("MAPISendMail " + rc); }
            return rc is SUCCESS or USER_ABORT;
        }
        finally
        {
            // DestroyStructure frees the unmanaged strings that StructureToPtr allocated for each
            // entry. The block itself is freed afterwards.
            for (var i = 0; i < files.Count; i++) { Marshal.DestroyStructure<MapiFileDesc>(ptr + i * fdSize); }
            Marshal.FreeHGlobal(ptr);
        }
    }
}
