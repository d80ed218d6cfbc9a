using System.Text;

namespace RalroVia.Core.Templates;

/// <summary>
/// Word wrapping for the document layout (newlines preserved, long words wrapped character by character).
/// The measurement function is injected, wrapping itself is pure logic and fully testable.
/// </summary>
public static class TextWrap
{
    /// <summary>Newlines are kept; empty lines stay empty. Trailing empty lines are removed (at least one line remains).</summary>
    public static List<string> Wrap(string text, double maxWidth, Func<string, double> measure)
    {
        var lines = new List<string>();
        // Both \r\n and a lone \r become line breaks, and tabs become single spaces.
        foreach (var para in
                 text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ').Split('\n'))
        {
            // A whitespace-only paragraph yields one empty line.
            if (string.IsNullOrWhiteSpace(para))
            {
                lines.Add("");
                continue;
            }

            var cur = new StringBuilder();
            // Runs of spaces collapse because empty words are dropped.
            foreach (var word in para.Split(' ').Where(w => w.Length > 0))
            {
                var test = cur.Length == 0 ? word : cur + " " + word;
                if (measure(test) <= maxWidth)
                {
                    cur.Clear().Append(test);
                    continue;
                }

                // The word does not fit, so the pending line is emitted before the word is placed.
                if (cur.Length > 0)
                {
                    lines.Add(cur.ToString());
                    cur.Clear();
                }

                if (measure(word) <= maxWidth)
                {
                    cur.Append(word);
                    continue;
                }

                // word too long: cut character by character
                var chunk = new StringBuilder();
                // per grapheme instead of per UTF-16 unit (don't split emoji / combining characters)
                var it = System.Globalization.StringInfo.GetTextElementEnumerator(word);
                while (it.MoveNext())
                {
                    var ch = (string)it.Current;
                    // The chunk.Length check puts at least one grapheme on each line, even one
                    // wider than maxWidth, so the loop always advances.
                    if (chunk.Length > 0 && measure(chunk + ch) > maxWidth)
                    {
                        lines.Add(chunk.ToString());
                        chunk.Clear();
                    }
                    chunk.Append(ch);
                }
                // The last piece of the long word stays open so that following words can join it.
                cur = chunk;
            }

            if (cur.Length > 0)
                lines.Add(cur.ToString());
        }

        // Empty input still returns a single empty line.
        while (lines.Count > 1 && lines[^1].Length == 0)
            lines.RemoveAt(lines.Count - 1);
        return lines;
    }
}
