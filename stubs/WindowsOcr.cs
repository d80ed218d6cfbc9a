// Stand-in for the Windows OCR engine (Windows.Media.Ocr) on Linux, where Windows is not there.
// It has exactly the members RalroViaCore/src/Conversion/Ocr.cs calls (OcrEngine, SoftwareBitmap,
// Windows.Globalization.Language, AsBuffer, AsTask) and hands the page image to Debian's `tesseract`
// command (packages tesseract-ocr, tesseract-ocr-deu, tesseract-ocr-eng), reading its hOCR output
// back as the Windows engine reports it: lines of words with pixel boxes, and the text angle.
// Compiled into the core only when the build does not run on Windows (see RalroViaCore.csproj);
// Windows builds use the real engine. Everything here is internal, so it cannot clash with the
// real WinRT types the app sees.
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    internal interface IAsyncOperation<T>
    {
        Task<T> Task { get; }
    }

    internal readonly record struct Rect(double X, double Y, double Width, double Height);
}

namespace System
{
    internal static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this IAsyncOperation<T> op, CancellationToken ct) => op.Task.WaitAsync(ct);
    }
}

namespace Windows.Storage.Streams
{
    internal interface IBuffer
    {
        byte[] Bytes { get; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    internal static class WindowsRuntimeBufferExtensions
    {
        sealed record Buffer(byte[] Bytes) : IBuffer;

        public static IBuffer AsBuffer(this byte[] source) => new Buffer(source);
    }
}

namespace Windows.Globalization
{
    /// <summary>A BCP-47 language tag such as "de-DE".</summary>
    internal sealed class Language(string languageTag)
    {
        public string LanguageTag { get; } = languageTag;

        /// <summary>Tesseract's name for the language: the ISO 639-2 code ("deu", "eng").</summary>
        internal string Tesseract => new CultureInfo(LanguageTag).ThreeLetterISOLanguageName;
    }
}

namespace Windows.Graphics.Imaging
{
    internal enum BitmapPixelFormat { Bgra8 = 87 }

    internal enum BitmapAlphaMode { Premultiplied = 0 }

    /// <summary>BGRA pixels, the only format the caller uses.</summary>
    internal sealed class SoftwareBitmap
    {
        public SoftwareBitmap(BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha) =>
            (Width, Height, Bgra) = (width, height, new byte[width * height * 4]);

        internal int Width { get; }
        internal int Height { get; }
        internal byte[] Bgra { get; private set; }

        public void CopyFromBuffer(IBuffer buffer) => Bgra = buffer.Bytes[..(Width * Height * 4)];
    }
}

namespace Windows.Media.Ocr
{
    internal sealed record OcrWord(string Text, Rect BoundingRect);

    internal sealed record OcrLine(IReadOnlyList<OcrWord> Words);

    internal sealed record OcrResult(IReadOnlyList<OcrLine> Lines, double? TextAngle);

    internal sealed class OcrEngine
    {
        readonly Windows.Globalization.Language _language;
        OcrEngine(Windows.Globalization.Language language) => _language = language;

        /// <summary>The Windows engine's documented limit for either side of the image.</summary>
        public static uint MaxImageDimension => 2600;

        /// <summary>The installed tesseract languages as tags with their main region ("deu" → "de-DE").</summary>
        public static IReadOnlyList<Windows.Globalization.Language> AvailableRecognizerLanguages =>
            Installed().Select(code => CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                    .FirstOrDefault(c => c.ThreeLetterISOLanguageName == code && c.Name.Length > 0))
                .OfType<CultureInfo>()
                .Select(c => new Windows.Globalization.Language(CultureInfo.CreateSpecificCulture(c.Name).Name))
                .ToList();

        public static bool IsLanguageSupported(Windows.Globalization.Language language) =>
            Installed().Contains(language.Tesseract);

        public static OcrEngine? TryCreateFromLanguage(Windows.Globalization.Language language) =>
            IsLanguageSupported(language) ? new OcrEngine(language) : null;

        /// <summary>The user's interface language, as Windows takes the languages of the user profile.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages() =>
            CultureInfo.CurrentUICulture.Name is { Length: > 0 } tag ? TryCreateFromLanguage(new(tag)) : null;

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => new Operation(Recognize(bitmap));

        sealed record Operation(Task<OcrResult> Task) : IAsyncOperation<OcrResult>;

        static List<string> Installed() => InstalledOnce.Value;

        static readonly Lazy<List<string>> InstalledOnce = new(() =>
        {
            // The first line is a heading ("List of available languages in …"); "osd" is no language.
            var (output, _) = Tesseract(["--list-langs"], null);
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Skip(1).Where(l => l != "osd").ToList();
        });

        async Task<OcrResult> Recognize(SoftwareBitmap bitmap)
        {
            var png = RalroVia.Core.Content.ImageXObject.Png(bitmap.Bgra, bitmap.Width, bitmap.Height);
            var (hocr, _) = await System.Threading.Tasks.Task.Run(() => Tesseract(["stdin", "stdout", "-l", _language.Tesseract, "hocr"], png));
            using var reader = XmlReader.Create(new StringReader(hocr), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
            var page = XDocument.Load(reader);
            var lines = new List<OcrLine>();
            var slopes = new List<double>();
            // hOCR lines are spans of class ocr_line (or ocr_header, ocr_caption, … for other kinds of
            // lines); each holds ocrx_word spans titled "bbox x0 y0 x1 y1; x_wconf n".
            foreach (var line in page.Descendants().Where(e => Class(e) is "ocr_line" or "ocr_header" or "ocr_caption" or "ocr_textfloat"))
            {
                var words = line.Descendants().Where(e => Class(e) == "ocrx_word")
                    .Select(w => (Text: w.Value.Trim(), Box: Title(w, "bbox")))
                    .Where(w => w.Text.Length > 0 && w.Box.Length == 4)
                    .Select(w => new OcrWord(w.Text, new Rect(w.Box[0], w.Box[1], w.Box[2] - w.Box[0], w.Box[3] - w.Box[1])))
                    .ToList();
                if (words.Count == 0) continue;
                lines.Add(new OcrLine(words));
                // "baseline slope offset", in image pixels with y down: a positive slope falls to
                // the right, which is a clockwise turn.
                if (Title(line, "baseline") is [var slope, _]) slopes.Add(slope);
            }
            double? angle = slopes.Count == 0 ? null : Math.Atan(slopes.Order().ElementAt(slopes.Count / 2)) * 180 / Math.PI;
            return new OcrResult(lines, angle);
        }

        static string? Class(XElement e) => (string?)e.Attribute("class");

        /// <summary>The numbers of one property in an hOCR title ("bbox 1 2 3 4; x_wconf 90").</summary>
        static double[] Title(XElement e, string property) =>
            ((string?)e.Attribute("title") ?? "").Split(';', StringSplitOptions.TrimEntries)
                .Select(p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .FirstOrDefault(p => p.Length > 0 && p[0] == property)?.Skip(1)
                .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray() ?? [];

        static (string Output, string Errors) Tesseract(string[] args, byte[]? input)
        {
            var start = new ProcessStartInfo("tesseract")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (var a in args) start.ArgumentList.Add(a);
            // One thread a page: the callers already run pages one after another.
            start.Environment["OMP_THREAD_LIMIT"] = "1";
            using var p = Process.Start(start) ?? throw new NotSupportedException("tesseract could not be started");
            var errors = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            if (input is not null) p.StandardInput.BaseStream.Write(input);
            p.StandardInput.Close();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("tesseract failed: " + errors.Result);
            return (output.Result, errors.Result);
        }
    }
}
