/*
 * Adds three private nested records to the main window: a keyed volume of documents, and a column
 * view made of named column widths.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fluent;
using Microsoft.Web.WebView2.Wpf;
using Studio.Formats;
using Studio.Qc;
using Studio.Relativity;
using Studio.Search;

namespace Studio.App;

public partial class MainWindow : RibbonWindow {
    /// <summary>
    /// Record equality compares ByDocId by reference, not by its entries.
    /// </summary>
    private sealed record ProducedVolume(string Key, Dictionary<string, Core.Model.Document> ByDocId);
    private sealed record ViewColumn(string Name, double Width);
    private sealed record ColumnView(List<ViewColumn> Columns);
}
