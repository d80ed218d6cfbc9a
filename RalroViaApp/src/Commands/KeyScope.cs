namespace RalroVia.App.Commands;

/// <summary>Where a command's shortcut works: Global ones also while a text box has the focus.</summary>
public enum KeyScope { Document, Global }
