using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Formats;

public static partial class Exporter
{
}
