namespace Studio.Core;

/// <summary>How much of the machine the work may use: threads and memory.</summary>
public static class Performance
{
    /// <summary>The most threads a job may use; 0 or less means no limit beyond the processors.</summary>
    public static int MaxThreads { get; set; }

    /// <summary>The threads a parallel job runs on: the limit when one is set, else every processor.</summary>
    public static int WorkThreads => MaxThreads > 0 ? Math.Clamp(MaxThreads, 1, Environment.ProcessorCount) : Environment.ProcessorCount;

    /// <summary>The threads a single engine (speech, OCR) is given.</summary>
    public static int Threads => WorkThreads;

    /// <summary>Memory the machine can still hand out, in bytes.</summary>
    public static long AvailableMemory
    {
        get
        {
            // Linux says how much it can give without swapping; elsewhere the runtime's view serves.
            try
            {
                if (File.Exists("/proc/meminfo"))
                    foreach (var line in File.ReadLines("/proc/meminfo"))
                        if (line.StartsWith("MemAvailable:", StringComparison.Ordinal)
                            && long.TryParse(line["MemAvailable:".Length..].Trim().Split(' ')[0], out var kb))
                            return kb * 1024;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            var info = GC.GetGCMemoryInfo();
            return Math.Max(0, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
        }
    }

    /// <summary>Less than half a gigabyte left: work that can wait should.</summary>
    public static bool MemoryIsLow => AvailableMemory < 512L * 1024 * 1024;
}
