namespace RalroVia.App.Shell;

/// <summary>Runs an action on an object and hands the object back, so it can be set up
/// inside an expression.</summary>
public static class FluentExtensions
{
    /// <summary>
    /// The action runs before the return, so the caller gets the same instance after it has been
    /// changed; a null receiver is passed to the action as it is.
    /// </summary>
    public static T Also<T>(this T o, Action<T> a) { a(o); return o; }
}
