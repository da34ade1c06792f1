using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Studio.Core.Sets;

namespace Studio.App;

/// <summary>The small forms for a trial binder's tabs: put checked documents in a binder, and add or change one tab.</summary>
internal static class BinderTabDialog
{
    public sealed record AddToAnswer(string Binder, string NewName, string Tab);

    /// <summary>Which binder (the first choice makes a new one) and which tab the checked documents go in.</summary>
    public static AddToAnswer? AddTo(Window owner, int count, IReadOnlyList<string> binders, Func<string, List<string>> tabsOf)
    {
        var binder = new ComboBox { ItemsSource = binders, SelectedIndex = 0 };
        var newName = new TextBox { Text = "Trial binder" };
        var tab = new ComboBox { IsEditable = true };
        void Fill()
        {
            newName.IsEnabled = binder.SelectedIndex == 0;
            var tabs = tabsOf((string)binder.SelectedItem);
            tab.ItemsSource = tabs;
            tab.Text = tabs.FirstOrDefault() ?? "Exhibits";
        }
        binder.SelectionChanged += (_, _) => Fill();
        Fill();
        var form = Stack(("Binder", binder), ("Name of the new binder", newName), ("Tab (pick one, or type a new name)", tab));
        return IdDialog.Form(owner, "Add to trial binder", $"{count:N0} checked document(s) go into the tab.", form, "Add",
                () => tab.Text.Trim().Length == 0 ? "Name the tab." : null)
            ? new AddToAnswer((string)binder.SelectedItem, newName.Text, tab.Text.Trim())
            : null;
    }

    static readonly string[] Kinds = [BinderTab.Checked, "Saved search", "Folder", "Field value"];
    static readonly string[] Forms = ["", "PDF", "Native", "PDF and native"];
    static readonly string[] Sorts = ["", "Bates number", "Date", "Load order", "The order they were added"];

    /// <summary>A tab's name, documents, form and order; null when cancelled.</summary>
    public static BinderTab? Edit(Window owner, BinderTab? tab, (IReadOnlyList<string> Searches, IReadOnlyList<string> Folders, IReadOnlyList<string> Fields) choices)
    {
        tab ??= new BinderTab();
        var name = new TextBox { Text = tab.Name };
        var kind = new ComboBox { ItemsSource = Kinds };
        var source = new ComboBox { IsEditable = true };
        var value = new TextBox { Text = tab.FieldValue?.Value ?? "" };
        var form = new ComboBox { ItemsSource = Forms.Select(f => f.Length == 0 ? "The binder's choice" : f).ToList(), SelectedIndex = Math.Max(0, Array.IndexOf(Forms, tab.Form)) };
        var sort = new ComboBox { ItemsSource = Sorts.Select(s => s.Length == 0 ? "Exhibit number" : s).ToList(), SelectedIndex = Math.Max(0, Array.IndexOf(Sorts, tab.Sort)) };
        kind.SelectionChanged += (_, _) =>
        {
            source.ItemsSource = kind.SelectedIndex switch { 1 => choices.Searches, 2 => choices.Folders, 3 => choices.Fields, _ => null };
            source.IsEnabled = kind.SelectedIndex > 0;
            value.IsEnabled = kind.SelectedIndex == 3;
        };
        kind.SelectedIndex = tab.SavedSearch != null ? 1 : tab.Folder != null ? 2 : tab.FieldValue != null ? 3 : 0;
        source.Text = tab.SavedSearch ?? tab.Folder ?? tab.FieldValue?.Field ?? "";
        var panel = Stack(("Tab", name), ("Documents", kind), ("Saved search, folder or field", source), ("Field value", value),
            ("Documents go in as", form), ("Sorted by", sort));
        string? Problem() => name.Text.Trim().Length == 0 ? "Name the tab."
            : kind.SelectedIndex > 0 && source.Text.Trim().Length == 0 ? "Pick the saved search, folder or field."
            : null;
        if (!IdDialog.Form(owner, tab.Name.Length == 0 ? "Add a tab" : "Edit the tab", "A tab is one divider of the binder.", panel, "OK", Problem))
            return null;
        var documents = kind.SelectedIndex switch
        {
            1 => BinderTab.SearchDocuments(source.Text.Trim()),
            2 => BinderTab.FolderDocuments(source.Text.Trim()),
            3 => BinderTab.FieldDocuments(source.Text.Trim(), value.Text.Trim()),
            _ => BinderTab.Checked,
        };
        return tab with
        {
            Name = name.Text.Trim(),
            Documents = documents,
            Form = Forms[Math.Max(0, form.SelectedIndex)],
            Sort = Sorts[Math.Max(0, sort.SelectedIndex)],
        };
    }

    static StackPanel Stack(params (string Label, FrameworkElement Control)[] rows)
    {
        var stack = new StackPanel();
        foreach (var (label, control) in rows)
        {
            stack.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 3) });
            stack.Children.Add(control);
        }
        return stack;
    }
}
