using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.App;

// ----------------------------------------------------------------
// The text search row
//
// It stands where a field choice would, and has only the words to find.
// ----------------------------------------------------------------

/// <summary>A text search, the way the Filter button offers it.</summary>
public sealed record TextSearchChoice(string Name, FieldType Type)
{
    public static readonly TextSearchChoice Instance = new("Text search", FieldType.Text);

    public override string ToString() => Name;
}

/// <summary>A text search row in a filter.</summary>
public sealed class FilterTextVm : FilterVm
{
    public FilterTextVm(FilterGroupVm parent) => Parent = parent;

    public TextSearchChoice Column => TextSearchChoice.Instance;

    private string _words = "";

    public string Words
    {
        get => _words;
        // Null becomes empty so Build can always trim.
        set => Set(ref _words, value ?? "");
    }

    public override FilterNode? Build(out string? problem)
    {
        problem = null;
        // Words of only spaces count as empty.
        if (_words.Trim().Length == 0)
        {
            problem = "Type the words to find, or remove the text search.";
            return null;
        }
        // The trimmed words are searched, so spaces at either end are never part of the search.
        return new TextSearchFilter(_words.Trim());
    }
}
