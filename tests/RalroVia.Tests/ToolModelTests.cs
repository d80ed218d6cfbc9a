using RalroVia.Core.Model;
using RalroVia.Core.Pdfium;

namespace RalroVia.Tests;

/// <summary>
/// The tool rules the program's ToolManager and DocumentView rest on: what a finished object does to
/// the current tool, which press selects an existing comment, what each Escape does; and the page
/// layouts and coordinate maps the view draws and hit-tests with.
/// </summary>
public class ToolModelTests
{
    [Fact]
    public void Creation_tool_stays_after_an_object_unless_keep_selected_is_off()
    {
        // As ToolManager builds it: the default tool and the saved override maps.
        var m = new ToolModel("tool.hand", new() { ["tool.arrow"] = false }, null);
        var changes = new List<string>();
        m.Changed += changes.Add;

        m.Select("tool.rectangle");
        m.ObjectCreated("tool.rectangle");
        Assert.Equal("tool.rectangle", m.Current);          // keep-selected is on by default

        m.Select("tool.arrow");
        m.ObjectCreated("tool.rectangle");                    // a late report from a tool no longer current
        Assert.Equal("tool.arrow", m.Current);
        m.ObjectCreated("tool.arrow");
        Assert.Equal("tool.hand", m.Current);                 // its override sends it back to the default

        m.Select("tool.hand");                                // no change, no event
        Assert.Equal(new[] { "tool.rectangle", "tool.arrow", "tool.hand" }, changes);
    }

    [Fact]
    public void Toggled_switches_persist_through_the_override_maps()
    {
        var m = new ToolModel();
        m.ToggleKeepSelected("tool.line");
        m.ToggleExclusive("tool.line");
        // ToolManager saves the overrides and a new model starts from them.
        var again = new ToolModel("tool.hand", m.KeepSelectedOverrides.ToDictionary(k => k.Key, k => k.Value),
                                  m.ExclusiveOverrides.ToDictionary(k => k.Key, k => k.Value));
        Assert.False(again.KeepSelected("tool.line"));
        Assert.True(again.Exclusive("tool.line"));
        // Tools that create nothing always keep selected and are never exclusive, whatever is stored.
        again.SetKeepSelected("tool.zoom", false);
        again.SetExclusive("tool.zoom", true);
        Assert.True(again.KeepSelected("tool.zoom"));
        Assert.False(again.Exclusive("tool.zoom"));
    }

    [Theory]
    [InlineData("tool.hand", true, true)]
    [InlineData("tool.selectcomments", true, true)]
    [InlineData("tool.rectangle", true, true)]
    [InlineData("field.text", true, true)]
    [InlineData("tool.rectangle", false, false)]   // nothing hit
    [InlineData("tool.selecttext", true, false)]   // creates nothing and is no selector
    public void Press_on_a_comment_selects_it(string tool, bool hit, bool selects)
        => Assert.Equal(selects, new ToolModel().PressSelectsExisting(tool, hit));

    [Fact]
    public void Exclusive_creation_tool_keeps_the_press_for_itself()
    {
        var m = new ToolModel();
        m.SetExclusive("tool.pencil", true);
        Assert.False(m.PressSelectsExisting("tool.pencil", true));
        Assert.True(m.PressSelectsExisting("tool.oval", true));
    }

    [Fact]
    public void Escape_goes_one_step_at_a_time()
    {
        var m = new ToolModel("tool.hand");
        m.Select("tool.textbox");
        Assert.Equal(EscapeStep.LeftTextEditing, m.Escape(true, true));
        Assert.Equal("tool.textbox", m.Current);
        // A creation tool is left before the selection is touched.
        Assert.Equal(EscapeStep.ReturnedToDefaultTool, m.Escape(false, true));
        Assert.Equal("tool.hand", m.Current);
        Assert.Equal(EscapeStep.Deselected, m.Escape(false, true));
        Assert.Equal(EscapeStep.None, m.Escape(false, false));

        m.Select("tool.zoom");
        Assert.Equal(EscapeStep.Deselected, m.Escape(false, true));
        Assert.Equal("tool.zoom", m.Current);
        Assert.Equal(EscapeStep.ReturnedToDefaultTool, m.Escape(false, false));
        Assert.Equal("tool.hand", m.Current);
    }

    // ── page layouts and coordinate maps (DocumentView) ──

    static readonly (double W, double H)[] A4 = Enumerable.Repeat((595.0, 842.0), 5).ToArray();

    [Fact]
    public void Spreads_with_and_without_a_cover_page()
    {
        var cover = new PageLayout(A4, LayoutMode.TwoPagesContinuous, true, 0);
        // The cover stands alone on the right; then 1|2, 3|4.
        Assert.True(cover.Rects[0].X > cover.Width / 2);
        Assert.Equal(cover.Rects[1].Y, cover.Rects[2].Y);
        Assert.True(cover.Rects[1].X < cover.Rects[2].X);
        Assert.Equal(cover.Rects[3].Y, cover.Rects[4].Y);

        var plain = new PageLayout(A4, LayoutMode.TwoPagesContinuous, false, 0);
        Assert.Equal(plain.Rects[0].Y, plain.Rects[1].Y);
        Assert.True(plain.Rects[4].X < plain.Width / 2);     // the odd page left over stays in its column

        // The paged mode shows only the spread holding the current page.
        var paged = new PageLayout(A4, LayoutMode.TwoPages, true, 3);
        Assert.Equal(new[] { 3, 4 }, paged.Shown);
        Assert.False(paged.IsShown(0));
        Assert.Equal(4, paged.PageAt(paged.Rects[4].X + 1, paged.Rects[4].Y + 1));
        Assert.Equal(-1, paged.PageAt(1, 1));
        Assert.Equal(3, paged.PageAt(1, 1, nearest: true));
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 0)]
    [InlineData(0, 1)]
    [InlineData(3, 2)]
    public void Page_map_round_trips_and_turns_the_view(int pageRotation, int viewRotation)
    {
        var map = new PageMap(new PageGeometry(0, 0, 595, 842, pageRotation), viewRotation);
        var (vx, vy) = map.ToView(100, 700);
        var (px, py) = map.ToPage(vx, vy);
        Assert.Equal(100, px, 6);
        Assert.Equal(700, py, 6);
        bool turned = (pageRotation + viewRotation) % 2 == 1;
        Assert.Equal(turned ? 842 : 595, map.Width);
        // A rectangle maps back onto itself.
        var r = new RectD(72, 742, 150, 22);
        var back = map.ToPage(map.ToView(r));
        Assert.Equal(r.X, back.X, 6);
        Assert.Equal(r.Y, back.Y, 6);
        Assert.Equal(r.W, back.W, 6);
        Assert.Equal(r.H, back.H, 6);
    }

    [Fact]
    public void Unturned_page_shows_its_top_left_corner_first()
    {
        var map = new PageMap(new PageGeometry(0, 0, 595, 842, 0), 0);
        Assert.Equal((0.0, 0.0), map.ToView(0, 842));
        // A quarter turn of the view puts the page's top-left corner at the top right.
        var turned = new PageMap(new PageGeometry(0, 0, 595, 842, 0), 1);
        Assert.Equal((842.0, 0.0), turned.ToView(0, 842));
    }
}
