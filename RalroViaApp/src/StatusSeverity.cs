namespace RalroVia.App;

/// <summary>How a status message is shown.</summary>
public enum StatusSeverity { Info, Success, Warning, Error }
