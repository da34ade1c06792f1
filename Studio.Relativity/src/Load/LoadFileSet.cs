/*
 * Builds the staged Concordance load set by filling an ExportSettings from the options and preview
 * and running Exporter.Run over the project. When a server staging path is given, it then rewrites
 * the folder paths inside the written data and image files so they point at the server copy of the
 * folder. Write returns a Written record holding the local folder, both file paths, the server
 * folder and the export result. Its ServerPath maps any path under the local folder to the
 * matching server path.
 */
using System.Text;

using Studio.Formats;

namespace Studio.Relativity.Load;

// Writes the Concordance set the importer will read, in the shape Relativity's desktop Loader expects.
internal static class LoadFileSet
{
    /// <summary>
    /// Cancellation reported by the export is turned into OperationCanceledException, so a caller
    /// never receives a half-written set as a result.
    /// </summary>
    public static Written Write( Core.Storage.Project project, LoadOptions options, LoadPreview preview,
        IProgress<ImportProgress> progress, CancellationToken cancel )
    {
        var folder = Path.GetFullPath( options.StagingFolder );

        // An Opticon image file is requested only when images are wanted and the preview counted
        // at least one. Text files are copied only when an extracted text field is mapped and text
        // is not inline. UTF8Encoding(true) writes a byte order mark.
        var settings = new ExportSettings
        {
            OutputFolder = folder,
            VolumeName = options.VolumeName,
            WriteData = true,
            DataKind = DataFileKind.Delimited,
            DataFormat = DelimitedFormat.Concordance with { Encoding = new UTF8Encoding( true ) },
            DataExtension = ".dat",
            DateFormat = "yyyy-MM-dd",
            TimeFormat = "HH:mm:ss",
            YesText = "Yes",
            NoText = "No",
            ImageFiles = options.LoadImages && preview.Images > 0 ? [ImageFileKind.Opticon] : [],
            CopyFiles = true,
            CopyNatives = options.LoadNatives,
            CopyImages = options.LoadImages,
            CopyText = options.ExtractedTextField is not null && ! options.TextInline,
            PathStyle = PathStyle.Relative
        };

        // A copy made by LoadOptions.Part carries its own id set here, so each part exports only
        // its own documents.
        settings.OnlyDocIds = options.OnlyDocIds;

        settings.Columns = preview.Columns.Select( c => new ExportColumn( c.Column, c.Source ) ).ToList();

        var written = Exporter.Run( project, settings, progress, cancel );
        if( written.Cancelled )
        {
            throw new OperationCanceledException( cancel );
        }

        var localFolder = settings.LoadFileFolder;
        // The name must match what the exporter writes: volume name plus the ".dat" DataExtension
        // set above.
        var dataFile = Path.Combine( localFolder, options.VolumeName + ".dat" );
        var imageFile = settings.ImageFiles.Count > 0 ? Path.Combine( localFolder, options.VolumeName + ".opt" ) : null;

        // Trailing slashes are trimmed to avoid a doubled separator: a staging path of
        // "\\srv\share\" with volume "LOAD001" gives "\\srv\share\LOAD001". A blank path leaves
        // the local folder, so nothing is rebased.
        var serverFolder = string.IsNullOrWhiteSpace( options.StagingServerPath )
            ? localFolder
            : options.StagingServerPath.TrimEnd( '\\', '/' ) + "\\" + options.VolumeName;

        if( ! string.Equals( serverFolder, localFolder, StringComparison.OrdinalIgnoreCase ) )
        {
            Rebase( dataFile, localFolder, serverFolder, settings.DataFormat.Encoding );
            if( imageFile is not null )
            {
                // The image file is read and written as TextEncodings.Utf8, not the data file's
                // encoding.
                Rebase( imageFile, localFolder, serverFolder, TextEncodings.Utf8 );
            }
        }

        return new Written( localFolder, dataFile, imageFile, serverFolder, written );
    }

    /// <summary>
    /// Replaces every case-insensitive occurrence of the local folder text anywhere in each line,
    /// then swaps the rewritten copy over the original.
    /// </summary>
    static void Rebase( string file, string from, string to, Encoding encoding )
    {
        var temporary = file + ".tmp";

        using( var reader = new StreamReader( file, encoding, true ) )
        using( var writer = new StreamWriter( temporary, false, encoding ) { NewLine = "\r\n" } )
        {
            while( reader.ReadLine() is { } line )
            {
                writer.WriteLine( line.Replace( from, to, StringComparison.OrdinalIgnoreCase ) );
            }
        }

        // This runs after the using blocks have closed both streams, so the original is
        // overwritten only by a complete copy.
        File.Move( temporary, file, true );
    }

    public sealed record Written(
        string Folder,
        string DataFile,
        string? ImageFile,
        string ServerFolder,
        ExportResult Export
    )
    {
        /// <summary>
        /// Cuts the local folder prefix off by length, so localPath must start with Folder. For
        /// example, "C:\stage\LOAD001\NATIVES\a.pdf" with Folder "C:\stage\LOAD001" and
        /// ServerFolder "\\srv\share\LOAD001" gives "\\srv\share\LOAD001\NATIVES\a.pdf".
        /// </summary>
        public string ServerPath( string localPath ) => this.ServerFolder + localPath[ Folder.Length.. ];
    }
}
