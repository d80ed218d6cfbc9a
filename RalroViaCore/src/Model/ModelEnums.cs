namespace RalroVia.Core.Model;

/// <summary>How pages are arranged in the view (see <see cref="PageLayout"/>).</summary>
public enum LayoutMode { OnePage, Continuous, TwoPages, TwoPagesContinuous }

/// <summary>What the zoom follows when the view is resized.</summary>
public enum FitMode { ActualSize, FitPage, FitWidth, FitVisible }

/// <summary>What one press of Escape did (<see cref="ToolModel.Escape"/>).</summary>
public enum EscapeStep { None, LeftTextEditing, ReturnedToDefaultTool, Deselected }
