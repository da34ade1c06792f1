/*
 * Turns a cell value into display text according to its runtime type; null becomes empty text.
 */
using System.Globalization;

namespace Studio.App;

/// <summary>UI-private cell formatting. Dates use fixed patterns; values are formatted with the
/// current culture.</summary>
public static class CellFormat
{
	/// <summary>
	/// A 600-character string comes back as its first 500 characters plus an ellipsis. In the date
	/// patterns, / and : become the current culture's separators.
	/// </summary>
	public static string Format(object? value) => value switch
	{
		null => "",
		string s => s.Length > 500 ? s[..500] + "…" : s,
		string[] strings => string.Join("; ", strings),
		bool b => b ? "Yes" : "No",
		DateOnly d => d.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture),
		TimeOnly t => t.ToString("HH:mm:ss", CultureInfo.CurrentCulture),
		DateTime dt => dt.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.CurrentCulture),
		long l => l.ToString(CultureInfo.CurrentCulture),
		decimal m => m.ToString(CultureInfo.CurrentCulture),
		_ => value.ToString()!,
	};
}
