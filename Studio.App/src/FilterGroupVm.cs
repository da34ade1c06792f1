using Studio.Core.Storage;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Studio.App;

/// <summary>A list of conditions under one join: all of them, or (with <see cref="Any"/>) any of them.</summary>
public sealed class FilterGroupVm : FilterVm
{
    public FilterGroupVm(FilterGroupVm? parent) => Parent = parent;

    public ObservableCollection<FilterVm> Items { get; } = new();

    /// <summary>The group the window shows at the top; it is never removed.</summary>
    public bool IsTop { get; set; }

    bool _any;
    public bool Any { get => _any; set => Set(ref _any, value); }

    /// <summary>The rows the group doesn't find (kept from a loaded filter).</summary>
    public bool Not { get; set; }

    public override FilterNode? Build(out string? problem)
    {
        problem = null;
        var nodes = new List<FilterNode>();
        foreach (var item in Items)
        {
            var node = item.Build(out var itemProblem);
            problem ??= itemProblem;
            if (node != null) nodes.Add(node);
        }
        if (problem != null || nodes.Count == 0) return null;
        return nodes.Count == 1 && !Not ? nodes[0] : new FilterGroup(nodes, Any, Not);
    }
}
