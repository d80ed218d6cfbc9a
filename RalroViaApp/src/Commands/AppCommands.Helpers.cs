/*
 * Static one-line helpers are used as delegates for projections and filters, such as the shape
 * test passed to Any in the context menu. Two nested classes hold state for commands.
 * ProfileEditor adds text boxes to a column, renders the company block preview and saves the
 * edited profile. ContextMenuState keeps the pointer, view, tab and annotation of one context menu
 * and expands placeholder ids into extra menu items.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Account;
using RalroVia.Core.Forms;
using RalroVia.Core.Pdfium;
using Windows.Devices.Enumeration;
namespace RalroVia.App.Commands;

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    static int FirstItem((int, int) i) => i.Item1;

    /// <summary>
    /// Only line, square, polygon and polyline annotations qualify; ExtraItems uses this to decide
    /// whether to offer shape conversions.
    /// </summary>
    static bool IsConvertibleShape(AnnotRef a) =>
        a.Info.Subtype is AnnotSubtype.Line or AnnotSubtype.Square or AnnotSubtype.Polygon or AnnotSubtype.PolyLine;

    static (string, string) DeviceChoice(DeviceInformation d) => (d.Id, d.Name);

    static bool IsPresetScanner(DeviceInformation d) => d.Id == Settings.Current.ScanPreset;

    /// <summary>
    /// Pairs the enum name with its localized label, whose key is "field.format." plus the
    /// lowercased enum name.
    /// </summary>
    static (string, string) FormatChoice(FieldFormat x) =>
        (x.ToString(), L.T("field.format." + x.ToString().ToLowerInvariant()));

    static string FieldName(FieldEntry x) => x.Name;

    static int WidgetPage(FieldWidget w) => w.Page;

    static bool IsValidPage(int p) => p >= 0;

    static (int, int) PageAndIndex(AnnotRef s) => (s.Page, s.Index);

    static FrameworkElement CompanyBlockIcon() => IconPreview("place-signature", L.T("cmd.company.block"));

    /// <summary>
    /// Each character in the platform's invalid file name set becomes an underscore, so on Windows
    /// "a:b" becomes "a_b".
    /// </summary>
    static char SafeFileNameChar(char ch) => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch;

    sealed class ProfileEditor
    {
        public AppCommands owner;
        public Image preview;
        public StackPanel col;
        public TextBox name;
        public TextBox acad;
        public Employee employee;
        public TextBox dep;
        public TextBox phone;

        internal async Task LoadPreviewAsync()
        {
            var d = owner.Account.Company;
            // With no company or no template, the preview is left unchanged.
            if (d?.Template == null)
                return;
            // Rendering runs on the thread pool, and the preview image is set after the await.
            var png = await Task.Run(() => CompanyBlockImage.RenderTemplate(d, d.Template, null, null, CompanyBlockImage.DateLine(d.Company.City, null), owner.Account.Logo));
            preview.Source = await Previews.Png(png);
        }

        internal TextBox AddField(string label, string value, bool enabled)
        {
            var box = new TextBox
            {
                Header = label,
                Text = value,
                IsEnabled = enabled,
                Width = 380d,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            col.Children.Add(box);
            return box;
        }

        /// <summary>
        /// The title comes from the employee object, while the other values are trimmed text from
        /// the boxes, so every box must be assigned first.
        /// </summary>
        internal Task SaveAsync() =>
            owner.Account.UpdateMe(name.Text.Trim(), acad.Text.Trim(), employee.Title, dep.Text.Trim(), phone.Text.Trim());
    }

    sealed class ContextMenuState
    {
        public PagePointer pointer;
        public AppCommands owner;
        public DocumentView view;
        public DocTab tab;
        public AnnotInfo annot;

        internal IEnumerable<MenuFlyoutItemBase> ExtraItems(string id)
        {
            // "@note" yields only the add-note item, and only when the pointer lies on a page.
            if (id == "@note" && pointer.Page >= 0)
            {
                yield return Ui.MenuItem(L.T("ctx.addnote"), AddNote, "sticky-note", null, owner.CanModify);
                yield break;
            }
            if (id == "@convert" && tab.SelectedAnnots.Any(IsConvertibleShape))
            {
                foreach (var item in owner.BuildMenu(ContextMenus.ShapeConversions, null).Items.ToList())
                    yield return item;
            }
        }

        internal void AddNote()
        {
            owner.AddNoteAt(view, pointer);
        }

        /// <summary>
        /// Both page and index must match the menu's annotation.
        /// </summary>
        internal bool IsTarget(AnnotRef a) => a.Page == annot.Page && a.Index == annot.Index;
    }
}
