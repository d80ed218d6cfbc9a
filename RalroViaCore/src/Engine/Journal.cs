using RalroVia.Core.Ops;

namespace RalroVia.Core.Engine
{
    /// <summary>What happened to an open document besides its edits (printing), with time and page count.</summary>
    public sealed class Journal
    {
        readonly List<(DateTime Time, EventType Type, int Pages)> _entries = [];

        public IReadOnlyList<(DateTime Time, EventType Type, int Pages)> Entries => _entries;

        public void Log(EventType type, int pages = 0) => _entries.Add((DateTime.Now, type, pages));
    }
}

// The print dialog, its only user, imports Core.Ops and Core.Pdfium.
namespace RalroVia.Core.Ops
{
    public enum EventType { Printed }
}
