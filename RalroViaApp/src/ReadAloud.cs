/*
 * Narrates text with Windows speech synthesis as one process-wide session held in static fields.
 * Toggle and SpeakPage pull page text on the Pdfium thread through StartPages, and SpeakText
 * splits supplied text directly; both paths reach Begin, which stores the piece list and launches
 * Loop. Loop synthesizes one piece at a time, plays it and waits on a completion source that media
 * end, cancellation, Step or Stop resolve. A generation counter lets Stop abandon a start still
 * extracting pages, and More appends later pages to the live list during playback.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Pdfium;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;

namespace RalroVia.App;

/// <summary>Text-to-speech via Windows' built-in voices: pages from the current one, split into
/// sentences and synthesized ahead, with page-turn tracking.</summary>
public static class ReadAloud
{
    static MediaPlayer? _player;
    static CancellationTokenSource? _cts;
    static List<(int Page, string Text)> _pieces = [];
    /// <summary>
    /// Index of the piece being spoken; Loop increments it after each piece finishes.
    /// </summary>
    static int _pos;
    static MainWindow? _w;
    static DocumentView? _view; // the tab being narrated — may differ from the active one
    static bool _paused;
    /// <summary>
    /// Completion source the current piece's wait is blocked on; resolving it ends that piece
    /// early.
    /// </summary>
    static TaskCompletionSource? _skip;
    static bool _starting; // pages are still being extracted, before the player exists
    /// <summary>
    /// Bumped by every StartPages and every Stop; a StartPages whose captured value no longer
    /// matches discards its work.
    /// </summary>
    static int _startGen;

    public static bool Speaking => _player is not null;
    public static bool Paused => _paused;

    public static void Toggle(MainWindow w)
    {
        // Calling again during extraction or playback stops instead of starting a second session.
        if (_player is not null || _starting) { Stop(); w.RefreshState(); return; }
        var s = w.Active; if (s is null) return;
        // int.MaxValue as the upper bound reads through to the last page.
        _ = StartPages(w, s.Session.Doc, s.ActiveView, s.ActiveView.CurrentPage, int.MaxValue);
    }

    public static void SpeakPage(MainWindow w)
    {
        var s = w.Active;
        if (s is null || _player is not null) return;
        _ = StartPages(w, s.Session.Doc, s.ActiveView, s.ActiveView.CurrentPage, s.ActiveView.CurrentPage);
    }

    /// <summary>Speak a pasted text — no document; no page-turns.</summary>
    public static void SpeakText(MainWindow w, string text)
    {
        if (string.IsNullOrWhiteSpace(text) || _player is not null) return;
        Begin(w, null, Split(-1, text));
    }

    public static void Step(int dir) // ±1 sentence
    {
        if (_player is null || _pieces.Count == 0) return;
        // Loop adds one after the interrupted piece ends, so one is subtracted here: from 5 with
        // dir -1 this sets 3 and Loop moves to 4. The -1 floor lets stepping back at 0 land on 0,
        // and the Count-1 ceiling makes stepping past the end finish the loop.
        _pos = Math.Clamp(_pos + dir - 1, -1, _pieces.Count - 1);
        _skip?.TrySetResult();
    }

    public static void Pause()
    {
        if (_player is null) return;
        if (_paused) { _player.Play(); _paused = false; }
        else { _player.Pause(); _paused = true; }
    }

    public static void Stop()
    {
        _cts?.Cancel();
        // Pending StartPages calls see the changed generation after their await and return without
        // beginning.
        _startGen++;
        _starting = false;
        _player?.Pause();
        _player?.Dispose();
        _player = null;
        _paused = false;
        // A new list rather than clearing the old one, so More's reference check fails and it
        // stops appending, while Loop keeps its own reference.
        _pieces = [];
        _skip?.TrySetResult();
    }

    static SpeechSynthesizer MakeSynth()
    {
        var synth = new SpeechSynthesizer();
        var s = Settings.Current;
        // The saved voice id wins; otherwise the first voice whose language starts with "en" for
        // an English UI, else "de"; if neither exists, the synthesizer keeps its default.
        var voice = SpeechSynthesizer.AllVoices.FirstOrDefault(v => v.Id == s.ReadAloudVoice)
                    ?? SpeechSynthesizer.AllVoices.FirstOrDefault(v =>
                        v.Language.StartsWith(L.Language == "en" ? "en" : "de", StringComparison.OrdinalIgnoreCase));
        if (voice is not null)
            synth.Voice = voice;
        // An out-of-range setting is pinned, e.g. 4 becomes 3.0.
        synth.Options.SpeakingRate = Math.Clamp(s.ReadAloudRate, 0.5, 3.0);
        return synth;
    }

    /// <summary>Split text into sentences (or word-groups) for smaller synthesis chunks —
    /// and so pauses and skips can work on clean boundaries.</summary>
    static IEnumerable<(int Page, string Text)> Split(int page, string text)
    {
        // Hyphenation across line-breaks, then the single breaks into spaces.
        text = text.Replace("-\n", "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Text that is empty after trimming yields no pieces.
        if (text.Length == 0) yield break;

        if (Settings.Current.ReadAloudUnit == "words")
        {
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Fixed groups of eight words: 20 words give 8, 8 and 4.
            for (var i = 0; i < words.Length; i += 8)
                yield return (page, string.Join(' ', words.Skip(i).Take(8)));
            yield break;
        }

        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            // A mark ends a sentence only at the end of the text or before a space, so "3.5" stays
            // whole; "Hi. Ok" yields "Hi." and then "Ok" from the tail below.
            if ((text[i] is '.' or '!' or '?' or ':' or ';') && (i + 1 == text.Length || text[i + 1] == ' '))
            {
                var s = text[start..(i + 1)].Trim();
                if (s.Length > 0) yield return (page, s);
                start = i + 1;
            }
        }
        // Trailing text with no closing mark becomes the last piece.
        if (start < text.Length) { var s = text[start..].Trim(); if (s.Length > 0) yield return (page, s); }
    }

    static async Task StartPages(MainWindow w, PdfiumDocument doc, DocumentView view, int from, int to)
    {
        var pieces = new List<(int, string)>();
        var gen = ++_startGen;
        _starting = true;
        for (var p = from; p < doc.PageCount && p <= to; p++)
        {
            int pp = p;
            string text;
            try { text = await PdfiumThread.Run(() => doc.PageTextString(pp)); }
            catch (PdfOpenException) { break; } // document closed mid-read
            // A newer start or a Stop happened during the await.
            if (gen != _startGen) return;
            pieces.AddRange(Split(p, text));
            // Playback begins once more than 40 pieces exist and at least two pages have been
            // read; More keeps filling the same list that Loop iterates.
            if (pieces.Count > 40 && p > from)
            {
                // First batch is enough to start; read the rest on the side.
                Begin(w, view, pieces);
                _ = More(doc, p + 1, to, pieces);
                return;
            }
        }
        if (gen != _startGen) return;
        Begin(w, view, pieces);
    }

    static async Task More(PdfiumDocument doc, int from, int to, List<(int, string)> target)
    {
        // Reading halts once the player is gone.
        for (var p = from; p < doc.PageCount && p <= to && _player is not null; p++)
        {
            int pp = p;
            string text;
            try { text = await PdfiumThread.Run(() => doc.PageTextString(pp), WorkPriority.Idle); }
            catch (PdfOpenException) { break; }
            var split = Split(p, text).ToList();
            // Appends only while this list is still the live one, so a stopped session's list is
            // never extended.
            if (ReferenceEquals(target, _pieces)) target.AddRange(split);
        }
    }

    static void Begin(MainWindow w, DocumentView? view, IEnumerable<(int Page, string Text)> pieces)
    {
        _w = w;
        _starting = false;
        _view = view;
        // A passed List is kept by reference, which is what lets More's appends reach Loop.
        _pieces = pieces as List<(int, string)> ?? pieces.ToList();
        _pos = 0;
        _ = Loop();
    }

    static async Task Loop()
    {
        _cts = new CancellationTokenSource();
        var cancel = _cts;
        using var synth = MakeSynth();
        _player = new MediaPlayer();
        _w?.RefreshState();
        var queue = _pieces; // Stop may swap _pieces while reading
        while (!cancel.IsCancellationRequested && _pos < queue.Count)
        {
            var (page, text) = queue[Math.Max(0, _pos)];
            // Pieces from SpeakText carry page -1 and never scroll.
            if (page >= 0 && Settings.Current.ReadAloudAutoScroll && _view is not null && _view.CurrentPage != page)
                _view.GoToPage(page);

            SpeechSynthesisStream stream;
            try { stream = await synth.SynthesizeTextToStreamAsync(text); }
            catch { break; }
            // Covers a Stop that landed while synthesis was awaited.
            if (cancel.IsCancellationRequested || _player is null) break;

            // A fresh source per piece, published so Step and Stop can release this wait.
            var done = _skip = new TaskCompletionSource();
            TypedEventHandler<MediaPlayer, object> ended = (_, _) => done.TrySetResult();
            _player.MediaEnded += ended;
            _player.Source = MediaSource.CreateFromStream(stream, stream.ContentType);
            _player.Play();
            // Disposed at the end of each iteration, so registrations don't pile up on the token.
            using var reg = cancel.Token.Register(() => done.TrySetResult());
            await done.Task;
            if (_player is not null) _player.MediaEnded -= ended;
            _pos++;
        }
        // Only a natural end or failure cleans up here; a cancelling caller has already run Stop.
        if (!cancel.IsCancellationRequested)
        {
            Stop();
            App.UiQueue?.TryEnqueue(() => _w?.RefreshState());
        }
    }
}
