using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Studio.Core.Model;
using Studio.Relativity;

namespace Studio.App;

/// <summary>The boundary between Begdocs and Relativity: get a workspace's documents into the project, or load the
/// project's columns into a workspace.</summary>


public partial class RelativityWindow : Window
{
    /// <summary>
    /// Render redraws the result page; the optional buttons hang off it.
    /// </summary>
    private sealed class PageResult(Action render)
    {
        public Action Render { get; } = render;

        /// <summary>“Change settings” by default, meaning the operation's options; a page may substitute its own
        /// wording.</summary>
        public string BackText { get; init; } = "Change settings";

        /// <summary>The action button a run's result page puts after the summary.</summary>
        public (string Text, Action Run, bool NeedsProject)? Primary { get; set; }

        public (string Text, Action Run)? Extra1 { get; init; }
        public (string Text, Action Run)? Extra2 { get; init; }
    }


    public sealed class FieldItem(RelativityField field) : INotifyPropertyChanged
    {
        public RelativityField Field { get; } = field;

        private bool _checked;

        public string Name => Field.Name;

        /// <summary>
        /// Shows the type, adding " · identifier" for the workspace's identifier field, for example
        /// "Fixed-length text · identifier".
        /// </summary>
        public string TypeText => RelativityFieldTypes.DisplayName(Field.Type) + (Field.IsIdentifier ? " · identifier" : "");

        public bool IsChecked
        {
            get => _checked;

            set
            {
                // Skipping equal values keeps list bindings from raising change events that alter
                // nothing.
                if (_checked == value)
                {
                    return;
                }

                _checked = value;
                PropertyChanged?.Invoke(this, new(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public sealed class ValueItem(string name) : INotifyPropertyChanged
    {
        private bool _checked;

        public string Name { get; } = name;

        public bool IsChecked
        {
            get => _checked;

            set
            {
                if (_checked == value)
                {
                    return;
                }

                _checked = value;
                PropertyChanged?.Invoke(this, new(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>One row of a schema mapping: a column in this project and the Relativity field it should be sent to,
    /// its type stated beside it. <see cref="Options"/> is the fields to choose from, the first of them the
    /// default.</summary>
    public sealed class MapRow : INotifyPropertyChanged
    {
        private Choice<RelativityField> _selected;

        public MapRow(string source, string display, FieldType sourceType, IReadOnlyList<Choice<RelativityField>> options)
        {
            // Options must hold at least one entry; the first is the default and also the fallback
            // whenever a pick finds no match, so an empty list throws here. Send starts false
            // whatever that default is, until Selected is set.
            _selected = options[0];
            Source = source;
            Display = display;
            SourceType = sourceType;
            Options = options;
        }

        public string Source { get; }

        /// <summary>The project column as its user sees it.</summary>
        public string Display { get; }

        public FieldType SourceType { get; }
        public IReadOnlyList<Choice<RelativityField>> Options { get; }

        public Choice<RelativityField> Selected
        {
            get => _selected;

            set
            {
                // A null assignment falls back to the first option rather than leaving the row
                // with no choice.
                _selected = value ?? Options[0];
                Changed(nameof(Selected));
                // Note is derived from the selection, so bindings to it must hear of every change,
                // even one that repeats the same choice.
                Changed(nameof(Note));

                // Choosing a field is choosing to send it, so the row cannot say yes without a target.
                Send = _selected.Value is not null;
            }
        }

        private bool _send;

        /// <summary>Whether the column is sent at all. Choosing no field turns it off.</summary>
        public bool Send
        {
            get => _send;

            set
            {
                if (_send == value)
                {
                    return;
                }

                _send = value;
                Changed(nameof(Send));
            }
        }

        public RelativityField? Target => Selected.Value;

        /// <summary>Why this column cannot go to the field chosen for it, or "" where it can.</summary>
        public string Note
        {
            get
            {
                var target = Target;

                // A row with no target has nothing to clash with, so it reads as compatible; a
                // null from the type check also means compatible.
                return target is null ? "" : RelativityFieldTypes.Incompatibility(Source, SourceType, target) ?? "";
            }
        }

        /// <summary>Choose the Relativity field, or none.</summary>
        public void Pick(RelativityField? field)
        {
            // Fields are matched by ArtifactId, not by reference, so a field fetched again still
            // finds its option. A field absent from Options quietly falls back to the first
            // option, which for a field that is not null is not a request for "none".
            Selected = field is null ? Options[0] : Options.FirstOrDefault(o => o.Value?.ArtifactId == field.ArtifactId) ?? Options[0];
        }

        private void Changed(string name) => PropertyChanged?.Invoke(this, new(name));
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
