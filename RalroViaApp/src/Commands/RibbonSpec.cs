namespace RalroVia.App.Commands;

public enum ItemSize { Small, Medium, Large, Icon }

/// <summary>One slot on the ribbon. The command supplies the label, icon and action.</summary>
public sealed record RibbonItem(string Id, ItemSize Size = ItemSize.Small, string Keytip = "", string[]? More = null);

public sealed record RibbonGroup(string Key, RibbonItem[] Items, int IconsPerRow = 6);

public sealed record RibbonTab(string Id, string Keytip, RibbonGroup[] Groups, bool Contextual = false);
