/*
 * Line end styles with explicit fixed numeric values.
 */
namespace RalroVia.Core.Annotations;

/// <summary>Linienende einer Anmerkung.</summary>
public enum LineEnding
{
    None = 0,
    OpenArrow = 1,
    ClosedArrow = 2,
    Circle = 3,
    Square = 4,
    Butt = 5,
}
