/*
 * Builds the field picker popup in code: a search box with a gray hint over it, a no-match note
 * and a list of fields, in a bordered popup that opens below its target. Typing refills the list,
 * keys and clicks pick from it, and closing the popup runs the picker's cleanup.
 */
namespace Studio.App;

partial class SavedSearchEditWindow
{
	System.Windows.Controls.Primitives.Popup FieldPopup = null!;
	System.Windows.Controls.TextBox FieldSearch = null!;
	System.Windows.Controls.TextBlock FieldSearchHint = null!;
	System.Windows.Controls.TextBlock FieldNone = null!;
	System.Windows.Controls.ListBox FieldList = null!;

	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		// The popup is built only on the first call; a later template pass would otherwise build a
		// second popup and wire every handler twice.
		if (FieldPopup != null) return;
		// The hint shares the search box's grid cell, so it draws over the box, and with hit
		// testing off, clicks still reach the box.
		var hint = new System.Windows.Controls.TextBlock
		{
			Text = "Type to find a field",
			Foreground = System.Windows.Media.Brushes.Gray,
			IsHitTestVisible = false,
			Margin = new System.Windows.Thickness(6, 3, 0, 0),
		};
		FieldSearchHint = hint;
		FieldSearch = new System.Windows.Controls.TextBox();
		FieldSearch.TextChanged += FieldSearch_Changed;
		FieldSearch.PreviewKeyDown += FieldSearch_KeyDown;
		FieldNone = new System.Windows.Controls.TextBlock { Text = "No field matches.", Margin = new System.Windows.Thickness(6), Foreground = System.Windows.Media.Brushes.Gray };
		FieldList = new System.Windows.Controls.ListBox { MaxHeight = 320, DisplayMemberPath = "" };
		// Keyed by type, so each ColumnInfo in the list shows as its Name.
		FieldList.Resources.Add(new System.Windows.DataTemplateKey(typeof(ColumnInfo)), ColumnTemplate());
		FieldList.MouseLeftButtonUp += FieldList_Click;
		FieldList.PreviewKeyDown += FieldList_KeyDown;
		var search = new System.Windows.Controls.Grid();
		search.Children.Add(FieldSearch);
		search.Children.Add(hint);
		var panel = new System.Windows.Controls.DockPanel();
		System.Windows.Controls.DockPanel.SetDock(search, System.Windows.Controls.Dock.Top);
		System.Windows.Controls.DockPanel.SetDock(FieldNone, System.Windows.Controls.Dock.Top);
		panel.Children.Add(search);
		panel.Children.Add(FieldNone);
		// Added last and not docked, the list fills the space left below the search box and the
		// note.
		panel.Children.Add(FieldList);
		// With StaysOpen off, a click outside closes the popup.
		FieldPopup = new System.Windows.Controls.Primitives.Popup
		{
			Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
			StaysOpen = false,
			Width = 300,
			Child = new System.Windows.Controls.Border
			{
				Background = System.Windows.Media.Brushes.White,
				BorderBrush = System.Windows.Media.Brushes.Gray,
				BorderThickness = new System.Windows.Thickness(1),
				Padding = new System.Windows.Thickness(4),
				Child = panel,
			},
		};
		FieldPopup.Closed += FieldPopup_Closed;
	}

	static System.Windows.DataTemplate ColumnTemplate()
	{
		var text = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
		text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
		return new System.Windows.DataTemplate(typeof(ColumnInfo)) { VisualTree = text };
	}
}
