using System;

namespace Studio.Search;

/// <summary>
/// Describes an invalid syntax and the source span that caused it.
/// </summary>
/// <param name="message">The user-facing syntax problem.</param>
/// <param name="position">The zero-based UTF-16 source start position.</param>
/// <param name="length">The source length in UTF-16 characters.</param>
public sealed class SearchSyntaxException(string message, int position, int length = 1) : Exception(message)
{
	/// <summary>
	/// Gets the zero-based UTF-16 source start position.
	/// </summary>
	public int Position { get; } = Math.Max(0, position);

	/// <summary>
	/// Gets the source length in UTF-16 characters.
	/// </summary>
	public int Length { get; } = Math.Max(1, length);
}
