/*
 * Holds the settings for a volume quality check as mutable properties with defaults. The
 * System.ComponentModel attributes give each setting the label and help text that a property grid
 * or similar editor shows, and EditorBrowsable Advanced marks the less common ones. With the
 * defaults, linked-file existence, extra-file search, missing-image reporting and load-file
 * comparison are on.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Studio.Qc;

/// <summary>What to check, and how.</summary>
public sealed class VolumeCheckOptions
{
    [DisplayName("Check that linked files exist")]
    [Description("Look on disk for every image, native and text file the documents point to.")]
    public bool CheckFilesExist { get; set; } = true;

    [DisplayName("Find extra files")]
    [Description("List files in the volume folders that no document points to.")]
    public bool FindExtraFiles { get; set; } = true;

    [DisplayName("Report documents with no images")]
    public bool ReportDocumentsWithoutImages { get; set; } = true;

    /// <summary>
    /// Missing natives and missing text are off by default, unlike missing images, so a run with
    /// default options does not report them.
    /// </summary>
    [DisplayName("Report documents with no native")]
    public bool ReportDocumentsWithoutNatives { get; set; } = false;

    [DisplayName("Report documents with no text")]
    public bool ReportDocumentsWithoutText { get; set; } = false;

    [DisplayName("Compare the data file with the image load file")]
    [Description("Checks that the DAT and the OPT the project was brought in from list the same " +
                 "documents and page counts.")]
    public bool CompareLoadFiles { get; set; } = true;

    /// <summary>
    /// The collection-expression initializer gives each instance its own empty list rather than
    /// null, so instances never share one list. An empty list is the blank case that the
    /// description covers.
    /// </summary>
    [DisplayName("Volume folders")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [Description("Folders to search (with their subfolders) for extra files. " +
                 "Blank: each volume folder is found from the linked files (the folder holding " +
                 "IMAGES, NATIVES and TEXT).")]
    public List<string> VolumeFolders { get; set; } = [];

    /// <summary>
    /// Empty by default, so without added extensions no file type is excluded from the extra-file
    /// count.
    /// </summary>
    [DisplayName("File types to ignore")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [Description("Extensions never counted as extra files, such as load files.")]
    public List<string> IgnoreExtensions { get; set; } = [];

    /// <summary>
    /// The text settings from here down default to an empty string rather than null. The empty
    /// string is the blank case that each description explains.
    /// </summary>
    [DisplayName("Page count field")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [Description("Field holding each document's page count, compared with the pages listed. " +
                 "Blank: a field called Pages or Page Count is used if there is one.")]
    public string PageCountField { get; set; } = "";

    [DisplayName("Image load file to compare")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [Description("Blank: the image load file the project was brought in from.")]
    public string ImageLoadFile { get; set; } = "";

    [DisplayName("Data file to compare")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [Description("Blank: the data file the project was brought in from.")]
    public string DataFile { get; set; } = "";

    [DisplayName("Data file column with the first page")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [Description("Column in the data file that holds each document's first page (BegBates). " +
                 "Blank: picked automatically.")]
    public string DataKeyColumn { get; set; } = "";
}
