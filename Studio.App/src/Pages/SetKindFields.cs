using Studio.Core.Sets;

namespace Studio.App.Pages;

/// <summary>A kind's field definitions as the fields of one item's form.</summary>
public static class SetKindFields
{
    extension(SetKind kind)
    {
        /// <summary>The keys the form edits (read-only ones left out), with their labels and defaults.</summary>
        public IEnumerable<(string Key, string Label, string Default)> Editable =>
            kind.Fields.Where(f => f.Kind != SetFieldKind.ReadOnly).Select(f => (f.Key, f.Label, f.Default));

        /// <summary>One field of the item's form: its stored value (the default where it has none), for a
        /// choice its list, read from the item's project, and what opens the set its value names.</summary>
        public SetField Field(SetFieldDef f, SetItem? item, Func<SetFieldDef, string, Action?>? open = null) => new()
        {
            Key = f.Key,
            Label = f.Label,
            Kind = f.Kind,
            Required = f.Required,
            Help = f.Help,
            Choices = f.Kind == SetFieldKind.YesNo ? SetKinds.YesNoChoices
                : item?.Project is { } project ? SetKinds.ChoicesFor(f, project)
                : f.Choices ?? [],
            Value = item?[f.Key] is { Length: > 0 } value ? value : f.Default,
            Open = open?.Invoke(f, item?[f.Key] is { Length: > 0 } named ? named : f.Default)!,
        };
    }
}
