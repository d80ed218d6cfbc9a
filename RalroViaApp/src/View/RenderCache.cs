using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.View;

/// <summary>
/// Bitmap caches for one open document. Tile bitmaps are a size-bounded LRU; page previews are
/// few and parked. Keys carry a per-page version that a mutation bumps, so a cached bitmap goes unused
/// the moment its page's content moves. Renders run on the native thread; the WriteableBitmap
/// is then built from the rendered pixels after the await and stored here.
/// </summary>
public sealed class RenderCache
{
	public const int PreviewWidth = 280, TileSize = 512;
	/// <summary>
	/// 180 MiB.
	/// </summary>
	private const long TileBudget = 180L << 20;
	private const int PreviewBudget = 400;

	private readonly PdfSession _session;
	private readonly Dictionary<TileKey, (WriteableBitmap Bmp, long Bytes, long Stamp)> _tiles = new();
	private readonly Dictionary<(int Ver, int Page, int Rot, RenderOptions Opt), (WriteableBitmap Bmp, long Stamp)> _previews = new();
	private readonly Dictionary<(int Ver, int Page, int Rot, RenderOptions Opt), Task<WriteableBitmap?>> _previewTasks = new();
	private readonly Dictionary<TileKey, Task<WriteableBitmap?>> _tileTasks = new();
	private long _tileBytes, _tick;
	private int _structure;                       // page-count changes bump this so stale keys never match
	private int[] _versions;

	/// <summary>
	/// At least one slot is kept, so a document with zero pages still has a valid versions array.
	/// </summary>
	public RenderCache(PdfSession session)
	{
		_session = session;
		_versions = new int[Math.Max(1, session.Doc.PageCount)];
		// Subscribed before any view of the session, so the views find the stale keys gone.
		session.Changed += change => Invalidate(change, session.Doc.PageCount);
	}

	public PdfSession Session => _session;

	/// <summary>Applies <paramref name="change"/>'s dirty pages after a mutation. A structural change or a new page
	/// count bumps the structure counter instead, which invalidates every key, so no stale bitmap is shown.</summary>
	public void Invalidate(ChangeInfo change, int newPageCount)
	{
		// A changed page count means page indices no longer line up, so every key is invalidated
		// even if the change is not flagged as structural.
		if (change.Structure || newPageCount != _versions.Length)
		{
			_structure++;
			_versions = new int[Math.Max(1, newPageCount)];
			// The tile byte count is reset together with the tiles, so the budget accounting
			// starts from zero.
			Clear();
			return;
		}
		// Page indices outside the current range are ignored.
		foreach (var p in change.Pages) if (p >= 0 && p < _versions.Length) _versions[p]++;
	}

	/// <summary>Combined cache version for a page: the structure counter above the low 20 bits of the page's
	/// edit counter. An overflow only causes a cache miss, never a wrong bitmap.</summary>
	public int KeyVersion(int page) => (_structure << 20) | (page >= 0 && page < _versions.Length ? _versions[page] & 0xFFFFF : 0);

	private static WriteableBitmap ToBitmap(RenderedBitmap r)
	{
		var wb = new WriteableBitmap(r.Width, r.Height);
		// The rendered pixels are copied into the bitmap's own buffer. Invalidate then makes the
		// new content visible.
		using (var s = wb.PixelBuffer.AsStream()) s.Write(r.Pixels, 0, r.Pixels.Length);
		wb.Invalidate();
		return wb;
	}

	// ---------------- synchronous cache reads (UI thread) ----------------

	public WriteableBitmap? CachedPreview(int page, int rot, RenderOptions opt)
	{
		var k = (KeyVersion(page), page, rot, opt);
		// Refreshing the stamp marks the entry as recently used for trimming.
		if (_previews.TryGetValue(k, out var e)) { _previews[k] = (e.Bmp, ++_tick); return e.Bmp; }
		return null;
	}

	/// <summary>The most recent cached preview of the page at this rotation, whatever its content version;
	/// shown while a fresh render is in flight so an edited page never reverts to a blank rectangle.</summary>
	public WriteableBitmap? AnyPreview(int page, int rot)
	{
		WriteableBitmap? best = null; long bestStamp = -1;
		foreach (var kv in _previews)
			if (kv.Key.Page == page && kv.Key.Rot == rot && kv.Value.Stamp > bestStamp) { best = kv.Value.Bmp; bestStamp = kv.Value.Stamp; }
		return best;
	}

