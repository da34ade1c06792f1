/*
 * Holds a thread arrangement as per-item thread, parent and indent arrays, plus grouped item
 * lists.
 */
namespace Studio.Search.Analytics;

public sealed class ThreadLayout
{
	public required int[] Thread { get; init; }
	public required int[] Parent { get; init; }
	public required int[] Indent { get; init; }
	public required List<List<int>> Threads { get; init; }
}
