using System.Collections.Generic;

namespace Studio.Imaging;

/// <summary>
/// What a job can do to the page before it's written: straighten it, take the specks off it,
/// blank out the black border, each a choice the job's conversion options carry.
/// </summary>
public sealed record CleanUp
{
    public bool Deskew { get; init; }
    public bool Despeckle { get; init; }

    /// <summary>Size of the specks despeckling removes.</summary>
    public int SpeckSize { get; init; } = 3;

    public bool RemoveBorder { get; init; }

    /// <summary>Erase hole punches along the page edges.</summary>
    public bool RemoveHolePunch { get; init; }

    /// <summary>Turn a page that's white writing on a black background the right way round.</summary>
    public bool AutoInvert { get; init; }

    /// <summary>Fit the page to letter size.</summary>
    public bool FitToLetter { get; init; }

    /// <summary>
    /// IsEmpty looks only at the switches; SpeckSize on its own doesn't make the record non-empty.
    /// </summary>
    public bool IsEmpty => !Deskew && !Despeckle && !RemoveBorder && !RemoveHolePunch && !AutoInvert && !FitToLetter;

    public string Describe()
    {
        var how = new List<string>();
        if (Deskew) how.Add("straighten");
        if (Despeckle) how.Add("remove specks");
        if (RemoveBorder) how.Add("remove black borders");
        if (RemoveHolePunch) how.Add("remove hole punches");
        if (AutoInvert) how.Add("fix white-on-black pages");
        if (FitToLetter) how.Add("fit to letter");
        // When IsEmpty is true, this returns an empty string.
        return string.Join(", ", how);
    }
}
