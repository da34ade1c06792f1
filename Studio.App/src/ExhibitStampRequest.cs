using Studio.Imaging;

namespace Studio.App;

/// <summary>The viewer asks the main window to stamp the open document as an exhibit with this design and label.</summary>
public sealed record ExhibitStampRequest(ExhibitDesign Design, string Label);
