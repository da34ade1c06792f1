namespace Studio.App.Pages;

/// <summary>Lets a page hold the frame still when it has unsaved work on it.
/// A page that keeps none of its own typed state needn't implement this.</summary>
public interface ILeavePage
{
    /// <summary>Asked before leaving the page. True lets it go; false leaves the page as it was.</summary>
    bool ConfirmLeave();
}
