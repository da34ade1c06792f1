/*
 * Records describing produced documents: a log entry with range and flags, and a numbered document
 * whose range comes from its page numbers.
 */
namespace Studio.Imaging.Production;

internal sealed record ProductionLogLine(string Beg,string End,string DocId,string Source,int Pages,
    bool Placeholder,bool Native,bool Redacted,bool Text,bool NativeRedacted=false);
public sealed record NumberedDocument(long RowId,string DocId,int SourceIndex,IReadOnlyList<string> PageNumbers,
    bool Placeholder)
{ public string Beg=>PageNumbers.Count>0?PageNumbers[0]:"";
  public string End=>PageNumbers.Count>0?PageNumbers[^1]:""; }
