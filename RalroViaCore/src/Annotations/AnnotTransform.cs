namespace RalroVia.Core.Annotations
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using PdfSharp.Pdf;
    using RalroVia.Core.Engine;
    using RalroVia.Core.Pdfium;
    using static RalroVia.Core.Engine.PdfLow;

    /// <summary>
    /// Turn annotations without changing what they say.
    ///
    /// Taking a photo off the wall: the picture is the /AP/N appearance
    /// stream, which carries everything painted in lines. The /Rect is a
    /// box over it, no rotation. Rotating or mirroring therefore means
    /// wrapping the stream in a matrix and growing the box so none of the
    /// drawing is cut off. What is inside — the ink, the text, the
    /// outline — is never edited, so nothing gets redrawn, re-centred,
    /// or re-wrapped.
    /// </summary>
    public static class AnnotTransform
    {
        /// <summary>
        /// Subtypes whose appearance this app owns end to end and writes
        /// with /Rect equal to the painted extent. Widgets, links, popups
        /// and markup have either a fixed rectangle or appearances drawn
        /// elsewhere (Adobe's, for existing files), so transforming them
        /// would either move what is clickable or strand the new box
        /// where nothing is printed.
        /// </summary>
        public static bool CanTransform(AnnotSubtype s) => s is
            AnnotSubtype.FreeText or
            AnnotSubtype.Square or AnnotSubtype.Circle or
            AnnotSubtype.Stamp or AnnotSubtype.Ink;

        /// <summary>
        /// Turn items clockwise by degrees. The box is re-fitted to the
        /// turned drawing and centred where it was, so the note stays
        /// where it was put. /M is stamped on the annotation.
        /// </summary>
        public static byte[] Rotate(
            byte[] pdf,
            IEnumerable<(int page, int item)> items,
            double degrees)
        {
            // Degrees become radians for Math.Cos and Math.Sin, so 90 gives Cos 0 and Sin 1; the
            // matrix row is (cos, sin, -sin, cos).
            double r = degrees * Math.PI / 180;
            return Apply(pdf, items, (Cos: Math.Cos(r), Sin: Math.Sin(r), Msx: -Math.Sin(r), Mcs: Math.Cos(r)));
        }

        public static byte[] Flip(
            byte[] pdf,
            IEnumerable<(int page, int item)> items,
            bool horizontal)
        {
            // A horizontal flip negates x and a vertical flip negates y; both have determinant -1,
            // so neither is recorded as a turn.
            var m = horizontal ? (Cos: -1d, Sin: 0d, Msx: 0d, Mcs: 1d) : (Cos: 1d, Sin: 0d, Msx: 0d, Mcs: -1d);
            return Apply(pdf, items, m);
        }

        private static byte[] Apply(
                byte[] pdf,
                IEnumerable<(int page, int item)> items,
                (double Cos, double Sin, double Msx, double Mcs) t)
            => PdfLow.Edit(pdf, doc =>
        {
            foreach (var (p, i) in items)
            {
                // Items that are missing, of another subtype or lacking a normal appearance with a
                // four-number BBox and Rect are skipped quietly, so one bad entry never stops the
                // rest.
                var a = AnnotAt(doc.Pages[p], i); if (a is null) continue;
                if (!Turnable.Contains(Str(a, "/Subtype"))) continue;
                var ap = Dict(a.Elements["/AP"]); if (ap is null) continue;
                if (Resolve(ap.Elements["/N"]) is not PdfDictionary ap1) continue;
                var rect = ReadFloats(a.Elements["/Rect"]); if (rect.Length != 4) continue;
                var bbox = ReadFloats(ap1.Elements["/BBox"]); if (bbox.Length != 4) continue;
                var m0 = ReadFloats(ap1.Elements["/Matrix"]);
                // An absent or malformed /Matrix counts as identity, which is what a PDF reader
                // assumes too.
                if (m0.Length != 6) m0 = new[] { 1d, 0, 0, 1, 0, 0 };

                // New matrix is m0 followed by t in row-vector order: the old placement is applied
                // first, then the turn, so earlier turns and flips accumulate.
                var m = new[] {
                    m0[0] * t.Cos + m0[1] * t.Msx,  m0[0] * t.Sin + m0[1] * t.Mcs,
                    m0[2] * t.Cos + m0[3] * t.Msx,  m0[2] * t.Sin + m0[3] * t.Mcs,
                    m0[4] * t.Cos + m0[5] * t.Msx,  m0[4] * t.Sin + m0[5] * t.Mcs };
                ap1.Elements["/Matrix"] = PdfLow.Floats(doc, m);

                // Extents before and after the change, both in the appearance's own space, fix the
                // scale between the stream and the page.
                var b4 = Extent(bbox, m0);
                var a4 = Extent(bbox, m);
                // Scale with the matrix, not to 1:1 with the Rect. A
                // component drawn smaller than its Rect keeps that
                // proportion when the same matrix turns it; fitting one
                // onto the other would hand it the whole box.
                double k = b4.W > 0 ? (rect[2] - rect[0]) / b4.W : 1;
                double s = b4.H > 0 ? (rect[3] - rect[1]) / b4.H : 1;
                // The geometric mean of the two axis scales stays one number under rotation; a
                // BBox 100 wide drawn into a Rect 50 wide and 50 tall from a height of 100 gives f
                // 0.5.
                double f = Math.Sqrt(Math.Abs(k * s));
                // The new box is centred on the old centre, so the note turns in place.
                double cx = (rect[0] + rect[2]) / 2, cy = (rect[1] + rect[3]) / 2;
                double nw = a4.W * f, nh = a4.H * f;
                a.Elements["/Rect"] = PdfLow.Floats(doc, [cx - nw / 2, cy - nh / 2, cx + nw / 2, cy + nh / 2]);

                var stored = Resolve(a.Elements["/TALMERIORotate"]);
                double prior = stored switch
                {
                    PdfReal real => real.Value,
                    PdfInteger whole => whole.Value,
                    _ => 0
                };
                // Atan2 returns -180 to 180; a turn of -90 on a stored 0 is kept as 270.
                double turn = Math.Atan2(t.Sin, t.Cos) * 180 / Math.PI;
                // Only turns are recorded; a mirror leaves the stored angle as it is.
                double det = t.Cos * t.Mcs - t.Sin * t.Msx;
                // Positive determinant means a pure turn; mirrors keep the stored angle.
                if (det > 0)
                    a.Elements["/TALMERIORotate"] = new PdfReal(((prior + turn) % 360 + 360) % 360);
                a.Elements["/M"] = new PdfString(Date(DateTimeOffset.Now));
            }
        });

        /// <summary>Bounding box of bbox under m (PDF row-vector convention).</summary>
        private static (double W, double H) Extent(double[] bbox, double[] m)
        {
            var xs = new List<double>();
            var ys = new List<double>();
            // All four corners are needed because a turned box's extremes can come from any of
            // them.
            foreach (var (x, y) in new[] { (bbox[0], bbox[1]), (bbox[2], bbox[1]), (bbox[2], bbox[3]), (bbox[0], bbox[3]) })
            {
                xs.Add(x * m[0] + y * m[2] + m[4]);
                ys.Add(x * m[1] + y * m[3] + m[5]);
            }
            return (xs.Max() - xs.Min(), ys.Max() - ys.Min());
        }

        private static readonly HashSet<string> Turnable =
            ["Stamp", "FreeText", "Square", "Circle", "Ink", "FileAttachment", "Text"];
    }
}
