/*
 * Holds the settings for one processing job, stores them as JSON and checks them before a run.
 * ToJson and FromJson both use the shared Json options, so enums travel as their names and every
 * property except Passwords makes the round trip. Validate collects every problem it finds as a
 * sentence for the user, and an empty list means the job can run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Studio.Processing
{
    public sealed class ProcessingSettings
    {
        /// <summary>
        /// Enums are written by name rather than number, and DefaultIgnoreCondition.Never means
        /// properties holding null or a default value are still written.
        /// </summary>
        internal static readonly JsonSerializerOptions Json = new()
            { WriteIndented = true, Converters = { new JsonStringEnumConverter() }, DefaultIgnoreCondition = JsonIgnoreCondition.Never };

        public string JobName { get; set; } = "Processing";
        public List<ProcessingSource> Sources { get; set; } = new();
        public string OutputFolder { get; set; } = "";
        public string DocIdPrefix { get; set; } = "DOC";
        public long DocIdStart { get; set; } = 1;
        /// <summary>
        /// Validate accepts only 1 to 12 digits.
        /// </summary>
        public int DocIdDigits { get; set; } = 7;
        /// <summary>The folder path format, e.g. "\DOC\[YYYY]\[MM]\[DD]" - tokens [YYYY] [MM] [DD] [YEAR] [MONTH] [DAY] [DOCIDPREFIX].</summary>
        public string Folder { get; set; } = "";
        /// <summary>
        /// This must be an id that TimeZoneInfo.TryFindSystemTimeZoneById can find on this machine,
        /// or Validate reports it.
        /// </summary>
        public string TimeZone { get; set; } = "UTC";
        public bool FolderPerCustodian { get; set; } = false;
        public DedupeScope Dedupe { get; set; } = DedupeScope.Global;
        public bool DedupeIncludeBcc { get; set; } = true;
        public bool DedupeAgainstWorkspace { get; set; } = true;
        public bool DeNist { get; set; } = false;
        public string HelperFolder { get; set; } = "";
        public string NistListPath { get; set; } = "";
        public List<string> ExcludeTypes { get; set; } = new();
        /// <summary>
        /// JsonIgnore keeps these out of ToJson output and away from FromJson, so a list rebuilt
        /// from JSON is empty while PasswordSource is kept.
        /// </summary>
        [JsonIgnore] public List<string> Passwords { get; set; } = new();
        public string PasswordSource { get; set; } = "";
        public bool Ocr { get; set; } = true;
        public List<string> OnlyTypes { get; set; } = new();
        public bool SkipInlineImages { get; set; } = true;
        public bool FillDuplicateFields { get; set; } = true;
        public string OcrLanguage { get; set; } = "";
        public string AppVersion { get; set; } = "";
        /// <summary>
        /// RunBy and Machine are taken when the object is built; FromJson replaces them with the
        /// stored values whenever the JSON has them.
        /// </summary>
        public string RunBy { get; set; } = Environment.UserName;
        public string Machine { get; set; } = Environment.MachineName;
        public int MaxDepth { get; set; } = 10;
        public bool OpenArchives { get; set; } = true;
        public bool ExtractEmbeddedFiles { get; set; } = true;
        public bool ExtractEmbeddedPictures { get; set; } = false;
        public string ProfileName { get; set; } = "";
        public string SuffixSeparator { get; set; } = ".";
        public int SuffixDigits { get; set; } = 4;
        /// <summary>
        /// There is no initializer, so this starts at the enum's zero value.
        /// </summary>
        public AttachmentNumbering AttachmentNumbers { get; set; }
        public bool KeepFamiliesWhole { get; set; } = true;
        public bool KeepSourceFolders { get; set; } = false;
        /// <summary>
        /// Either end may be left open, and Validate compares the two only when both are set.
        /// </summary>
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }

        /// <summary>
        /// For example "C:\work\" and "C:\work" both become "C:\work", so the comparisons in
        /// Validate treat them as equal.
        /// </summary>
        private static string Full(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);  // "\work" and "\work\" are the same folder

        public string ToJson() => JsonSerializer.Serialize(this, Json);
        /// <summary>
        /// JSON that is the literal null gives a fresh object with default settings instead of
        /// null.
        /// </summary>
        public static ProcessingSettings FromJson(string json) => JsonSerializer.Deserialize<ProcessingSettings>(json, Json) ?? new ProcessingSettings();

        /// <summary>What stops these settings from running, in words; empty when they can run.</summary>
        public List<string> Validate()
        {
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(JobName)) problems.Add("Give the job a name.");
            if (Sources.Count == 0) problems.Add("Add at least one source folder or file.");
            foreach (var source in Sources)
                if (!Directory.Exists(source.Path) && !File.Exists(source.Path))
                    problems.Add($"There's no folder or file {source.Path}.");
            // The containment check runs only for sources that are existing folders. The separator
            // appended before StartsWith means that with source "C:\src", the output "C:\src\out"
            // is reported but "C:\src2" is not.
            if (string.IsNullOrWhiteSpace(OutputFolder)) problems.Add("Choose an output folder.");
            else
                foreach (var source in Sources.Where(s => Directory.Exists(s.Path)))
                {
                    var output = Full(OutputFolder);
                    var folder = Full(source.Path);
                    if (output.Equals(folder, StringComparison.OrdinalIgnoreCase)
                        || output.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        problems.Add($"The output folder can't be inside the source {source.Path}.");
                }
            if (!TimeZoneInfo.TryFindSystemTimeZoneById(TimeZone, out _)) problems.Add($"There's no time zone {TimeZone}.");
            if (DocIdDigits is < 1 or > 12) problems.Add("DocIDs take 1 to 12 digits.");
            if (DateFrom is { } from && DateTo is { } to && from > to) problems.Add("The date range ends before it starts.");
            // The file is checked at whatever path NistList.PathOrDefault returns for
            // NistListPath, and only when DeNist is on.
            if (DeNist && !File.Exists(NistList.PathOrDefault(NistListPath)))
                problems.Add("There's no NIST list yet. Import or download one, or turn deNIST off.");
            return problems;
        }
    }
}