	public Task<WriteableBitmap?> PreviewAsync(int page, int rot, RenderOptions opt, WorkPriority prio, CancellationToken ct)
	{
		var hit = CachedPreview(page, rot, opt);
		if (hit != null) return Task.FromResult<WriteableBitmap?>(hit);
		var key = (KeyVersion(page), page, rot, opt);
		// Concurrent requests for the same key share one render. The key carries the version, so a
		// request after an edit never joins a render of stale content.
		if (_previewTasks.TryGetValue(key, out var running)) return running;
		var doc = _session.Doc;
		var t = RenderAsync(() => doc.RenderPage(page, PreviewWidth, opt, rot), prio, ct, bmp => { _previews[key] = (bmp, ++_tick); TrimPreviews(); }, () => _previewTasks.Remove(key));
		_previewTasks[key] = t;
		return t;
	}

	public WriteableBitmap? CachedTile(TileKey k)
	{
		if (_tiles.TryGetValue(k, out var e)) { _tiles[k] = (e.Bmp, e.Bytes, ++_tick); return e.Bmp; }
		return null;
	}

	public Task<WriteableBitmap?> TileAsync(TileKey k, double scale, int x, int y, int w, int h, CancellationToken ct)
	{
		var hit = CachedTile(k);
		if (hit != null) return Task.FromResult<WriteableBitmap?>(hit);
		if (_tileTasks.TryGetValue(k, out var running)) return running;
		var doc = _session.Doc;
		var t = RenderAsync(() => doc.RenderTile(k.Page, scale, x, y, w, h, k.Rotation, k.Options), WorkPriority.Visible, ct,
			bmp =>
			{
				// Four bytes per pixel, so a full 512×512 tile counts as 1 MiB. The long cast
				// keeps the product from overflowing int.
				long bytes = (long)bmp.PixelWidth * bmp.PixelHeight * 4;
				_tiles[k] = (bmp, bytes, ++_tick); _tileBytes += bytes; TrimTiles();
			}, () => _tileTasks.Remove(k));
		_tileTasks[k] = t;
		return t;
	}

	private static async Task<WriteableBitmap?> RenderAsync(Func<RenderedBitmap?> render, WorkPriority prio, CancellationToken ct, Action<WriteableBitmap> store, Action done)
	{
		try
		{
			// Cancellation is checked again on the native thread, so a request cancelled while
			// queued skips the render.
			var rendered = await PdfiumThread.Run(() => ct.IsCancellationRequested ? null : SafeRender(render), prio, ct);
			if (rendered == null || ct.IsCancellationRequested) return null;
			var wb = ToBitmap(rendered);
			store(wb);
			return wb;
		}
		catch (OperationCanceledException) { return null; }
		catch (Exception ex) when (ex is PdfOpenException or ObjectDisposedException or InvalidOperationException) { return null; }
		finally { done(); }
	}

	private static RenderedBitmap? SafeRender(Func<RenderedBitmap?> render)
	{
		try { return render(); } catch (PdfOpenException) { return null; }
	}

	private void TrimTiles()
	{
		if (_tileBytes <= TileBudget) return;
		foreach (var kv in _tiles.OrderBy(kv => kv.Value.Stamp).ToList())
		{
			// Trims down to three quarters of the budget (135 MiB of 180 MiB) rather than to the
			// budget itself, so the next few inserts do not each pay for a full sort.
			if (_tileBytes <= TileBudget * 3 / 4) break;
			_tiles.Remove(kv.Key);
			_tileBytes -= kv.Value.Bytes;
		}
	}

	private void TrimPreviews()
	{
		if (_previews.Count <= PreviewBudget) return;
		// Past 400 previews, trims down to 300, dropping the oldest stamps first. For example, 401
		// entries drop the 101 least recently used.
		foreach (var kv in _previews.OrderBy(kv => kv.Value.Stamp).Take(_previews.Count - 300).ToList())
			_previews.Remove(kv.Key);
	}

	/// <summary>Clears the cached bitmaps.</summary>
	public void Clear() { _tiles.Clear(); _previews.Clear(); _tileBytes = 0; }
}
