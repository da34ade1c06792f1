using Studio.Core.Model;
using Studio.Core.Storage;
using System.Collections.Generic;
using System.Linq;

namespace Studio.App;

/// <summary>A field condition: the field, how it compares and the value typed.</summary>
public sealed class FilterConditionVm : FilterVm
{
    readonly Project _project;
    ColumnInfo _column;
    FilterOp _op;
    string _value = "";

    public FilterConditionVm(FilterGroupVm? parent, Project project, ColumnInfo column)
    {
        Parent = parent;
        _project = project;
        _column = column;
        _op = OpsFor(column.Type)[0];
    }

    public sealed record OpChoice(FilterOp Op, string Text) { public override string ToString() => Text; }

    public ColumnInfo Column
    {
        get => _column;
        set
        {
            Set(ref _column, value);
            // A comparison the new field has no use for goes back to its first one.
            if (!OpsFor(value.Type).Contains(_op)) Op = OpsFor(value.Type)[0];
            Notify(nameof(Ops));
            Notify(nameof(Choices));
        }
    }

    public IReadOnlyList<OpChoice> Ops => OpsFor(_column.Type).Select(o => new OpChoice(o, FilterText.OpText(o, _column.Type))).ToList();

    public FilterOp Op
    {
        get => _op;
        set { Set(ref _op, value); Notify(nameof(NeedsValue)); }
    }

    public bool NeedsValue => FilterText.NeedsValue(_op);

    public string Value { get => _value; set => Set(ref _value, value ?? ""); }

    /// <summary>The field's choices, offered in the value box.</summary>
    public IReadOnlyList<string> Choices => _column.Field is { } f && f.Type.IsChoice()
        ? _project.Fields.Choices(f.Name) : [];

    static FilterOp[] OpsFor(FieldType type) => type switch
    {
        FieldType.Choice or FieldType.MultiValue or FieldType.YesNo =>
            [FilterOp.Equals, FilterOp.NotEquals, FilterOp.IsBlank, FilterOp.IsNotBlank],
        FieldType.Integer or FieldType.Decimal or FieldType.FileSize or FieldType.Date or FieldType.DateTime or FieldType.Time =>
            [FilterOp.Equals, FilterOp.NotEquals, FilterOp.GreaterThan, FilterOp.GreaterOrEqual, FilterOp.LessThan, FilterOp.LessOrEqual,
             FilterOp.IsBlank, FilterOp.IsNotBlank],
        _ => [FilterOp.Contains, FilterOp.NotContains, FilterOp.Equals, FilterOp.NotEquals, FilterOp.StartsWith, FilterOp.NotStartsWith,
              FilterOp.EndsWith, FilterOp.Like, FilterOp.Regex, FilterOp.IsBlank, FilterOp.IsNotBlank],
    };

    public override FilterNode? Build(out string? problem)
    {
        problem = null;
        if (!FilterText.NeedsValue(_op)) return new FilterCondition(_column.Column, _op);
        if (!FilterText.TryValue(_column, _op, _value, out var value, out problem))
        {
            problem = _column.Name + ": " + problem;
            return null;
        }
        return new FilterCondition(_column.Column, _op, ValueCodec.Text(value));
    }
}
