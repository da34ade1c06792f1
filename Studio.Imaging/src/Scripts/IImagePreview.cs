using Studio.Core.Model;

namespace Studio.Imaging.Scripts;

/// <summary>
/// An edit that can tell what it would do to a page without applying it.
/// </summary>
public interface IImagePreview
{
    /// <summary>
    /// What applying the edit to page <paramref name="pageIndex"/> of <paramref name="document"/> would do.
    /// </summary>
    PageEdit PreviewEdit(Document document, int pageIndex);
}
