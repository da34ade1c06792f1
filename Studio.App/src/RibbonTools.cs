using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Studio.App.Pages;

namespace Studio.App;

/// <summary>
/// Helpers for the ribbon actions a page builds in code: an action from its glyph and words, the line
/// between groups of them, and whether a double-click fell on a grid row.
/// </summary>
internal static class RibbonTools
{
    /// <summary>The line between actions (a menu shows it as a separator).</summary>
    public static readonly RibbonAction Separator = new("Actions", "", "", "", null);

    /// <summary>An icon-font glyph, as the first part of an action's look.</summary>
    public static TextBlock Glyph(int code) => Ui.Glyph(char.ConvertFromUtf32(code));

    /// <summary>
    /// An action: its label, its look (a glyph, then the words that say what it does, used as its tip)
    /// and what it runs; a disabled one has no Run.
    /// </summary>
    public static RibbonAction New(string label, UIElement[] look, System.Action<object?> run, bool enabled = true)
    {
        var texts = look.OfType<TextBlock>().Select(t => t.Text).ToList();
        return new RibbonAction("Actions", label, texts.FirstOrDefault() ?? "", texts.Skip(1).FirstOrDefault() ?? label,
            enabled ? () => run(null) : null);
    }

    /// <summary>Whether the element clicked sits in a data grid row (not its header or the space below).</summary>
    public static bool IsClickOnRow(DependencyObject source)
    {
        for (var at = source; at != null; at = at is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
            if (at is DataGridRow) return true;
        return false;
    }
}

internal sealed partial class RibbonActionsPanel
{
    /// <summary>The actions as a context menu: a separator for <see cref="RibbonTools.Separator"/>, disabled items where there's no Run.</summary>
    public static ContextMenu Build(System.Func<System.Collections.Generic.IReadOnlyList<RibbonAction>> actions)
    {
        var menu = new ContextMenu();
        foreach (var a in actions())
        {
            if (ReferenceEquals(a, RibbonTools.Separator)) { menu.Items.Add(new Separator()); continue; }
            var item = new MenuItem { Header = a.Label, ToolTip = a.Tip, IsEnabled = a.Run != null };
            if (a.Glyph.Length > 0) item.Icon = Ui.Glyph(a.Glyph);
            var run = a.Run;
            item.Click += (_, _) => run?.Invoke();
            menu.Items.Add(item);
        }
        return menu;
    }
}
