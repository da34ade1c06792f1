using System.Windows.Controls;

namespace Studio.App;

/// <summary>Pages say here that their ribbon actions changed; the main window rebuilds its object tab.</summary>
internal static class RibbonActionsHub
{
    public static event Action? Refresh;

    public static void Changed() => Refresh?.Invoke();
}

/// <summary>A panel whose ribbon actions come from its owner's callback, read again on each rebuild.</summary>
internal sealed partial class RibbonActionsPanel(Func<IReadOnlyList<RibbonAction>> actions) : DockPanel, IRibbonActions
{
    public IReadOnlyList<RibbonAction> RibbonActions() => actions();
}
