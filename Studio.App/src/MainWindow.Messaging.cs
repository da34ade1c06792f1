using Fluent;

namespace Studio.App;

public partial class MainWindow : RibbonWindow
{
    /// <summary>One conversation in the messaging grid.</summary>
    private sealed record MessageRow(string Conversation, string DocId, long RowId, string Name, string App, string Custodian, string People, long Messages, long Files, string First, string Last);

    /// <summary>A value picked to narrow the messaging grid, and what kind of value it is.</summary>
    private sealed record MessagePick(string Kind, string Value);

    /// <summary>A document in a transcript.</summary>
    private sealed record TranscriptNode(long Id);
}
