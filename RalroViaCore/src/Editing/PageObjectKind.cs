namespace RalroVia.Core.Editing;

/// <summary>Kind of a page object, as FPDFPageObj_GetType returns it.</summary>
public enum PageObjectKind { Unknown = 0, Text = 1, Path = 2, Image = 3, Shading = 4, Form = 5 }
