/*
 * Describes a loader for one platform that reports its platform, whether it loads directly, and a
 * description. It offers a preview and a load, both taking the same project, options, optional
 * progress and cancellation.
 */
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Relativity.Connections;

namespace Studio.Relativity.Load;

public interface IRelativityLoader
{
    RelativityPlatform Platform { get; }
    bool LoadsDirectly { get; }
    string Description { get; }

    Task<LoadPreview> PreviewAsync(Project project, LoadOptions options, IProgress<ImportProgress>? progress = null, CancellationToken cancel = default);
    Task<LoadResult> LoadAsync(Project project, LoadOptions options, IProgress<ImportProgress>? progress = null, CancellationToken cancel = default);
}
