/*
 * Turns a workbook model into one HTML page that draws its sheets on a canvas and lets the user
 * select cells and mark areas or text for redaction. Build writes a small JSON object into the
 * first script element of Template: the title, the active sheet, each sheet's name and visibility,
 * the shared list of formats and the marks. Into the second script element it writes either an
 * array of every sheet's JSON or null; with null, each sheet's JSON is returned as a separate file
 * for the page to fetch. The script in Template parses both elements at load, prepares each sheet
 * on first display, and sends redact, unredact, find, preview and original requests to the host
 * through chrome.webview. MarksMessage builds the JSON that lets the host push a new mark list
 * back without a reload. InlineLimit is static and settable, so a change applies to every later
 * Build call.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Studio.Core.Storage;

namespace Studio.Formats.Natives.Sheets;

/// <summary>
/// The viewer page: one HTML file holding every sheet, values, styles, merges, the sheet's drawn pictures and charts, and the
/// redaction marks. It needs nothing installed: reader, zoom, find, right-click and keys.
/// </summary>
public static partial class SheetPage {
	/// <summary>
	/// At most this much of data is embedded in the page; past it every sheet is its own file the page fetches when opened. A
	/// chrome.webview page can't read a local file (web security blocks the read), but it can fetch a relative URL.
	/// </summary>
	public static int InlineLimit { get; set; } = 6 * 1024 * 1024;

	private static readonly JsonWriterOptions Safe = new() { Encoder = JavaScriptEncoder.Default };
	// Escapes only what JSON needs (quotes, backslashes) so a "<" inside the sheets' data isn't rewritten into \u003C.
	private static readonly JsonWriterOptions Small = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
	/// <summary>
	/// Options used only for chart objects. Property names become camelCase, which is how the
	/// page's chart code reads them (chartFill, valueFormat, overlays and so on). Null properties
	/// are left out, so the page's own "|| default" and "!= null" fallbacks apply. NaN and
	/// infinities are written as the strings "NaN", "Infinity" and "-Infinity" instead of throwing,
	/// and the page's num() turns such a string back into a number through Number().
	/// </summary>
	private static readonly JsonSerializerOptions ChartJson = new() {
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
	};

	/// <summary>
	/// Returns the page text plus the side files it needs. Every sheet is serialized first, because
	/// their total size decides whether they go inside the page or beside it. The metadata object
	/// is written next, and then Template is copied with its two placeholders filled in. When the
	/// sheets are inline, the returned dictionary is empty.
	/// </summary>
	public static SheetPageContent Build(WorkbookModel workbook, SheetPageOptions options) {
		// One string per sheet, in workbook order, which is the order the page indexes them by
		// (INLINE[i] or file -i). The relaxed encoder keeps a "<" as one char instead of a
		// six-char escape, both in the size check below and in the inline copy.
		var sheets = workbook.Sheets.Select(s => SheetJson(s, Small)).ToList();
		// Summed as long so that many large sheets can't overflow int. The lengths count UTF-16
		// chars, not UTF-8 bytes. Example: sheets of 4,000,000 and 3,000,000 chars total
		// 7,000,000, which is above the default limit of 6,291,456, so both sheets go to files.
		// With no sheets the sum is 0, and the page gets an empty array.
		var inline = sheets.Sum(s => (long)s.Length) <= InlineLimit;
		// Stays empty when the sheets are inline. Otherwise the caller has to place these files
		// next to the page, because the page fetches them by a URL relative to its own address.
		var files = new Dictionary<string, string>();
		// The name has to match the page's fetch(D.prefix+'-'+i+'.json'). With FilePrefix "book",
		// sheet 0 is "book-0.json" and sheet 2 is "book-2.json". The same prefix is written into
		// the data object below, so both sides build the name from one value.
		if (!inline)
			for (var i = 0; i < sheets.Count; i++) files[$"{options.FilePrefix}-{i}.json"] = sheets[i];
		// The data object is built in memory as UTF-8 and only turned into a string once the
		// writer is done.
		using var stream = new MemoryStream();
		// The inner using disposes the writer before ToArray runs; disposing flushes its buffered
		// bytes into the stream, and without that the array could be cut short.
		using (var w = new Utf8JsonWriter(stream, Safe)) {
			// This object becomes D in the page, which gets it by running JSON.parse on the first
			// script element's text.
			w.WriteStartObject();
			w.WriteString("title", options.Title);
			// Clamped so the page opens a tab that exists: with 3 sheets, an ActiveSheet of 7
			// becomes 2 and -1 becomes 0. Math.Max keeps the upper bound at 0 for an empty
			// workbook, because Math.Clamp throws when the maximum is below the minimum. With no
			// sheets the page shows its no-sheets message instead of opening one.
			w.WriteNumber("active", Math.Clamp(workbook.ActiveSheet, 0, Math.Max(0, workbook.Sheets.Count - 1)));
			// note and banner are written only when present. The page shows each in its own strip
			// above the grid and hides the strip when the value is missing; the note strip also
			// carries the page's own notices about truncated or hidden sheets.
			if (workbook.Note is { } note) w.WriteString("note", note);
			if (options.Banner is { } banner) w.WriteString("banner", banner);
			// Preview wins over CanRedact: a preview page gets canRedact false. The page then
			// hides the reason box and the redact, remove, find and preview buttons, leaves the
			// redaction items off the right-click menu, and ignores calls to its redact function.
			w.WriteBoolean("canRedact", options.CanRedact && !options.Preview);
			// Turns on the page's "Back to the original" button and gives the banner strip its
			// preview colours.
			w.WriteBoolean("preview", options.Preview);
			// Written even when the sheets are inline; the page reads it only when the second
			// script element holds null.
			w.WriteString("prefix", options.FilePrefix);
			// One small entry per sheet, in the same order as the sheet JSON. The page builds its
			// tabs from this list without loading any sheet, so fetched sheets are named and
			// listed at once.
			w.WriteStartArray("sheets");
			foreach (var s in workbook.Sheets) {
				w.WriteStartObject();
				// The page shows the name with any marked text blacked out. Area marks are matched
				// to a sheet by this exact name, so marks refer to sheets by name, not by index.
				w.WriteString("name", s.Name);
				// vis is left out for a visible sheet, so the page's s.vis test is falsy. Any
				// other visibility is written as its enum number, and the page labels that tab
				// "(hidden)"; the value 2 gets the tooltip about a sheet that only a macro or
				// developer can unhide.
				if (s.Visibility != SheetVisibility.Visible) w.WriteNumber("vis", (int)s.Visibility);
				// Used by the page as a CSS colour for the tab's bottom chip. On inactive tabs it
				// is also the background, with white or dark text chosen by dark(), which only
				// understands six-digit hex.
				if (s.TabColor is { } tab) w.WriteString("tab", tab);
				w.WriteEndObject();
			}
			w.WriteEndArray();
			// The file's formats, listed once; every cell carries just an index into this.
			w.WriteStartArray("looks");
			// Order matters, because a cell's look number is a position in this array. The page
			// falls back to entry 0 when an index points past the end. Entry 0 is also what it
			// uses for empty cells that have no row or column look, so it acts as the default
			// format.
			foreach (var l in workbook.Looks) WriteLook(w, l);
			w.WriteEndArray();
			// Marks go last in the object. The page takes them as its starting mark list. It turns
			// the ones carrying text into case-insensitive text masks and treats all the others as
			// blacked-out areas.
			w.WritePropertyName("marks");
			WriteMarks(w, options.Marks);
			w.WriteEndObject();
		}
		// The writer is already disposed, so all bytes are in the stream. Safe leaves only ASCII
		// in the output, so this decode gives back exactly the text that was written.
		var data = Encoding.UTF8.GetString(stream.ToArray());
		// Only a capacity hint. It covers the template, the data object and, when inline, the
		// sheets plus a little room for the brackets and commas. The escaping below can make the
		// text longer, and the builder absorbs that by growing.
		var sb = new StringBuilder(Template.Length + data.Length + (inline ? sheets.Sum(s => s.Length) + 64 : 0));
		var i2 = Template.IndexOf("/*DATA*/", StringComparison.Ordinal);
		// The object is inserted with no further escaping, since the page reads the element's
		// textContent and parses it as JSON.
		sb.Append(Template, 0, i2).Append(data);
		var rest = Template[(i2 + "/*DATA*/".Length)..];
		// An index relative to rest, which is why the copies below take their offsets from rest
		// rather than from Template.
		var i3 = rest.IndexOf("/*SHEETS*/", StringComparison.Ordinal);
		sb.Append(rest, 0, i3);
		// Inline case: the page runs JSON.parse on this array at load and uses INLINE[i] for sheet
		// i. Each sheet string is already a complete JSON value, so the array is made by plain
		// concatenation.
		if (inline) {
			sb.Append('[');
			for (var i = 0; i < sheets.Count; i++) {
				// A comma goes before every sheet but the first, so one sheet gives [s0] and three
				// give [s0,s1,s2].
				if (i > 0) sb.Append(',');
				// The inline sheet JSON is written with the relaxed encoder, which leaves "<" as
				// it is. A string holding "</script>" would therefore end the script element
				// early. Turning "</" into "<\/" prevents that, and JSON.parse reads "\/" back as
				// "/". For example, a cell "</b>" is written as "<\/b>" and comes back as "</b>".
				// In JSON only strings can hold "<", so this never touches the structure. "<!--" is
				// written as "<\u0021--" so a comment opener can't change how the script element ends.
				sb.Append(sheets[i].Replace("</", "<\\/", StringComparison.Ordinal).Replace("<!--", "<\\u0021--", StringComparison.Ordinal));
			}
			sb.Append(']');
		} else {
			// null makes INLINE null in the page. Its loadSheet then fetches D.prefix-i.json the
			// first time sheet i is shown, prepares it and keeps it in a cache. If a fetch fails,
			// show() returns early and the sheet already on screen stays.
			sb.Append("null");
		}
		// Copies everything after the SHEETS marker, which is the rest of the page, including the
		// whole viewer script.
		sb.Append(rest, i3 + "/*SHEETS*/".Length, rest.Length - i3 - "/*SHEETS*/".Length);
		// The page string and the side files go back together; the files dictionary is empty when
		// every sheet is inline.
		return new SheetPageContent(sb.ToString(), files);
	}

	/// <summary>The message that updates the redaction marks without reloading the sheet.</summary>
	public static string MarksMessage(IReadOnlyList<NativeRedaction> marks) {
		// Writes {"type":"marks","marks":[...]} with the same mark layout Build uses. The page's
		// handler for this type replaces its whole mark list, clears the chart cache, and redraws
		// the tabs, the tools, the formula bar and the grid. The list is taken whole, not as a
		// change, so it has to hold every mark the page should show.
		using var stream = new MemoryStream();
		// Safe escapes non-ASCII and HTML-sensitive characters, so the message text is plain ASCII
		// whatever the marks hold.
		using (var w = new Utf8JsonWriter(stream, Safe)) {
			w.WriteStartObject();
			// type is what the page's message handler branches on. The other types it reacts to
			// are "sheet", with a numeric index to show, and "found", which ends a find request.
			w.WriteString("type", "marks");
			w.WritePropertyName("marks");
			WriteMarks(w, marks);
			w.WriteEndObject();
		}
		// The writer was disposed by the inner using, so the stream already holds the complete
		// object.
		return Encoding.UTF8.GetString(stream.ToArray());
	}

	/// <summary>
	/// One object per mark, in list order. id, sheet, area and source are always present, and text
	/// and label only when set. The page reads area with parseRef and matches sheet against tab
	/// names by exact string. A mark whose sheet names no tab, or whose area doesn't parse, is not
	/// drawn.
	/// </summary>
	private static void WriteMarks(Utf8JsonWriter w, IReadOnlyList<NativeRedaction> marks) {
		w.WriteStartArray();
		foreach (var m in marks) {
			w.WriteStartObject();
			// This is the value the page sends back, in a list of ids, when the user removes the
			// marks under the selection. Marks the page makes for itself when no host is present
			// get negative ids.
			w.WriteNumber("id", m.Id);
			w.WriteString("sheet", m.Sheet);
			// Kept as text. The page drops any $ signs and accepts "B4", "B4:D9", "3:5", "C:E" and
			// "*". A missing row or column end runs to the last row (1,048,576) or the last column
			// (XFD).
			w.WriteString("area", m.Area);
			// Written only when set. A mark with text is a text mask: the page lowercases the text
			// and blacks out each occurrence in cells, tab names, comments, shapes and chart text
			// on every sheet, whatever its sheet field says. It also blacks out whole cells whose
			// formula contains the text. An empty string counts as no text there, so such a mark
			// is drawn as an area.
			if (m.Text is { } text) w.WriteString("text", text);
			// Left out when null, empty or only spaces. The page then writes "REDACTED" in the
			// black boxes, which matches the hint in its reason box that a blank reason writes
			// REDACTED.
			if (!string.IsNullOrWhiteSpace(m.Label)) w.WriteString("label", m.Label);
			// Always written. WriteString writes JSON null when the value is null.
			w.WriteString("source", m.Source);
			w.WriteEndObject();
		}
		w.WriteEndArray();
	}

	/// <summary>One format: any property left out takes its default, which keeps each of the file's formats small.</summary>
	private static void WriteLook(Utf8JsonWriter w, CellLook l) {
		// Each property is compared with the value the page assumes when it is missing: Calibri
		// and 11 in its font code, general and bottom in its alignment code, and 0 for indent and
		// rotation. Flags are written as 1 only when set. Example: a bold, wrapped 11pt Calibri
		// format becomes {"b":1,"w":1}, and a plain default format becomes {}.
		w.WriteStartObject();
		// An ordinal, case-sensitive comparison, so "calibri" is still written. The page puts the
		// given name first in its font list, with Calibri, Carlito and Arial after it.
		if (l.Font != "Calibri") w.WriteString("f", l.Font);
		// In points. The page converts at 96/72 pixels per point times zoom, so 11pt is about
		// 14.7px at 100%.
		if (l.Size != 11) w.WriteNumber("s", l.Size);
		// Flags are written as the number 1 rather than true; the page only tests them for
		// truthiness.
		if (l.Bold) w.WriteNumber("b", 1);
		if (l.Italic) w.WriteNumber("i", 1);
		// The underline kind is kept as a string. The page draws a second line when it starts with
		// "double", and sits a "single..." underline slightly lower than the others.
		if (l.Underline is { } u) w.WriteString("u", u);
		if (l.Strike) w.WriteNumber("k", 1);
		// The text colour. Colours carried on the cell itself (x.fc, then x.cc) and a rich-text
		// run's own colour take precedence over it in the page.
		if (l.Color is { } c) w.WriteString("c", c);
		if (l.Fill is { } f) w.WriteString("fl", f);
		// With p set to a pattern other than solid or none, the page tiles a 4x4 pattern of pc
		// (black if missing) over fl (white if missing) instead of painting fl alone.
		if (l.Pattern is { } p) w.WriteString("p", p);
		if (l.PatternColor is { } pc) w.WriteString("pc", pc);
		// Two-letter names that the page's borders() tests: bl, br, bt and bb for the four sides,
		// and dd and du for the diagonals. Inside a merge, the page draws only the edges on the
		// merge's outer sides.
		Edge(w, "bl", l.Left);
		Edge(w, "br", l.Right);
		Edge(w, "bt", l.Top);
		Edge(w, "bb", l.Bottom);
		Edge(w, "dd", l.DiagonalDown);
		Edge(w, "du", l.DiagonalUp);
		// OOXML alignment names. The page turns general into right for numbers and dates, centre
		// for booleans and errors, and left for text; it draws fill, justify and distributed as
		// left.
		if (l.HAlign != "general") w.WriteString("h", l.HAlign);
		if (l.VAlign != "bottom") w.WriteString("v", l.VAlign);
		// Wrapped text is broken into lines at spaces. When the page prepares a sheet, an
		// unrotated, unmerged wrapped cell can also make a row without its own height taller.
		if (l.Wrap) w.WriteNumber("w", 1);
		// The page scales the font down by the ratio of the room available to the text's width,
		// and only when the text is too wide.
		if (l.Shrink) w.WriteNumber("sh", 1);
		// Each indent step is drawn as 9 pixels at 100% zoom, and only for text aligned left or
		// right.
		if (l.Indent != 0) w.WriteNumber("in", l.Indent);
		// Degrees as stored in the file. The page reads 1 to 90 as counter-clockwise and a value
		// above 90 as 90 minus that value, so 135 turns the text 45 degrees clockwise. The value
		// 255 means letters stacked from top to bottom.
		if (l.Rotation != 0) w.WriteNumber("r", l.Rotation);
		if (l.VertAlign is { } va) w.WriteString("va", va);
		w.WriteEndObject();
	}

	/// <summary>
	/// Writes ["style","color"], the pair the page's line() reads as b[0] and b[1]. A null border,
	/// an empty style or "none" writes nothing, so the page sees no edge at all. A null colour
	/// becomes JSON null and is drawn black, and a style name the page doesn't know is drawn as a
	/// thin solid line.
	/// </summary>
	private static void Edge(Utf8JsonWriter w, string name, Border? b) {
		if (b is null || b.Style is "" or "none") return;
		w.WriteStartArray(name);
		w.WriteStringValue(b.Style);
		w.WriteStringValue(b.Color);
		w.WriteEndArray();
	}

	/// <summary>
	/// Writes one [index, size, hidden, look] array per row or column, in ascending index order
	/// because of the SortedDictionary. The page keys them by index and reads size as the height or
	/// width, where null means the sheet default. A look of 0 is skipped there, so a row with look
	/// 0 lets the column's look apply.
	/// </summary>
	private static void Lines(Utf8JsonWriter w, string name, SortedDictionary<int, LineInfo> lines) {
		w.WriteStartArray(name);
		foreach (var (i, c) in lines) {
			w.WriteStartArray();
			w.WriteNumberValue(i);
			// Rounded to two decimals to keep the text short. A missing size is written as JSON
			// null rather than left out, because the array's fields are read by position.
			if (c.Size is { } size) w.WriteNumberValue(Math.Round(size, 2));
			else w.WriteNullValue();
			// A hidden line keeps its size here. When "Show hidden" is on, the page shows it at
			// that size, or at the sheet default when the size is 0 or missing.
			w.WriteNumberValue(c.Hidden ? 1 : 0);
			// An index into looks. The page uses it for empty cells on this row or column that
			// have no format of their own; a row's look wins over a column's.
			w.WriteNumberValue(c.Look);
			w.WriteEndArray();
		}
		w.WriteEndArray();
	}

	/// <summary>
	/// Writes one drawing as an object holding an anchor a, an optional name, a type t and that
	/// type's own fields. The page draws a drawing only when t is pic, shape or chart. A model of
	/// any other type gets no t and is skipped by the page.
	/// </summary>
	private static void WriteDrawing(Utf8JsonWriter w, DrawingModel d) {
		w.WriteStartObject();
		var a = d.Anchor;
		// The from and to fields give a cell plus an offset inside it and are always written; w,
		// h, x and y are optional. In the page's boxOf, x and y replace the from position, and w
		// and h replace the size worked out from the to position, all scaled by zoom. Example with
		// 64px columns at 100%: fc 0, fco 10, tc 2 and tco 5 give x 10 and width 128 + 5 - 10 =
		// 123.
		w.WriteStartObject("a");
		w.WriteNumber("fr", a.FromRow);
		w.WriteNumber("fro", Math.Round(a.FromRowOff, 2));
		w.WriteNumber("fc", a.FromCol);
		w.WriteNumber("fco", Math.Round(a.FromColOff, 2));
		w.WriteNumber("tr", a.ToRow);
		w.WriteNumber("tro", Math.Round(a.ToRowOff, 2));
		w.WriteNumber("tc", a.ToCol);
		w.WriteNumber("tco", Math.Round(a.ToColOff, 2));
		if (a.Width is { } ew) w.WriteNumber("w", Math.Round(ew, 2));
		if (a.Height is { } eh) w.WriteNumber("h", Math.Round(eh, 2));
		if (a.X is { } ax) w.WriteNumber("x", Math.Round(ax, 2));
		if (a.Y is { } ay) w.WriteNumber("y", Math.Round(ay, 2));
		w.WriteEndObject();
		if (d.Name is { } n) w.WriteString("name", n);
		switch (d) {
		case PictureModel p:
			w.WriteString("t", "pic");
			// The picture is passed through as a URL string. The page loads it into an Image once
			// per sheet and drawing index, draws a grey outline until it has loaded, and repaints
			// when it arrives.
			w.WriteString("url", p.DataUrl);
			break;
		case ShapeModel s:
			w.WriteString("t", "shape");
			// The page draws ellipse, roundRect, triangle, rightArrow and diamond. Any name
			// containing "line" or "connector" becomes a diagonal from the top-left to the
			// bottom-right corner, and anything else becomes a rectangle.
			w.WriteString("geom", s.Geometry);
			if (s.Fill is { } fill) w.WriteString("fill", fill);
			if (s.Line is { } line) w.WriteString("line", line);
			// Always written. When a line colour is set, the page scales the width by zoom with a
			// floor of 0.75px. For line and connector shapes the floor is 1px, and a missing
			// colour falls back to blue.
			w.WriteNumber("lw", Math.Round(s.LineWidth, 2));
			// The page wraps shape text at spaces and blacks out any marked text in it. It centres
			// the text vertically, except in a plain rectangle with neither fill nor line, where
			// the text starts at the top.
			if (s.Text is { } t) w.WriteString("text", t);
			// Without tcol, the page uses white text on a fill it judges dark from six-digit hex,
			// and black otherwise.
			if (s.TextColor is { } tc) w.WriteString("tcol", tc);
			// Always written; the page treats a size of 0 as 11.
			w.WriteNumber("ts", s.TextSize);
			if (s.TextBold) w.WriteBoolean("tb", true);
			// The page aligns right for "r", centres for "ctr", and aligns left for any other
			// value.
			w.WriteString("ta", s.TextAlign);
			break;
		case ChartModel c:
			w.WriteString("t", "chart");
			w.WritePropertyName("chart");
			// The page draws the chart into an off-screen canvas and caches it by sheet, drawing
			// index, size, see-through state and mark count, so it is redrawn when any of these
			// changes. If drawing throws, the page shows a short message in the chart's place.
			JsonSerializer.Serialize(w, c.Chart, ChartJson);
			break;
		}
		w.WriteEndObject();
	}

	/// <summary>A column's name: A...Z, AA...ZZ, and on.</summary>
	public static string ColumnName(int col) {
		// Built up from the last letter to the first, starting empty.
		var s = "";
		// Bijective base 26, with no zero digit: n is the 1-based column, and each pass takes (n -
		// 1) % 26 as the next letter to the left, then moves on to (n - 1) / 26. Example: col 26
		// gives n 27 and the letter A, then n 1 and another A, so "AA". Col 701 gives "ZZ", col
		// 702 gives "AAA", and a negative col gives "". The page's colName runs the same loop, so
		// both sides name columns alike.
		for (var n = col + 1; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
		return s;
	}

	/// <summary>
	/// row and col are 0-based, so CellName(2, 1) is "B3". The invariant culture keeps the row
	/// digits plain, which matches the page's cellName and the references it sends back with redact
	/// requests.
	/// </summary>
	public static string CellName(int row, int col) => ColumnName(col) + (row + 1).ToString(CultureInfo.InvariantCulture);

	// The page itself; /*DATA*/ and /*SHEETS*/ are replaced with the workbook's data.
	private const string Template = """
<!doctype html>
<html lang="en"><head><meta charset="utf-8"><title>Spreadsheet</title>
<style>
:root{--accent:#217346;--line:#d4d4d4;--hdr:#f5f5f5;--bar:#f3f3f3;--text:#222;--muted:#666}
html,body{margin:0;height:100%;overflow:hidden;background:#fff;color:var(--text);font:12px "Segoe UI",system-ui,sans-serif}
#app{display:flex;flex-direction:column;height:100%}
.note{padding:5px 10px;background:#fff8e1;border-bottom:1px solid #ecd9a0;color:#5c4a12;display:none}
.note.preview{background:#e8f3ec;border-color:#b6d9c3;color:#1d4d31}
#fbar{display:flex;align-items:center;min-height:28px;border-bottom:1px solid var(--line);gap:0}
#name{width:96px;flex:none;align-self:stretch;display:flex;align-items:center;padding:0 8px;border-right:1px solid var(--line);font-size:12px;white-space:nowrap;overflow:hidden}
#fx{flex:none;color:#888;padding:0 8px;font:italic 14px Cambria,Georgia,serif;border-right:1px solid var(--line);align-self:stretch;display:flex;align-items:center}
#ftext{flex:1;min-width:40px;white-space:pre;overflow:hidden;text-overflow:ellipsis;padding:0 8px;font:14px Calibri,Carlito,"Segoe UI",sans-serif}
#tools{flex:none;display:flex;gap:4px;padding:2px 6px;align-items:center}
#reason{font:12px "Segoe UI",sans-serif;width:118px;border:1px solid #c8c8c8;border-radius:3px;padding:3px 6px}
#findbar{display:none;align-items:center;gap:6px;padding:4px 10px;border-bottom:1px solid var(--line);background:#f4f8f8;font:12px "Segoe UI",sans-serif}
#findbar input[type=text],#findbar select{font:12px "Segoe UI",sans-serif;border:1px solid #c8c8c8;border-radius:3px;padding:3px 6px}
#findbar #fText{width:240px}
#fResult{color:#0F5257}
button{font:12px "Segoe UI",sans-serif;border:1px solid #c8c8c8;background:#fff;color:#222;border-radius:3px;padding:3px 9px;cursor:pointer;white-space:nowrap}
button:hover:not(:disabled){background:#eef5f0;border-color:#9cc5ad}
button:disabled{color:#aaa;cursor:default}
button.on{background:#dcefe3;border-color:var(--accent);color:#14502f}
button.black{background:#222;color:#fff;border-color:#222}
button.black:hover:not(:disabled){background:#000;border-color:#000}
button.black:disabled{background:#999;border-color:#999;color:#eee}
#main{flex:1;position:relative;overflow:hidden;min-height:60px}
#cv{position:absolute;left:0;top:0}
#scroller{position:absolute;inset:0;overflow:scroll;outline:none}
#spacer{width:1px;height:1px}
#msg{position:absolute;inset:0;display:none;align-items:center;justify-content:center;color:var(--muted);font-size:14px;padding:20px;text-align:center;background:#fff}
#bottom{display:flex;align-items:stretch;height:28px;border-top:1px solid var(--line);background:var(--bar);flex:none}
#tabs{flex:1;display:flex;overflow-x:auto;overflow-y:hidden;scrollbar-width:thin;min-width:60px}
.tab{position:relative;padding:0 14px;display:flex;align-items:center;cursor:pointer;white-space:nowrap;border-right:1px solid #dcdcdc;color:#333;user-select:none}
.tab:hover{background:#e8e8e8}
.tab.active{background:#fff;color:var(--accent);font-weight:600;box-shadow:inset 0 -3px 0 var(--accent)}
.tab.hidden{color:#888;font-style:italic}
.tab.active.hidden{color:var(--accent)}
.tab .chip{position:absolute;left:0;right:0;bottom:0;height:4px}
.tab .eye{margin-left:6px;font-style:normal;font-size:11px;color:#999}
#status{display:flex;align-items:center;gap:14px;padding:0 10px;white-space:nowrap;color:#444;border-left:1px solid #dcdcdc}
#zoom{display:flex;align-items:center;gap:4px}
#zoom button{padding:0 6px;line-height:16px}
#tip{position:fixed;display:none;max-width:320px;background:#ffffe1;border:1px solid #b5b5a0;box-shadow:2px 2px 6px rgba(0,0,0,.18);padding:6px 8px;font:12px "Segoe UI",sans-serif;white-space:pre-wrap;pointer-events:none;z-index:5}
#tip b{display:block;margin-bottom:3px}
#menu{position:fixed;display:none;background:#fff;border:1px solid #c8c8c8;box-shadow:2px 3px 8px rgba(0,0,0,.2);padding:4px 0;z-index:6;min-width:200px}
#menu div{padding:5px 18px;cursor:pointer;white-space:nowrap}
#menu div:hover{background:#e6f2ea}
#menu div.off{color:#aaa;cursor:default;background:none}
#menu hr{border:0;border-top:1px solid #e3e3e3;margin:4px 0}
</style></head>
<body>
<div id="app">
  <div id="banner" class="note"></div>
  <div id="note" class="note"></div>
  <div id="fbar">
    <div id="name"></div><div id="fx">fx</div><div id="ftext"></div>
    <div id="tools">
      <input id="reason" list="reasons" placeholder="Reason" title="The reason written in place of what's redacted, such as Privileged or PII. Blank writes REDACTED.">
      <datalist id="reasons"><option value="Privileged"><option value="PII"><option value="Confidential"><option value="Attorney-Client Privilege"><option value="Work Product"><option value="Redacted"></datalist>
      <button id="bRedact" class="black" title="Black out the selected cells in the exported copy">Redact cells</button>
      <button id="bUnredact" title="Take the blackout off the selected cells">Remove redaction</button>
      <button id="bFind" title="Find words or patterns and redact every cell that has them">Find and redact</button>
      <button id="bSee" title="Show what's under the blackouts">See through</button>
      <button id="bHidden" title="Show hidden rows and columns, marked with stripes">Show hidden</button>
      <button id="bPreview" title="See the copy that will be exported, with the blackouts applied">Preview redacted copy</button>
      <button id="bOriginal" title="Go back to the original file">Back to the original</button>
    </div>
  </div>
  <div id="findbar">
    <select id="fKind" title="What to look for">
      <option value="words">Words or phrases</option><option value="ssn">Social Security numbers</option><option value="email">Email addresses</option>
      <option value="phone">Phone numbers</option><option value="card">Card numbers</option><option value="pattern">A pattern (advanced)</option>
    </select>
    <input id="fText" type="text" placeholder="One word or phrase, or several separated by ;">
    <label id="fWholeL"><input id="fWhole" type="checkbox" checked> Whole words</label>
    <button id="fGo" class="black" title="Redact every cell, in every sheet, that has a match">Redact all matches</button>
    <span id="fResult"></span>
    <button id="fClose" title="Close">Close</button>
  </div>
  <div id="main"><canvas id="cv"></canvas><div id="scroller" tabindex="0"><div id="spacer"></div></div><div id="msg"></div></div>
  <div id="bottom"><div id="tabs"></div>
    <div id="status"><span id="stat"></span><span id="zoom"><button id="zOut" title="Zoom out">−</button><span id="zText">100%</span><button id="zIn" title="Zoom in">+</button></span></div>
  </div>
</div>
<div id="tip"></div><div id="menu"></div>
<script id="data" type="application/json">/*DATA*/</script>
<script id="sheets" type="application/json">/*SHEETS*/</script>
<script>
"use strict";
const D = JSON.parse(document.getElementById('data').textContent);
const INLINE = JSON.parse(document.getElementById('sheets').textContent);
const LOOKS = D.looks;
const host = window.chrome && window.chrome.webview ? window.chrome.webview : null;
const $ = id => document.getElementById(id);
const cv = $('cv'), ctx = cv.getContext('2d'), scroller = $('scroller'), spacer = $('spacer'), main = $('main');
const PAL = ['#4472C4','#ED7D31','#A5A5A5','#FFC000','#5B9BD5','#70AD47','#264478','#9E480E','#636363','#997300','#255E91','#43682B'];
const MAXR = 1048575, MAXC = 16383;
const cache = [];
let si = -1, S = null, G = null;
let userZoom = 1, showHidden = false, seeThrough = false;
let sel = null, drag = null, marks = D.marks || [];
let textMarks = [];
const images = new Map(), chartCache = new Map();

// ---------- helpers ----------
function colName(c){ let s=''; for(let n=c+1;n>0;n=Math.floor((n-1)/26)) s=String.fromCharCode(65+(n-1)%26)+s; return s; }
function colIndex(s){ let n=0; for(const ch of s.toUpperCase()) n=n*26+(ch.charCodeAt(0)-64); return n-1; }
function cellName(r,c){ return colName(c)+(r+1); }
function key(r,c){ return r*16384+c; }
function fam(f){ return '"'+String(f||'Calibri').replace(/["\\]/g,'')+'", Calibri, Carlito, Arial, sans-serif'; }
function pt(z){ return 96/72*z; }
function fmtNum(v){ return Number.isInteger(v)?v.toLocaleString('en-US'):v.toLocaleString('en-US',{maximumFractionDigits:6}); }
function parseRef(t){ // "B4", "B4:D9", "3:5", "C:E", "*"
  if(t==='*') return {r1:0,c1:0,r2:MAXR,c2:MAXC};
  const p=t.replace(/\$/g,'').split(':'); if(p.length===1) p.push(p[0]);
  const one=s=>{ const m=/^([A-Za-z]*)(\d*)$/.exec(s); return m?{c:m[1]?colIndex(m[1]):null,r:m[2]?parseInt(m[2],10)-1:null}:null; };
  const a=one(p[0]), b=one(p[1]); if(!a||!b) return null;
  return {r1:a.r??0, c1:a.c??0, r2:b.r??MAXR, c2:b.c??MAXC};
}
function refText(s){
  const r1=Math.min(s.r1,s.r2), r2=Math.max(s.r1,s.r2), c1=Math.min(s.c1,s.c2), c2=Math.max(s.c1,s.c2);
  const allR = r1===0 && r2>=MAXR, allC = c1===0 && c2>=MAXC;
  if(allR && allC) return '*';
  if(allR) return colName(c1)+':'+colName(c2);
  if(allC) return (r1+1)+':'+(r2+1);
  return r1===r2&&c1===c2 ? cellName(r1,c1) : cellName(r1,c1)+':'+cellName(r2,c2);
}
function norm(s){ return {r1:Math.min(s.r1,s.r2), r2:Math.max(s.r1,s.r2), c1:Math.min(s.c1,s.c2), c2:Math.max(s.c1,s.c2)}; }
function overlaps(a,b){ return a.r1<=b.r2 && b.r1<=a.r2 && a.c1<=b.c2 && b.c1<=a.c2; }
function send(m){ if(host) host.postMessage(m); }
function maskText(s){
  if(seeThrough || !textMarks.length || !s) return s;
  let out=s;
  for(const t of textMarks){ let i, low=out.toLowerCase(); while((i=low.indexOf(t))>=0){ out=out.slice(0,i)+'█'.repeat(t.length)+out.slice(i+t.length); low=out.toLowerCase(); } }
  return out;
}
function refreshMarks(){
  textMarks=[...new Set(marks.filter(m=>m.text).map(m=>m.text.toLowerCase()).filter(t=>t.length))];
  drawTabs(); updateTools(); updateBar(); draw();
}

// ---------- loading ----------
async function loadSheet(i){
  if(cache[i]) return cache[i];
  let s;
  if(INLINE) s=INLINE[i];
  else { const r=await fetch(D.prefix+'-'+i+'.json'); s=await r.json(); }
  prepare(s); cache[i]=s; return s;
}
function prepare(s){
  s.byRow=new Map(); s.map=new Map();
  for(const c of s.cells){
    const cell={r:c[0],c:c[1],l:c[2],t:c[3],k:c[4]||'s',n:c[5]??null,x:c[6]||null};
    s.map.set(key(cell.r,cell.c),cell);
    let a=s.byRow.get(cell.r); if(!a){a=[];s.byRow.set(cell.r,a);} a.push(cell);
  }
  for(const a of s.byRow.values()) a.sort((p,q)=>p.c-q.c);
  s.cells=null;
  // Rows without a height of their own grow to fit their biggest font, as Excel sizes them.
  s.rowAuto=new Map();
  s.colInfo=new Map(s.cols.map(x=>[x[0],x]));
  const width=c=>{ const i=s.colInfo.get(c); return i&&i[1]!=null?i[1]:s.dcw; };
  for(const [r,a] of s.byRow){
    let need=0;
    for(const c of a){
      const L=LOOKS[c.l]||LOOKS[0]; let p=L.s||11;
      if(c.x&&c.x.runs) for(const rn of c.x.runs) if(rn.s) p=Math.max(p,rn.s);
      let h=p>11?Math.ceil((p*1.3333+0.33)*96/72):0;
      if(L.w&&c.t&&!L.r&&!s.merges.some(m=>r>=m[0]&&r<=m[2]&&c.c>=m[1]&&c.c<=m[3])){ // wrapped text makes the row as tall as its lines
        const px=p*96/72; ctx.font=(L.i?'italic ':'')+(L.b?'bold ':'')+px+'px '+fam(L.f);
        const ind=(L.h==='center'||L.h==='centerContinuous')?0:(L.in||0)*9;
        const n=wrapLines(c.t,Math.max(4,width(c.c)-6-ind)).length; if(n>1) h=Math.max(h,Math.ceil(n*px*1.22+5)); }
      need=Math.max(need,h);
    }
    if(need>0) s.rowAuto.set(r,Math.min(409*96/72,need));
  }
  s.colInfo=new Map(s.cols.map(x=>[x[0],x])); s.rowInfo=new Map(s.rows.map(x=>[x[0],x]));
  s.mergeAt=new Map();
  for(const m of s.merges){ const g={r1:m[0],c1:m[1],r2:m[2],c2:m[3]}; for(let r=g.r1;r<=g.r2&&r<=g.r1+2000;r++) for(let c=g.c1;c<=g.c2&&c<=g.c1+500;c++) s.mergeAt.set(key(r,c),g); }
  s.mergeList=s.merges.map(m=>({r1:m[0],c1:m[1],r2:m[2],c2:m[3]}));
  s.commentAt=new Map(s.comments.map(c=>[key(c[0],c[1]),{author:c[2],text:c[3]}]));
  s.grid = s.grid!==false; s.hdr = s.hdr!==false;
  s.zoomPct = s.zoom||100; s.fr=s.fr||0; s.fc=s.fc||0;
}

// ---------- geometry ----------
function zoom(){ return S.zoomPct/100*userZoom; }
function geom(){
  const z=zoom();
  const nC=Math.min(MAXC+1, Math.max(S.maxC+1, S.fc, 0)+40), nR=Math.min(MAXR+1, Math.max(S.maxR+1, S.fr, 0)+200);
  const colX=new Float64Array(nC+1), rowY=new Float64Array(nR+1), colHid=new Uint8Array(nC), rowHid=new Uint8Array(nR);
  for(let c=0;c<nC;c++){ const i=S.colInfo.get(c); let w=i&&i[1]!=null?i[1]:S.dcw; if(i&&i[2]){ colHid[c]=1; if(!showHidden) w=0; else if(!w) w=S.dcw; } colX[c+1]=colX[c]+Math.round(w*z); }
  for(let r=0;r<nR;r++){ const i=S.rowInfo.get(r); let h=i&&i[1]!=null?i[1]:Math.max(S.drh,S.rowAuto.get(r)||0); if(i&&i[2]){ rowHid[r]=1; if(!showHidden) h=0; else if(!h) h=S.drh; } rowY[r+1]=rowY[r]+Math.round(h*z); }
  const digits=String(Math.min(nR, MAXR+1)).length;
  const hdrW=S.hdr?Math.round((Math.max(3,digits)*7+12)*Math.max(z,.6)):0, hdrH=S.hdr?Math.round(20*Math.max(z,.6)):0;
  G={z,nC,nR,colX,rowY,colHid,rowHid,hdrW,hdrH,fw:colX[Math.min(S.fc,nC)],fh:rowY[Math.min(S.fr,nR)]};
  spacer.style.width=(hdrW+colX[nC])+'px'; spacer.style.height=(hdrH+rowY[nR])+'px';
  chartCache.clear();
}
function bsearch(arr,n,v){ let lo=0,hi=n; while(lo<hi){ const m=(lo+hi+1)>>1; if(arr[m]<=v) lo=m; else hi=m-1; } return lo; }
function colAt(x){ return Math.min(G.nC-1, bsearch(G.colX,G.nC,x)); }
function rowAt(y){ return Math.min(G.nR-1, bsearch(G.rowY,G.nR,y)); }
function cx(c){ return G.colX[Math.min(c,G.nC)]; }
function ry(r){ return G.rowY[Math.min(r,G.nR)]; }
function lookAt(r,c,cell){
  if(cell) return LOOKS[cell.l]||LOOKS[0];
  const ri=S.rowInfo.get(r); if(ri&&ri[3]) return LOOKS[ri[3]]||LOOKS[0];
  const ci=S.colInfo.get(c); if(ci&&ci[3]) return LOOKS[ci[3]]||LOOKS[0];
  return LOOKS[0];
}

// ---------- drawing ----------
let pending=false;
function draw(){ if(!pending){ pending=true; requestAnimationFrame(()=>{ pending=false; paint(); }); } }
function size(){
  const dpr=window.devicePixelRatio||1, w=scroller.clientWidth, h=scroller.clientHeight;
  cv.style.width=w+'px'; cv.style.height=h+'px'; cv.width=Math.max(1,Math.round(w*dpr)); cv.height=Math.max(1,Math.round(h*dpr));
  draw();
}
function paint(){
  if(!S||!G||S.problem) return;
  const dpr=window.devicePixelRatio||1, W=scroller.clientWidth, H=scroller.clientHeight;
  ctx.setTransform(dpr,0,0,dpr,0,0);
  ctx.fillStyle='#fff'; ctx.fillRect(0,0,W,H);
  const sx=scroller.scrollLeft, sy=scroller.scrollTop, hw=G.hdrW, hh=G.hdrH, fw=G.fw, fh=G.fh;
  const vw=W-hw-fw, vh=H-hh-fh;
  region(0,0,hw,hh,fw,fh);
  region(fw+sx,0,hw+fw,hh,vw,fh);
  region(0,fh+sy,hw,hh+fh,fw,vh);
  region(fw+sx,fh+sy,hw+fw,hh+fh,vw,vh);
  if(S.fr>0){ ctx.fillStyle='#bfbfbf'; ctx.fillRect(hw,hh+fh-1,W-hw,1); }
  if(S.fc>0){ ctx.fillStyle='#bfbfbf'; ctx.fillRect(hw+fw-1,hh,1,H-hh); }
  if(S.hdr) headers(W,H,sx,sy);
}

function region(x0,y0,sx,sy,w,h){
  if(w<=0||h<=0) return;
  ctx.save(); ctx.beginPath(); ctx.rect(sx,sy,w,h); ctx.clip(); ctx.translate(sx-x0,sy-y0);
  const c1=colAt(x0), c2=colAt(x0+w), r1=rowAt(y0), r2=rowAt(y0+h);
  const R={x0,y0,w,h,c1,c2,r1,r2};
  const merges=S.mergeList.filter(m=>m.r1<=r2&&m.r2>=r1&&m.c1<=c2&&m.c2>=c1);
  // Grid lines.
  if(S.grid){
    ctx.fillStyle='#d4d4d4';
    for(let c=c1;c<=c2;c++){ const x=cx(c+1); if(x>cx(c)) ctx.fillRect(x-1,y0,1,h); }
    for(let r=r1;r<=r2;r++){ const y=ry(r+1); if(y>ry(r)) ctx.fillRect(x0,y-1,w,1); }
  }
  // Fills, then pattern fills and data bars.
  for(let r=r1;r<=r2;r++){
    const y=ry(r), hh=ry(r+1)-y; if(hh<=0) continue;
    for(let c=c1;c<=c2;c++){
      const x=cx(c), ww=cx(c+1)-x; if(ww<=0) continue;
      if(S.mergeAt.has(key(r,c))) continue;
      const cell=S.map.get(key(r,c)), L=lookAt(r,c,cell);
      fillCell(L,cell,x,y,ww,hh);
    }
  }
  for(const m of merges){
    const x=cx(m.c1), y=ry(m.r1), ww=cx(m.c2+1)-x, hh=ry(m.r2+1)-y; if(ww<=0||hh<=0) continue;
    const cell=S.map.get(key(m.r1,m.c1)), L=lookAt(m.r1,m.c1,cell);
    ctx.fillStyle='#fff'; ctx.fillRect(x,y,ww-1,hh-1);
    fillCell(L,cell,x,y,ww,hh);
  }
  if(showHidden) hiddenStripes(R);
  // Text.
  for(let r=r1;r<=r2;r++){
    const y=ry(r), hh=ry(r+1)-y; if(hh<=0) continue;
    const row=S.byRow.get(r); if(!row) continue;
    const lo=Math.max(0,c1-60), hi=c2+60;
    let i=lowerBound(row,lo);
    for(;i<row.length&&row[i].c<=hi;i++){
      const cell=row[i]; if(cell.t===''||S.mergeAt.has(key(r,cell.c))) continue;
      if(cx(cell.c+1)-cx(cell.c)<=0) continue;
      textCell(cell,row,i,r,y,hh);
    }
  }
  for(const m of merges){
    const cell=S.map.get(key(m.r1,m.c1)); if(!cell||cell.t==='') continue;
    const x=cx(m.c1), y=ry(m.r1), ww=cx(m.c2+1)-x, hh=ry(m.r2+1)-y; if(ww<=0||hh<=0) continue;
    drawText(cell,lookAt(m.r1,m.c1,cell),x,y,ww,hh,x,x+ww);
  }
  // Borders.
  for(let r=Math.max(0,r1-1);r<=r2;r++){
    for(let c=Math.max(0,c1-1);c<=c2;c++){
      const cell=S.map.get(key(r,c)), L=lookAt(r,c,cell);
      if(L.bl||L.br||L.bt||L.bb||L.dd||L.du) borders(L,r,c);
    }
  }
  // Comment markers.
  for(const [k,cm] of S.commentAt){ const r=Math.floor(k/16384), c=k%16384; if(r<r1||r>r2||c<c1||c>c2) continue;
    const g=S.mergeAt.get(k); const xr=cx((g?g.c2:c)+1)-1, yt=ry(g?g.r1:r); if(xr<=cx(c)) continue;
    ctx.fillStyle='#c00000'; ctx.beginPath(); ctx.moveTo(xr-6*Math.max(G.z,.7),yt); ctx.lineTo(xr,yt); ctx.lineTo(xr,yt+6*Math.max(G.z,.7)); ctx.fill(); }
  drawings(R);
  areaMarks(R);
  selection(R);
  ctx.restore();
}
function lowerBound(row,c){ let lo=0,hi=row.length; while(lo<hi){ const m=(lo+hi)>>1; if(row[m].c<c) lo=m+1; else hi=m; } return lo; }

const patterns=new Map();
function patternOf(p,color,bg){
  const k=p+color+bg; if(patterns.has(k)) return patterns.get(k);
  const c=document.createElement('canvas'); c.width=c.height=4; const g=c.getContext('2d');
  g.fillStyle=bg||'#fff'; g.fillRect(0,0,4,4); g.fillStyle=color||'#000';
  const dots=(list)=>list.forEach(([x,y])=>g.fillRect(x,y,1,1));
  switch(p){
    case 'gray125': dots([[0,0]]); break;
    case 'gray0625': dots([[0,0]]); break;
    case 'lightGray': dots([[0,0],[2,2]]); break;
    case 'mediumGray': dots([[0,0],[2,0],[1,1],[3,1],[0,2],[2,2],[1,3],[3,3]]); break;
    case 'darkGray': g.fillRect(0,0,4,4); g.fillStyle=bg||'#fff'; [[1,0],[3,2]].forEach(([x,y])=>g.fillRect(x,y,1,1)); break;
    case 'darkHorizontal': case 'lightHorizontal': g.fillRect(0,0,4,p[0]==='d'?2:1); break;
    case 'darkVertical': case 'lightVertical': g.fillRect(0,0,p[0]==='d'?2:1,4); break;
    case 'darkDown': case 'lightDown': for(let i=0;i<4;i++) g.fillRect(i,i,1,1); break;
    case 'darkUp': case 'lightUp': for(let i=0;i<4;i++) g.fillRect(3-i,i,1,1); break;
    case 'darkGrid': case 'lightGrid': g.fillRect(0,0,4,1); g.fillRect(0,0,1,4); break;
    case 'darkTrellis': case 'lightTrellis': dots([[0,0],[2,0],[1,1],[3,1],[0,2],[2,2],[1,3],[3,3]]); break;
    default: dots([[0,0],[2,2]]);
  }
  const pat=ctx.createPattern(c,'repeat'); patterns.set(k,pat); return pat;
}
function fillCell(L,cell,x,y,w,h){
  const x2=cell&&cell.x, fill=(x2&&x2.cf)||L.fl;
  if(L.p && L.p!=='solid' && L.p!=='none'){ ctx.fillStyle=patternOf(L.p,L.pc||'#000',fill||'#fff'); ctx.fillRect(x-1,y-1,w+1,h+1); }
  else if(fill){ ctx.fillStyle=fill; ctx.fillRect(x-1,y-1,w+1,h+1); }
  if(x2&&x2.bar!=null&&x2.bar>0){
    const bw=Math.max(1,(w-4)*x2.bar), col=x2.barc||'#638EC6';
    const gr=ctx.createLinearGradient(x+2,0,x+2+bw,0); gr.addColorStop(0,col); gr.addColorStop(1,'#ffffff');
    ctx.fillStyle=gr; ctx.fillRect(x+2,y+2,bw,h-5); ctx.strokeStyle=col; ctx.lineWidth=1; ctx.strokeRect(x+2.5,y+2.5,bw-1,h-6);
  }
}
function hiddenStripes(R){
  const pat=patternOf('lightUp','rgba(150,150,150,.35)','rgba(255,255,255,0)');
  ctx.fillStyle=pat;
  for(let c=R.c1;c<=R.c2;c++) if(G.colHid[c]) ctx.fillRect(cx(c),R.y0,cx(c+1)-cx(c),R.h);
  for(let r=R.r1;r<=R.r2;r++) if(G.rowHid[r]) ctx.fillRect(R.x0,ry(r),R.w,ry(r+1)-ry(r));
}

function fontFor(L,cell,run){
  const x=cell&&cell.x, z=G.z;
  const size=(run&&run.s)||L.s||11, bold=run&&run.b!=null?run.b:(x&&x.cb!=null?x.cb:!!L.b), italic=run&&run.i!=null?run.i:(x&&x.ci!=null?x.ci:!!L.i);
  let px=size*pt(z); if(run&&run.va&&run.va!=='baseline') px*=.65;
  return {css:(italic?'italic ':'')+(bold?'bold ':'')+px.toFixed(2)+'px '+fam((run&&run.f)||L.f), px};
}
function colorFor(L,cell,run){
  const x=cell&&cell.x;
  if(x&&x.fc) return x.fc; if(x&&x.cc) return x.cc; if(run&&run.c) return run.c; return L.c||'#000';
}
function textCell(cell,row,i,r,y,h){
  const L=lookAt(r,cell.c,cell), c=cell.c, x=cx(c), w=cx(c+1)-x;
  let left=x, right=x+w;
  const h_=L.h||'general', kind=cell.k;
  const canFlow=!L.w&&!L.sh&&!L.r&&(kind==='s'||kind==='b'&&false)&&(h_==='general'||h_==='left'||h_==='right'||h_==='center');
  if(canFlow){
    const f=fontFor(L,cell); ctx.font=f.css;
    const tw=ctx.measureText(cell.t).width+6*G.z+(L.in||0)*9*G.z;
    if(tw>w){
      const empty=cc=>{ if(S.mergeAt.has(key(r,cc))) return false; const o=S.map.get(key(r,cc)); return !o||o.t===''; };
      const align=h_==='general'?'left':h_;
      if(align==='left'||align==='center'){ let cc=c+1, need=align==='center'?(tw-w)/2:tw-w; while(need>0&&cc<G.nC&&empty(cc)){ const ww=cx(cc+1)-cx(cc); right+=ww; need-=ww; cc++; } }
      if(align==='right'||align==='center'){ let cc=c-1, need=align==='center'?(tw-w)/2:tw-w; while(need>0&&cc>=0&&empty(cc)){ const ww=cx(cc+1)-cx(cc); left-=ww; need-=ww; cc--; } }
    }
  }
  drawText(cell,L,x,y,w,h,left,right);
}
function drawText(cell,L,x,y,w,h,clipL,clipR){
  const z=G.z, pad=Math.max(2,3*z), kind=cell.k, x2=cell.x;
  let text=cell.t;
  let align=L.h||'general';
  if(align==='general') align=(kind==='n'||kind==='d')?'right':(kind==='b'||kind==='e')?'center':'left';
  if(align==='fill'||align==='justify'||align==='distributed') align='left';
  if(align==='centerContinuous') align='center';
  const valign=L.v||'bottom';
  const f=fontFor(L,cell); let px=f.px;
  ctx.font=f.css;
  ctx.save(); ctx.beginPath(); ctx.rect(clipL,y,clipR-clipL-1,h-1); ctx.clip();
  // Excel indents only text aligned left or right.
  const color=colorFor(L,cell), indent=(align==='left'||align==='right')?(L.in||0)*9*z:0;
  const avail=w-2*pad-indent;
  const strike=x2&&x2.ck!=null?x2.ck:!!L.k;
  if(L.r){ rotated(text,L,f,color,x,y,w,h,align,valign); ctx.restore(); markCell(cell,text,null,x,y,w,h); return; }
  let tw=ctx.measureText(text).width;
  // Excel draws text a little narrower than the browser measures it, so a number only shows #### once it
  // overflows the cell with just a pixel to spare either side.
  const roomN=w-2*z-indent;
  if((kind==='n'||kind==='d')&&tw>roomN+0.5&&!L.w){
    // A number in the General format shows fewer digits to fit, as Excel does; other formats show ####.
    const g=kind==='n'&&cell.n!=null&&/^-?\d[\d.]*(E[+-]\d+)?$/.test(text)?generalFit(cell.n,roomN):null;
    if(g!=null){ text=g; tw=ctx.measureText(text).width; }
    else if(L.sh){ /* shrink below */ } else { const hw=ctx.measureText('#').width; text='#'.repeat(Math.max(1,Math.floor((w-2)/hw))); tw=ctx.measureText(text).width; align='center'; }
  }
  if(L.sh&&tw>avail&&avail>4){ const k=avail/tw; px*=k; ctx.font=f.css.replace(/[\d.]+px/,px.toFixed(2)+'px'); tw*=k; }
  if(L.w){ wrapped(text,L,cell,color,px,x,y,w,h,align,valign,pad,indent,strike); ctx.restore(); markCell(cell,text,null,x,y,w,h); return; }
  const runs=x2&&x2.runs;
  let total=tw, parts=null;
  if(runs){ parts=runs.map(rn=>{ const ff=fontFor(L,cell,rn); ctx.font=ff.css; return {rn,ff,w:ctx.measureText(rn.t.replace(/\r?\n/g,' ')).width}; }); total=parts.reduce((a,p)=>a+p.w,0); }
  let tx;
  if(align==='right') tx=x+w-pad-total-indent; else if(align==='center') tx=x+(w-total)/2; else tx=x+pad+indent;
  const base=baseline(valign,y,h,px);
  ctx.textBaseline='alphabetic'; ctx.textAlign='left';
  if(parts){
    let px0=tx;
    for(const p of parts){ ctx.font=p.ff.css; const col=colorFor(L,cell,p.rn); ctx.fillStyle=col;
      const off=p.rn.va==='superscript'?-px*.35:p.rn.va==='subscript'?px*.15:0;
      ctx.fillText(p.rn.t.replace(/\r?\n/g,' '),px0,base+off);
      deco(p.rn.u!=null?p.rn.u:L.u, p.rn.k!=null?p.rn.k:strike, px0,p.w,base,p.ff.px,col);
      px0+=p.w; }
  } else {
    ctx.fillStyle=color; ctx.fillText(text.replace(/\r?\n/g,' '),tx,base);
    deco(L.u,strike,tx,tw,base,px,color);
  }
  ctx.restore();
  markCell(cell,text.replace(/\r?\n/g,' '),{tx,base,px,font:f.css,runs:!!parts},x,y,w,h,clipL,clipR);
}
function generalFit(n,avail){
  const fits=s=>ctx.measureText(s).width<=avail;
  if(Math.abs(n)<1e11&&Math.abs(n)>=1e-4||n===0){
    for(let d=9;d>=0;d--){ let s=(+n.toFixed(d)).toString(); if(/e/i.test(s)) break; if(fits(s)) return s; }
  }
  for(let k=5;k>=0;k--){ const s=n.toExponential(k).replace(/\.?0+e/,'e').replace(/e([+-])(\d)$/,'e$10$2').toUpperCase(); if(fits(s)) return s; }
  return null;
}
function baseline(valign,y,h,px){
  if(valign==='top') return y+2+px*.8;
  if(valign==='center'||valign==='distributed'||valign==='justify') return y+h/2+px*.32;
  return y+h-2-px*.22;
}
function deco(u,strike,x,w,base,px,color){
  if(!u&&!strike) return;
  ctx.fillStyle=color; const t=Math.max(1,px/16);
  if(u){ const y=Math.round(base+px*(u.startsWith('single')?.12:.1)); ctx.fillRect(x,y,w,t); if(u.startsWith('double')) ctx.fillRect(x,y+2*t+1,w,t); }
  if(strike) ctx.fillRect(x,Math.round(base-px*.28),w,t);
}
function wrapped(text,L,cell,color,px,x,y,w,h,align,valign,pad,indent,strike){
  const avail=Math.max(4,w-2*pad-indent), lines=wrapLines(text,avail);
  const lh=px*1.22, total=lh*lines.length;
  let top;
  if(valign==='top') top=y+2; else if(valign==='center'||valign==='distributed'||valign==='justify') top=y+(h-total)/2; else top=y+h-2-total;
  ctx.fillStyle=color; ctx.textBaseline='alphabetic';
  lines.forEach((ln,i)=>{
    const tw=ctx.measureText(ln).width; let tx;
    if(align==='right') tx=x+w-pad-tw-indent; else if(align==='center') tx=x+(w-tw)/2; else tx=x+pad+indent;
    const base=top+lh*i+px*.92;
    ctx.fillText(ln,tx,base); deco(L.u,strike,tx,tw,base,px,color);
  });
}
/** Breaks text into the lines Excel would wrap it to in a given width (with the font already set on ctx). */
function wrapLines(text,avail){
  const lines=[];
  for(const para of text.split(/\r?\n/)){
    const words=para.split(/(\s+)/); let line='';
    for(const wd of words){
      const t=line+wd;
      if(ctx.measureText(t).width<=avail||line==='') { line=t; if(ctx.measureText(line).width>avail&&!/\s/.test(line)){ // a word longer than the cell breaks by letters
          let cut=''; for(const ch of line){ if(ctx.measureText(cut+ch).width>avail&&cut){ lines.push(cut); cut=ch; } else cut+=ch; } line=cut; } }
      else { lines.push(line.replace(/\s+$/,'')); line=wd.replace(/^\s+/,''); }
    }
    lines.push(line.replace(/\s+$/,''));
  }
  return lines;
}
function rotated(text,L,f,color,x,y,w,h,align,valign){
  ctx.fillStyle=color; ctx.textBaseline='middle';
  if(L.r===255){ // letters stacked top to bottom
    ctx.textAlign='center'; const lh=f.px*1.1; let ty=y+3+lh/2;
    for(const ch of text){ ctx.fillText(ch,x+w/2,ty); ty+=lh; }
    ctx.textAlign='left'; return;
  }
  const deg=L.r<=90?L.r:90-L.r, a=-deg*Math.PI/180, tw=ctx.measureText(text).width;
  ctx.save(); ctx.translate(x+w/2,y+h/2); ctx.rotate(a); ctx.textAlign='center';
  let off=0; const room=Math.abs(Math.sin(a))>.5?h:w; const span=Math.min(room-6, tw);
  if(valign==='bottom'&&deg>0||valign==='top'&&deg<0) off=-(room/2-3-span/2); else if(valign!=='center') off=(room/2-3-span/2);
  if(Math.abs(Math.sin(a))>.5) ctx.fillText(text,deg>0?off:-off,0); else ctx.fillText(text,0,0);
  ctx.restore(); ctx.textAlign='left';
}
function markCell(cell,text,info,x,y,w,h,clipL,clipR){
  if(!textMarks.length) return;
  const low=text.toLowerCase(), hits=[];
  for(const t of textMarks){ let i=low.indexOf(t); while(i>=0){ hits.push([i,t.length]); i=low.indexOf(t,i+1); } }
  const fromFormula=!hits.length && cell.x && cell.x.f && textMarks.some(t=>cell.x.f.toLowerCase().includes(t));
  if(!hits.length&&!fromFormula) return;
  ctx.save();
  if(info&&!info.runs&&hits.length){
    ctx.beginPath(); ctx.rect(clipL,y,clipR-clipL-1,h-1); ctx.clip(); ctx.font=info.font;
    for(const [i,n] of hits){ const a=ctx.measureText(text.slice(0,i)).width, b=ctx.measureText(text.slice(0,i+n)).width;
      blackBox(info.tx+a-1,info.base-info.px*.82,b-a+2,info.px*1.05); }
  } else blackBox(x+1,y+1,w-3,h-3);
  ctx.restore();
}
function blackBox(x,y,w,h){
  if(seeThrough){ ctx.fillStyle='rgba(0,0,0,.18)'; ctx.fillRect(x,y,w,h); ctx.strokeStyle='#c00000'; ctx.lineWidth=1.5; ctx.strokeRect(x+.75,y+.75,w-1.5,h-1.5); }
  else { ctx.fillStyle='#000'; ctx.fillRect(x,y,w,h); }
}
function borderStyle(st){
  switch(st){
    case 'medium': return {w:2}; case 'thick': return {w:3}; case 'double': return {w:1,dbl:true};
    case 'dashed': return {w:1,d:[3,1]}; case 'dotted': return {w:1,d:[1,1]}; case 'hair': return {w:1,d:[1,1],a:.6};
    case 'mediumDashed': return {w:2,d:[6,2]}; case 'dashDot': return {w:1,d:[6,2,2,2]}; case 'mediumDashDot': return {w:2,d:[6,2,2,2]};
    case 'dashDotDot': return {w:1,d:[6,2,2,2,2,2]}; case 'mediumDashDotDot': return {w:2,d:[6,2,2,2,2,2]}; case 'slantDashDot': return {w:2,d:[8,2,2,2]};
    default: return {w:1};
  }
}
function line(x1,y1,x2,y2,b){
  const s=borderStyle(b[0]); ctx.strokeStyle=b[1]||'#000'; ctx.globalAlpha=s.a||1; ctx.setLineDash(s.d||[]);
  const horiz=y1===y2;
  if(s.dbl){ ctx.lineWidth=1; ctx.beginPath();
    if(horiz){ ctx.moveTo(x1,y1-1.5); ctx.lineTo(x2,y2-1.5); ctx.moveTo(x1,y1+.5); ctx.lineTo(x2,y2+.5); }
    else { ctx.moveTo(x1-1.5,y1); ctx.lineTo(x2-1.5,y2); ctx.moveTo(x1+.5,y1); ctx.lineTo(x2+.5,y2); }
    ctx.stroke(); }
  else { ctx.lineWidth=s.w; const o=s.w%2?-.5:-1+ (s.w===2?0:0); ctx.beginPath();
    if(horiz){ ctx.moveTo(x1-1,y1+o); ctx.lineTo(x2,y2+o); } else { ctx.moveTo(x1+o,y1-1); ctx.lineTo(x2+o,y2); }
    ctx.stroke(); }
  ctx.setLineDash([]); ctx.globalAlpha=1;
}
function borders(L,r,c){
  const x1=cx(c), x2=cx(c+1), y1=ry(r), y2=ry(r+1); if(x2<=x1||y2<=y1) return;
  const g=S.mergeAt.get(key(r,c));
  if(L.bt&&(!g||r===g.r1)) line(x1,y1,x2,y1,L.bt);
  if(L.bb&&(!g||r===g.r2)) line(x1,y2,x2,y2,L.bb);
  if(L.bl&&(!g||c===g.c1)) line(x1,y1,x1,y2,L.bl);
  if(L.br&&(!g||c===g.c2)) line(x2,y1,x2,y2,L.br);
  if(L.dd||L.du){ const gx1=g?cx(g.c1):x1, gx2=g?cx(g.c2+1):x2, gy1=g?ry(g.r1):y1, gy2=g?ry(g.r2+1):y2;
    if(g&&(r!==g.r1||c!==g.c1)) return;
    const s=borderStyle((L.dd||L.du)[0]); ctx.lineWidth=s.w; ctx.setLineDash(s.d||[]);
    if(L.dd){ ctx.strokeStyle=L.dd[1]||'#000'; ctx.beginPath(); ctx.moveTo(gx1,gy1); ctx.lineTo(gx2-1,gy2-1); ctx.stroke(); }
    if(L.du){ ctx.strokeStyle=L.du[1]||'#000'; ctx.beginPath(); ctx.moveTo(gx1,gy2-1); ctx.lineTo(gx2-1,gy1); ctx.stroke(); }
    ctx.setLineDash([]); }
}

// ---------- marks and selection ----------
function sheetName(){ return D.sheets[si].name; }
function areaMarksHere(){ const n=sheetName(); return marks.filter(m=>!m.text&&m.sheet===n).map(m=>({m,g:parseRef(m.area)})).filter(x=>x.g); }
function rectOf(g){ const r1=Math.max(0,g.r1), c1=Math.max(0,g.c1); return {x:cx(c1),y:ry(r1),x2:cx(Math.min(g.c2,G.nC-1)+1),y2:ry(Math.min(g.r2,G.nR-1)+1)}; }
function areaMarks(R){
  for(const {m,g} of areaMarksHere()){
    if(g.r1>R.r2||g.r2<R.r1||g.c1>R.c2||g.c2<R.c1) continue;
    const b=rectOf(g), x=Math.max(b.x,R.x0-2), y=Math.max(b.y,R.y0-2), x2=Math.min(b.x2,R.x0+R.w+2), y2=Math.min(b.y2,R.y0+R.h+2);
    if(x2<=x||y2<=y) continue;
    blackBox(x,y,x2-x-1,y2-y-1);
    // The copy writes the reason in every cell of the mark that's within the sheet's used cells, so show it in each one.
    const t=m.label||'REDACTED', r1=Math.max(g.r1,R.r1), r2=Math.min(g.r2,R.r2,S.maxR), c1=Math.max(g.c1,R.c1), c2=Math.min(g.c2,R.c2,S.maxC);
    if((r2-r1+1)*(c2-c1+1)<=5000) for(let r=r1;r<=r2;r++) for(let c=c1;c<=c2;c++){
      const k=S.mergeAt.get(key(r,c)); if(k&&(k.r1!==r||k.c1!==c)) continue;
      markLabel(t,rectOf(k||{r1:r,c1:c,r2:r,c2:c}),x,y,x2,y2); }
  }
}
// The reason written in the copy, shown in white in the middle of the box (only where it fits).
function markLabel(text,b,x,y,x2,y2){
  const bw=b.x2-b.x, bh=b.y2-b.y; if(bw<24||bh<10) return;
  const px=Math.max(8,Math.min(12,bh*.6))*Math.max(G.z,.6); ctx.save(); ctx.beginPath(); ctx.rect(x,y,x2-x-1,y2-y-1); ctx.clip();
  ctx.font='600 '+Math.round(px)+'px "Segoe UI", sans-serif'; ctx.fillStyle=seeThrough?'#c00000':'#fff'; ctx.textAlign='center'; ctx.textBaseline='middle';
  let t=text; while(t.length>3&&ctx.measureText(t).width>bw-6) t=t.slice(0,-2);
  if(t!==text) t=t.slice(0,-1)+'…';
  if(ctx.measureText(t).width<=bw-4) ctx.fillText(t,b.x+bw/2,b.y+bh/2);
  ctx.restore();
}
function expand(s){ // grow a block to cover merged cells it touches
  let n=norm(s), changed=true, guard=0;
  while(changed&&guard++<20){ changed=false;
    for(const m of S.mergeList){ if(overlaps(n,m)&&!(m.r1>=n.r1&&m.r2<=n.r2&&m.c1>=n.c1&&m.c2<=n.c2)){ n={r1:Math.min(n.r1,m.r1),r2:Math.max(n.r2,m.r2),c1:Math.min(n.c1,m.c1),c2:Math.max(n.c2,m.c2)}; changed=true; } } }
  return n;
}
function selection(R){
  if(!sel) return;
  const n=expand(sel), b=rectOf(n);
  const am=S.mergeAt.get(key(sel.ar,sel.ac)), a=rectOf(am||{r1:sel.ar,c1:sel.ac,r2:sel.ar,c2:sel.ac});
  if(n.r1!==n.r2||n.c1!==n.c2){
    ctx.fillStyle='rgba(33,115,70,.12)';
    ctx.fillRect(b.x,b.y,b.x2-b.x,a.y-b.y); ctx.fillRect(b.x,a.y2,b.x2-b.x,b.y2-a.y2);
    ctx.fillRect(b.x,a.y,a.x-b.x,a.y2-a.y); ctx.fillRect(a.x2,a.y,b.x2-a.x2,a.y2-a.y);
  }
  ctx.strokeStyle='#217346'; ctx.lineWidth=2; ctx.strokeRect(b.x,b.y-1,b.x2-b.x-1,b.y2-b.y);
  ctx.fillStyle='#217346'; ctx.fillRect(b.x2-4,b.y2-4,6,6); ctx.fillStyle='#fff'; ctx.fillRect(b.x2-5,b.y2-5,1,7); ctx.fillRect(b.x2-5,b.y2-5,7,1);
}

// ---------- headers ----------
function headers(W,H,sx,sy){
  const hw=G.hdrW, hh=G.hdrH, fw=G.fw, fh=G.fh, z=G.z;
  const n=sel?norm(sel):null, allR=n&&n.r1===0&&n.r2>=MAXR, allC=n&&n.c1===0&&n.c2>=MAXC;
  const font=Math.round(11*Math.max(z,.6))+'px "Segoe UI", sans-serif';
  // Column letters.
  ctx.save(); ctx.beginPath(); ctx.rect(hw,0,W-hw,hh); ctx.clip();
  ctx.fillStyle='#f5f5f5'; ctx.fillRect(hw,0,W-hw,hh);
  const cols=(x0,sxScreen,width)=>{
    if(width<=0) return;
    ctx.save(); ctx.beginPath(); ctx.rect(sxScreen,0,width,hh); ctx.clip(); ctx.translate(sxScreen-x0,0);
    const c1=colAt(x0), c2=colAt(x0+width);
    for(let c=c1;c<=c2;c++){
      const x=cx(c), w=cx(c+1)-x;
      if(w<=0){ if(c>0&&cx(c)>0){ ctx.fillStyle='#6d6d6d'; ctx.fillRect(x-2,3,1,hh-6); ctx.fillRect(x,3,1,hh-6); } continue; }
      const on=n&&c>=n.c1&&c<=n.c2;
      ctx.fillStyle=on?(allR?'#217346':'#d3e6da'):'#f5f5f5'; ctx.fillRect(x,0,w,hh);
      if(G.colHid[c]){ ctx.fillStyle=patternOf('lightUp','#b0b0b0','#f5f5f5'); ctx.fillRect(x,0,w,hh); }
      if(on&&!allR){ ctx.fillStyle='#217346'; ctx.fillRect(x,hh-2,w,2); }
      ctx.fillStyle='#d4d4d4'; ctx.fillRect(x+w-1,0,1,hh);
      ctx.fillStyle=on?(allR?'#fff':'#14502f'):'#444'; ctx.font=(on?'bold ':'')+font; ctx.textAlign='center'; ctx.textBaseline='middle';
      if(w>10) ctx.fillText(colName(c),x+w/2,hh/2+1);
    }
    ctx.restore();
  };
  cols(0,hw,fw); cols(fw+sx,hw+fw,W-hw-fw);
  ctx.fillStyle='#c6c6c6'; ctx.fillRect(hw,hh-1,W-hw,1);
  ctx.restore();
  // Row numbers.
  ctx.save(); ctx.beginPath(); ctx.rect(0,hh,hw,H-hh); ctx.clip();
  ctx.fillStyle='#f5f5f5'; ctx.fillRect(0,hh,hw,H-hh);
  const rows=(y0,syScreen,height)=>{
    if(height<=0) return;
    ctx.save(); ctx.beginPath(); ctx.rect(0,syScreen,hw,height); ctx.clip(); ctx.translate(0,syScreen-y0);
    const r1=rowAt(y0), r2=rowAt(y0+height);
    for(let r=r1;r<=r2;r++){
      const y=ry(r), h=ry(r+1)-y;
      if(h<=0){ if(r>0&&ry(r)>0){ ctx.fillStyle='#6d6d6d'; ctx.fillRect(3,y-2,hw-6,1); ctx.fillRect(3,y,hw-6,1); } continue; }
      const on=n&&r>=n.r1&&r<=n.r2;
      ctx.fillStyle=on?(allC?'#217346':'#d3e6da'):'#f5f5f5'; ctx.fillRect(0,y,hw,h);
      if(G.rowHid[r]){ ctx.fillStyle=patternOf('lightUp','#b0b0b0','#f5f5f5'); ctx.fillRect(0,y,hw,h); }
      if(on&&!allC){ ctx.fillStyle='#217346'; ctx.fillRect(hw-2,y,2,h); }
      ctx.fillStyle='#d4d4d4'; ctx.fillRect(0,y+h-1,hw,1);
      ctx.fillStyle=on?(allC?'#fff':'#14502f'):'#444'; ctx.font=(on?'bold ':'')+font; ctx.textAlign='center'; ctx.textBaseline='middle';
      if(h>8) ctx.fillText(String(r+1),hw/2,y+h/2+1);
    }
    ctx.restore();
  };
  rows(0,hh,fh); rows(fh+sy,hh+fh,H-hh-fh);
  ctx.fillStyle='#c6c6c6'; ctx.fillRect(hw-1,hh,1,H-hh);
  ctx.restore();
  // Corner.
  ctx.fillStyle='#f5f5f5'; ctx.fillRect(0,0,hw,hh); ctx.fillStyle='#c6c6c6'; ctx.fillRect(hw-1,0,1,hh); ctx.fillRect(0,hh-1,hw,1);
  ctx.fillStyle='#b4b4b4'; ctx.beginPath(); ctx.moveTo(hw-4,hh-4); ctx.lineTo(hw-4,hh-4-Math.min(10,hh-8)); ctx.lineTo(hw-4-Math.min(10,hh-8),hh-4); ctx.fill();
}

// ---------- drawings ----------
function boxOf(a){
  const z=G.z;
  const x=a.x!=null?a.x*z:cx(a.fc)+a.fco*z, y=a.y!=null?a.y*z:ry(a.fr)+a.fro*z;
  const w=a.w!=null?a.w*z:cx(a.tc)+a.tco*z-x, h=a.h!=null?a.h*z:ry(a.tr)+a.tro*z-y;
  return {x,y,w,h};
}
function drawings(R){
  S.drawings.forEach((d,i)=>{
    const b=boxOf(d.a); if(b.w<=0||b.h<=0) return;
    if(b.x>R.x0+R.w||b.y>R.y0+R.h||b.x+b.w<R.x0||b.y+b.h<R.y0) return;
    if(d.t==='pic') picture(d,i,b);
    else if(d.t==='shape') shape(d,b);
    else if(d.t==='chart') chartAt(d,i,b);
  });
}
function picture(d,i,b){
  const k=si+':'+i; let img=images.get(k);
  if(!img){ img=new Image(); img.onload=draw; img.src=d.url; images.set(k,img); }
  if(img.complete&&img.naturalWidth) ctx.drawImage(img,b.x,b.y,b.w,b.h);
  else { ctx.strokeStyle='#bbb'; ctx.strokeRect(b.x+.5,b.y+.5,b.w-1,b.h-1); }
}
function shape(d,b){
  const z=G.z, g=d.geom||'rect';
  ctx.save();
  ctx.beginPath();
  if(/line|connector/i.test(g)){ ctx.moveTo(b.x,b.y); ctx.lineTo(b.x+b.w,b.y+b.h); ctx.strokeStyle=d.line||'#4472C4'; ctx.lineWidth=Math.max(1,(d.lw||1)*z); ctx.stroke(); ctx.restore(); return; }
  if(g==='ellipse') ctx.ellipse(b.x+b.w/2,b.y+b.h/2,b.w/2,b.h/2,0,0,Math.PI*2);
  else if(g==='roundRect'){ const r=Math.min(b.w,b.h)*.16; ctx.roundRect(b.x,b.y,b.w,b.h,r); }
  else if(g==='triangle'){ ctx.moveTo(b.x+b.w/2,b.y); ctx.lineTo(b.x+b.w,b.y+b.h); ctx.lineTo(b.x,b.y+b.h); ctx.closePath(); }
  else if(g==='rightArrow'){ const t=b.h*.25, hx=b.x+b.w-b.h*.5; ctx.moveTo(b.x,b.y+t); ctx.lineTo(hx,b.y+t); ctx.lineTo(hx,b.y); ctx.lineTo(b.x+b.w,b.y+b.h/2); ctx.lineTo(hx,b.y+b.h); ctx.lineTo(hx,b.y+b.h-t); ctx.lineTo(b.x,b.y+b.h-t); ctx.closePath(); }
  else if(g==='diamond'){ ctx.moveTo(b.x+b.w/2,b.y); ctx.lineTo(b.x+b.w,b.y+b.h/2); ctx.lineTo(b.x+b.w/2,b.y+b.h); ctx.lineTo(b.x,b.y+b.h/2); ctx.closePath(); }
  else ctx.rect(b.x,b.y,b.w,b.h);
  if(d.fill){ ctx.fillStyle=d.fill; ctx.fill(); }
  if(d.line){ ctx.strokeStyle=d.line; ctx.lineWidth=Math.max(.75,(d.lw||.75)*z); ctx.stroke(); }
  if(d.text){
    ctx.clip();
    const px=(d.ts||11)*pt(z); ctx.font=(d.tb?'bold ':'')+px.toFixed(2)+'px '+fam('Calibri'); ctx.fillStyle=d.tcol||(d.fill&&dark(d.fill)?'#fff':'#000');
    const pad=7*z, avail=b.w-2*pad, lines=[];
    for(const para of maskText(d.text).split(/\r?\n/)){ let ln=''; for(const wd of para.split(/(\s+)/)){ if(ctx.measureText(ln+wd).width>avail&&ln){ lines.push(ln.trim()); ln=wd.trimStart(); } else ln+=wd; } lines.push(ln.trim()); }
    const lh=px*1.2; let ty=g==='rect'&&!d.fill&&!d.line?b.y+pad:b.y+(b.h-lh*lines.length)/2; ctx.textBaseline='top';
    for(const ln of lines){ const tw=ctx.measureText(ln).width; const tx=d.ta==='r'?b.x+b.w-pad-tw:d.ta==='ctr'?b.x+(b.w-tw)/2:b.x+pad; ctx.fillText(ln,tx,ty); ty+=lh; }
  }
  ctx.restore();
}
function dark(c){ const m=/^#?([0-9a-f]{6})$/i.exec(c||''); if(!m) return false; const n=parseInt(m[1],16); return ((n>>16)*299+((n>>8)&255)*587+(n&255)*114)/1000<128; }
function chartAt(d,i,b){
  const k=si+':'+i+':'+Math.round(b.w)+'x'+Math.round(b.h)+':'+seeThrough+':'+marks.length;
  let c=chartCache.get(k);
  if(!c){ const dpr=window.devicePixelRatio||1; c=document.createElement('canvas'); c.width=Math.max(1,Math.round(b.w*dpr)); c.height=Math.max(1,Math.round(b.h*dpr));
    const g=c.getContext('2d'); g.scale(dpr,dpr); try{ chart(g,d.chart,b.w,b.h,G.z); }catch(e){ g.fillStyle='#fff'; g.fillRect(0,0,b.w,b.h); g.fillStyle='#888'; g.fillText('This chart can\u2019t be drawn here.',10,20); }
    chartCache.set(k,c); }
  ctx.drawImage(c,b.x,b.y,b.w,b.h);
}

// ---------- charts ----------
function num(v){ return v==null||v===''?null:typeof v==='number'?v:Number(v); }
function nice(min,max,fixedMin,fixedMax){
  if(min===max){ if(min===0){max=1;} else if(min>0){min=0;} else {max=0;} }
  if(min>0&&fixedMin==null) min=0; if(max<0&&fixedMax==null) max=0;
  const raw=(max-min)/5, mag=Math.pow(10,Math.floor(Math.log10(raw))), f=raw/mag;
  const step=(f<=1?1:f<=2?2:f<=2.5?2.5:f<=5?5:10)*mag;
  const lo=fixedMin!=null?fixedMin:Math.floor(min/step+1e-9)*step, hi=fixedMax!=null?fixedMax:Math.ceil(max/step-1e-9)*step;
  return {lo,hi:hi===lo?lo+step:hi,step};
}
function fmtAxis(v,fmt,pct,step){
  if(pct) return Math.round(v*100)+'%';
  const f=fmt||'';
  const dec=f.includes('.')?(f.split('.')[1].match(/0/g)||[]).length:Math.max(0,-Math.floor(Math.log10(step||1)));
  if(f.includes('%')) return (v*100).toFixed(dec)+'%';
  let s=Math.abs(v).toLocaleString('en-US',{minimumFractionDigits:f.includes('.')?dec:0,maximumFractionDigits:Math.min(dec,6),useGrouping:f.includes(',')||Math.abs(v)>=10000});
  if(f.includes('$')) s='$'+s;
  return (v<0?'-':'')+s;
}
function seriesColor(s,i,kind){ return (kind==='line'||kind==='radar'||kind==='scatter')?(s.lineColor||s.color||PAL[i%PAL.length]):(s.color||s.lineColor||PAL[i%PAL.length]); }
function chart(g,sp,W,H,z){
  const F=Math.max(8,9*pt(z)), font=px=>px.toFixed(1)+'px Calibri, Carlito, Arial, sans-serif';
  g.fillStyle=sp.chartFill||'#fff'; g.fillRect(0,0,W,H); g.strokeStyle='#d9d9d9'; g.lineWidth=1; g.strokeRect(.5,.5,W-1,H-1);
  let top=8*z, bottom=H-8*z, left=10*z, right=W-10*z;
  if(sp.title){ const tp=(sp.titleSize||14)*pt(z); g.font=font(tp); g.fillStyle='#595959'; g.textAlign='center'; g.textBaseline='top'; g.fillText(maskText(sp.title),W/2,top,W-20*z); top+=tp*1.5; }
  const groups=[sp,...(sp.overlays||[])];
  const pieLike=sp.kind==='pie'||sp.kind==='doughnut';
  let gi=0; const all=[];
  for(const gr of groups) for(const s of gr.series){ all.push({s,gr,idx:gi++}); }
  const cats=(all.find(x=>x.s.categories&&x.s.categories.length)||{s:{categories:[]}}).s.categories.map(maskText);
  const nCat=Math.max(cats.length,...all.map(x=>x.s.values.length),0);
  const catName=i=>cats[i]!=null?cats[i]:String(i+1);
  // Legend.
  let entries=[];
  if(pieLike||(sp.vary&&sp.series.length===1)){ const s=sp.series[0]; if(s) for(let i=0;i<nCat;i++) entries.push({name:catName(i),color:s.pointColors&&s.pointColors[i]||PAL[i%PAL.length]}); }
  else entries=all.map(x=>({name:maskText(x.s.name||('Series'+(x.idx+1))),color:seriesColor(x.s,x.idx,x.gr.kind),line:x.gr.kind==='line'||x.gr.kind==='scatter'||x.gr.kind==='radar'}));
  if(sp.legend&&entries.length){
    g.font=font(F); g.textBaseline='middle';
    const sw=10*z, gap=6*z, lh=F*1.5;
    if(sp.legend==='b'||sp.legend==='t'){
      const widths=entries.map(e=>sw+4*z+g.measureText(e.name).width), rows=[]; let cur=[],cw=0, room=right-left;
      entries.forEach((e,i)=>{ if(cw+widths[i]>room&&cur.length){ rows.push([cur,cw]); cur=[]; cw=0; } cur.push(i); cw+=widths[i]+gap*2; }); if(cur.length) rows.push([cur,cw]);
      const totalH=rows.length*lh; let y=sp.legend==='b'?bottom-totalH+lh/2:top+lh/2;
      for(const [idx,rw] of rows){ let x=(W-rw)/2+gap; for(const i of idx){ legendItem(g,entries[i],x,y,sw,z); x+=widths[i]+gap*2; } y+=lh; }
      if(sp.legend==='b') bottom-=totalH+4*z; else top+=totalH+4*z;
    } else {
      const lw=Math.min((right-left)*.4,Math.max(...entries.map(e=>g.measureText(e.name).width))+sw+10*z);
      const totalH=entries.length*lh; let y=sp.legend==='tr'?top+lh/2:Math.max(top+lh/2,(top+bottom-totalH)/2+lh/2);
      const x=sp.legend==='l'?left:right-lw;
      for(const e of entries){ legendItem(g,e,x,y,sw,z,lw); y+=lh; }
      if(sp.legend==='l') left+=lw+8*z; else right-=lw+8*z;
    }
  }
  if(sp.plotFill){ g.fillStyle=sp.plotFill; }
  if(pieLike){ pie(g,sp,left,top,right,bottom,z,F,catName); return; }
  if(sp.kind==='radar'){ radar(g,sp,all,left,top,right,bottom,z,F,catName,nCat); return; }
  const horiz=sp.kind==='bar';
  const scatter=sp.kind==='scatter'||sp.kind==='bubble';
  // Value ranges.
  const range=(gr)=>{
    let lo=Infinity,hi=-Infinity;
    if(gr.grouping==='stacked'||gr.grouping==='percentStacked'){
      for(let i=0;i<nCat;i++){ let p=0,n=0; for(const s of gr.series){ const v=num(s.values[i]); if(v==null) continue; if(v>=0)p+=v; else n+=v; } lo=Math.min(lo,n); hi=Math.max(hi,p); }
      if(gr.grouping==='percentStacked'){ lo=lo<0?-1:0; hi=1; }
    } else for(const s of gr.series) for(const v0 of s.values){ const v=num(v0); if(v!=null&&isFinite(v)){ lo=Math.min(lo,v); hi=Math.max(hi,v); } }
    if(!isFinite(lo)){ lo=0; hi=1; }
    return [lo,hi];
  };
  const [mlo,mhi]=range(sp);
  let secondary=null, ylo=mlo, yhi=mhi;
  for(const o of (sp.overlays||[])){ const [lo,hi]=range(o); const ratio=Math.max(Math.abs(hi),Math.abs(lo))/Math.max(1e-9,Math.max(Math.abs(mhi),Math.abs(mlo)));
    if(ratio>5||ratio<.2){ secondary=secondary?[Math.min(secondary[0],lo),Math.max(secondary[1],hi)]:[lo,hi]; o._sec=true; } else { ylo=Math.min(ylo,lo); yhi=Math.max(yhi,hi); } }
  const pct=sp.grouping==='percentStacked';
  const ax=nice(ylo,yhi,sp.valueMin,sp.valueMax), ax2=secondary?nice(secondary[0],secondary[1]):null;
  let xs=null;
  if(scatter){ let lo=Infinity,hi=-Infinity; for(const s of sp.series){ const xv=s.xValues&&s.xValues.length?s.xValues:s.values.map((_,i)=>i+1); for(const v0 of xv){ const v=num(v0); if(v!=null){ lo=Math.min(lo,v); hi=Math.max(hi,v);} } } if(!isFinite(lo)){lo=0;hi=1;} xs=nice(lo,hi); }
  g.font=font(F);
  const labels=[]; for(let v=ax.lo;v<=ax.hi+ax.step/1e6;v+=ax.step) labels.push(v);
  const valW=Math.max(...labels.map(v=>g.measureText(fmtAxis(v,sp.valueFormat,pct,ax.step)).width));
  // Axis titles.
  if(sp.valueTitle){ g.save(); g.fillStyle='#595959'; g.font=font(F*1.1); g.textAlign='center'; g.textBaseline='top';
    if(horiz){ g.fillText(maskText(sp.valueTitle),(left+right)/2,bottom-F*1.3); } else { g.translate(left,(top+bottom)/2); g.rotate(-Math.PI/2); g.fillText(maskText(sp.valueTitle),0,0); }
    g.restore(); if(horiz) bottom-=F*1.6; else left+=F*1.6; }
  if(sp.categoryTitle){ g.save(); g.fillStyle='#595959'; g.font=font(F*1.1); g.textAlign='center'; g.textBaseline='top';
    if(horiz){ g.translate(left,(top+bottom)/2); g.rotate(-Math.PI/2); g.fillText(maskText(sp.categoryTitle),0,0); } else g.fillText(maskText(sp.categoryTitle),(left+right)/2,bottom-F*1.3);
    g.restore(); if(horiz) left+=F*1.6; else bottom-=F*1.6; }
  g.font=font(F);
  const catW=horiz?Math.min((right-left)*.35,Math.max(0,...cats.map(c=>g.measureText(c).width))):0;
  const pl=left+(horiz?catW+6*z:valW+6*z), pr=right-(ax2?Math.max(...[ax2.lo,ax2.hi].map(v=>g.measureText(fmtAxis(v,null,false,ax2.step)).width))+6*z:4*z), pt_=top+F*.5, pb=bottom-(horiz?F*1.6:F*1.8);
  if(pr-pl<10||pb-pt_<10) return;
  if(sp.plotFill){ g.fillStyle=sp.plotFill; g.fillRect(pl,pt_,pr-pl,pb-pt_); }
  const vpos=(v,a)=>horiz?pl+(v-a.lo)/(a.hi-a.lo)*(pr-pl):pb-(v-a.lo)/(a.hi-a.lo)*(pb-pt_);
  // Grid lines and value labels.
  g.fillStyle='#595959'; g.textBaseline='middle';
  for(const v of labels){ const p=vpos(v,ax);
    if(sp.valueGridLines!==false){ g.strokeStyle='#d9d9d9'; g.lineWidth=1; g.beginPath(); if(horiz){ g.moveTo(Math.round(p)+.5,pt_); g.lineTo(Math.round(p)+.5,pb); } else { g.moveTo(pl,Math.round(p)+.5); g.lineTo(pr,Math.round(p)+.5); } g.stroke(); }
    const t=fmtAxis(v,sp.valueFormat,pct,ax.step);
    if(horiz){ g.textAlign='center'; g.fillText(t,p,pb+F*.9); } else { g.textAlign='right'; g.fillText(t,pl-5*z,p); } }
  if(ax2){ g.textAlign='left'; for(let v=ax2.lo;v<=ax2.hi+ax2.step/1e6;v+=ax2.step) g.fillText(fmtAxis(v,null,false,ax2.step),pr+5*z,vpos(v,ax2)); }
  // Category axis.
  g.strokeStyle='#bfbfbf'; g.beginPath();
  const zero=vpos(Math.max(ax.lo,Math.min(0,ax.hi)),ax);
  if(horiz){ g.moveTo(Math.round(zero)+.5,pt_); g.lineTo(Math.round(zero)+.5,pb); } else { g.moveTo(pl,Math.round(zero)+.5); g.lineTo(pr,Math.round(zero)+.5); } g.stroke();
  const band=(horiz?(pb-pt_):(pr-pl))/Math.max(1,nCat);
  const cpos=i=>horiz?pb-band*(i+.5):pl+band*(i+.5);
  if(scatter){ g.textAlign='center'; for(let v=xs.lo;v<=xs.hi+xs.step/1e6;v+=xs.step){ const p=pl+(v-xs.lo)/(xs.hi-xs.lo)*(pr-pl); g.fillText(fmtAxis(v,null,false,xs.step),p,pb+F*.9); } }
  else {
    const every=Math.max(1,Math.ceil((horiz?F*1.3:Math.max(...cats.map(c=>g.measureText(c).width),F)+6*z)/band));
    for(let i=0;i<nCat;i+=every){ const t=catName(i); if(horiz){ g.textAlign='right'; g.fillText(t,pl-5*z,cpos(i),catW); } else { g.textAlign='center'; g.fillText(t,cpos(i),pb+F*.9,band*every); } }
  }
  // Series.
  const drawGroup=(gr,a,base)=>{
    const kind=gr.kind, n=gr.series.length, stacked=gr.grouping==='stacked'||gr.grouping==='percentStacked';
    const totals=[]; if(gr.grouping==='percentStacked') for(let i=0;i<nCat;i++){ totals[i]=gr.series.reduce((t,s)=>t+Math.abs(num(s.values[i])||0),0)||1; }
    const val=(s,i)=>{ const v=num(s.values[i]); return v==null?null:gr.grouping==='percentStacked'?v/totals[i]:v; };
    if(kind==='column'||kind==='bar'){
      const gw=band/(1+(gr.gapWidth??150)/100), ov=(gr.overlap??(stacked?100:0))/100;
      const bw=stacked?gw:gw/(n-(n-1)*ov), step=bw*(1-ov);
      const pos=[],neg=[];
      gr.series.forEach((s,si_)=>{ const col=seriesColor(s,base+si_,kind);
        for(let i=0;i<nCat;i++){ const v=val(s,i); if(v==null) continue;
          let from=0; if(stacked){ if(v>=0){ from=pos[i]||0; pos[i]=from+v; } else { from=neg[i]||0; neg[i]=from+v; } }
          const p1=vpos(from,a), p2=vpos(from+v,a), c0=cpos(i)-gw/2+(stacked?0:si_*step);
          g.fillStyle=(s.pointColors&&s.pointColors[i])||(gr.vary&&n===1?PAL[i%PAL.length]:col);
          if(horiz) g.fillRect(Math.min(p1,p2),c0+ (gw-(stacked?gw:bw+(n-1)*step))/2 + 0, Math.abs(p2-p1), bw);
          else g.fillRect(c0+(gw-(stacked?gw:bw+(n-1)*step))/2,Math.min(p1,p2),bw,Math.abs(p2-p1));
          if(gr.showValues){ g.fillStyle='#404040'; g.textAlign='center'; const t=fmtAxis(num(s.values[i]),gr.valueFormat||sp.valueFormat,false,1);
            if(horiz){ g.textAlign='left'; g.fillText(t,Math.max(p1,p2)+3*z,c0+bw/2+(gw-(stacked?gw:bw+(n-1)*step))/2); } else g.fillText(t,c0+bw/2+(gw-(stacked?gw:bw+(n-1)*step))/2,Math.min(p1,p2)-F*.6); }
        } });
    } else if(kind==='line'||kind==='area'){
      const acc=[];
      gr.series.forEach((s,si_)=>{ const col=seriesColor(s,base+si_,kind==='line'?'line':'area'); const pts=[];
        for(let i=0;i<nCat;i++){ let v=val(s,i); if(v==null){ pts.push(null); continue; } const from=stacked?(acc[i]||0):0; if(stacked) acc[i]=from+v; pts.push([cpos(i),vpos(from+v,a),vpos(from,a)]); }
        if(kind==='area'){ g.fillStyle=col; g.globalAlpha=stacked?1:.85; g.beginPath(); let started=false; const ok=pts.filter(Boolean);
          if(ok.length){ g.moveTo(ok[0][0],ok[0][2]); for(const p of ok) g.lineTo(p[0],p[1]); for(let j=ok.length-1;j>=0;j--) g.lineTo(ok[j][0],ok[j][2]); g.closePath(); g.fill(); } g.globalAlpha=1; return; }
        g.strokeStyle=col; g.lineWidth=Math.max(1.5,2.25*z); g.lineJoin='round'; g.beginPath(); let pen=false, prev=null;
        for(const p of pts){ if(!p){ pen=false; prev=null; continue; }
          if(!pen){ g.moveTo(p[0],p[1]); pen=true; } else if(gr.smooth&&prev){ const mx=(prev[0]+p[0])/2; g.bezierCurveTo(mx,prev[1],mx,p[1],p[0],p[1]); } else g.lineTo(p[0],p[1]); prev=p; }
        g.stroke();
        if(gr.markers){ g.fillStyle=col; for(const p of pts) if(p){ g.beginPath(); g.arc(p[0],p[1],3*z,0,Math.PI*2); g.fill(); } }
        if(gr.showValues){ g.fillStyle='#404040'; g.textAlign='center'; pts.forEach((p,i)=>{ if(p) g.fillText(fmtAxis(num(s.values[i]),sp.valueFormat,false,1),p[0],p[1]-F*.8); }); }
      });
    } else if(kind==='scatter'||kind==='bubble'){
      gr.series.forEach((s,si_)=>{ const col=seriesColor(s,base+si_,'scatter'); const xv=s.xValues&&s.xValues.length?s.xValues:s.values.map((_,i)=>i+1);
        const pts=s.values.map((v0,i)=>{ const v=num(v0), x=num(xv[i]); return v==null||x==null?null:[pl+(x-xs.lo)/(xs.hi-xs.lo)*(pr-pl),vpos(v,a)]; });
        if(gr.smooth||gr.markers===false){ g.strokeStyle=col; g.lineWidth=Math.max(1.5,2.25*z); g.beginPath(); let pen=false; for(const p of pts){ if(!p){pen=false;continue;} if(pen) g.lineTo(p[0],p[1]); else { g.moveTo(p[0],p[1]); pen=true; } } g.stroke(); }
        if(gr.markers!==false){ g.fillStyle=col; const r=(kind==='bubble'?7:3.5)*z; for(const p of pts) if(p){ g.beginPath(); g.arc(p[0],p[1],r,0,Math.PI*2); if(kind==='bubble'){ g.globalAlpha=.75; g.fill(); g.globalAlpha=1; } else g.fill(); } }
      });
    }
  };
  let base=0;
  for(const gr of groups){ drawGroup(gr,gr._sec&&ax2?ax2:ax,base); base+=gr.series.length; }
}
function legendItem(g,e,x,y,sw,z,maxW){
  if(e.line){ g.strokeStyle=e.color; g.lineWidth=2*z; g.beginPath(); g.moveTo(x,y); g.lineTo(x+sw*1.4,y); g.stroke(); }
  else { g.fillStyle=e.color; g.fillRect(x,y-sw/2,sw,sw); }
  g.fillStyle='#595959'; g.textAlign='left'; g.fillText(e.name,x+sw*(e.line?1.4:1)+4*z,y,maxW?maxW-sw-8*z:undefined);
}
function pie(g,sp,l,t,r,b,z,F,catName){
  const s=sp.series[0]; if(!s) return;
  const vals=s.values.map(v=>Math.max(0,num(v)||0)), total=vals.reduce((a,v)=>a+v,0)||1;
  const cxp=(l+r)/2, cyp=(t+b)/2, rad=Math.max(5,Math.min(r-l,b-t)/2-6*z);
  let a=-Math.PI/2;
  vals.forEach((v,i)=>{ const da=v/total*Math.PI*2; g.beginPath(); g.moveTo(cxp,cyp); g.arc(cxp,cyp,rad,a,a+da); g.closePath();
    g.fillStyle=(s.pointColors&&s.pointColors[i])||PAL[i%PAL.length]; g.fill(); g.strokeStyle='#fff'; g.lineWidth=1.5; g.stroke(); a+=da; });
  if(sp.kind==='doughnut'){ g.beginPath(); g.arc(cxp,cyp,rad*(sp.holeSize||50)/100,0,Math.PI*2); g.fillStyle=sp.chartFill||'#fff'; g.fill(); }
  if(sp.showValues||sp.showPercent){ a=-Math.PI/2; g.font=F.toFixed(1)+'px Calibri, Carlito, Arial'; g.textAlign='center'; g.textBaseline='middle';
    vals.forEach((v,i)=>{ const da=v/total*Math.PI*2, m=a+da/2, rr=sp.kind==='doughnut'?rad*(1+(sp.holeSize||50)/100)/2:rad*.65;
      const t=sp.showPercent?Math.round(v/total*100)+'%':fmtAxis(v,sp.valueFormat,false,1);
      if(da>.15){ g.fillStyle=dark((s.pointColors&&s.pointColors[i])||PAL[i%PAL.length])?'#fff':'#262626'; g.fillText(t,cxp+Math.cos(m)*rr,cyp+Math.sin(m)*rr); } a+=da; }); }
}
function radar(g,sp,all,l,t,r,b,z,F,catName,nCat){
  const cxp=(l+r)/2, cyp=(t+b)/2+F*.3, rad=Math.max(5,Math.min(r-l,b-t)/2-F*2);
  let hi=-Infinity; for(const x of all) for(const v of x.s.values){ const n=num(v); if(n!=null) hi=Math.max(hi,n); } const ax=nice(0,isFinite(hi)?hi:1);
  const pt2=(i,v)=>{ const a=-Math.PI/2+i/nCat*Math.PI*2, k=(v-ax.lo)/(ax.hi-ax.lo)*rad; return [cxp+Math.cos(a)*k,cyp+Math.sin(a)*k]; };
  g.strokeStyle='#d9d9d9'; g.lineWidth=1;
  for(let v=ax.lo+ax.step;v<=ax.hi+1e-9;v+=ax.step){ g.beginPath(); for(let i=0;i<nCat;i++){ const p=pt2(i,v); i?g.lineTo(p[0],p[1]):g.moveTo(p[0],p[1]); } g.closePath(); g.stroke(); }
  g.font=F.toFixed(1)+'px Calibri, Carlito, Arial'; g.fillStyle='#595959'; g.textAlign='center'; g.textBaseline='middle';
  for(let i=0;i<nCat;i++){ const p=pt2(i,ax.hi); g.beginPath(); g.moveTo(cxp,cyp); g.lineTo(p[0],p[1]); g.stroke(); const q=pt2(i,ax.hi*1.12); g.fillText(catName(i),q[0],q[1]); }
  all.forEach(x=>{ const col=seriesColor(x.s,x.idx,'radar'); g.strokeStyle=col; g.lineWidth=2*z; g.beginPath();
    for(let i=0;i<nCat;i++){ const p=pt2(i,num(x.s.values[i])||0); i?g.lineTo(p[0],p[1]):g.moveTo(p[0],p[1]); } g.closePath(); g.stroke(); });
}

// ---------- page parts ----------
function drawTabs(){
  const tabs=$('tabs'); tabs.textContent='';
  D.sheets.forEach((s,i)=>{
    const t=document.createElement('div'); t.className='tab'+(i===si?' active':'')+(s.vis?' hidden':'');
    t.appendChild(document.createTextNode(maskText(s.name)));
    if(s.vis){ const e=document.createElement('span'); e.className='eye'; e.textContent='(hidden)'; t.appendChild(e);
      t.title=s.vis===2?'This sheet is hidden in a way only a macro or developer can undo; Excel wouldn\u2019t list it at all.':'This sheet is hidden in Excel.'; }
    if(s.tab){ const c=document.createElement('div'); c.className='chip'; c.style.background=s.tab; t.appendChild(c); if(i!==si){ t.style.background=s.tab; t.style.color=dark(s.tab)?'#fff':'#222'; } }
    if(marks.some(m=>!m.text&&m.sheet===s.name)){ const k=document.createElement('span'); k.className='eye'; k.textContent='■'; k.style.color='#000'; k.title='Has redactions'; t.appendChild(k); }
    t.onclick=()=>show(i);
    t.oncontextmenu=e=>{ e.preventDefault(); show(i).then(()=>menuAt(e.clientX,e.clientY,true)); };
    tabs.appendChild(t);
    if(i===si) requestAnimationFrame(()=>t.scrollIntoView({block:'nearest',inline:'nearest'}));
  });
}
function selectedMarks(){ if(!sel) return []; const n=norm(sel); return areaMarksHere().filter(x=>overlaps(n,x.g)).map(x=>x.m); }
function updateTools(){
  const can=D.canRedact;
  $('bRedact').style.display=can?'':'none'; $('bUnredact').style.display=can?'':'none';
  $('reason').style.display=can?'':'none'; $('bFind').style.display=can?'':'none';
  $('bRedact').disabled=!sel;
  $('bUnredact').disabled=selectedMarks().length===0;
  $('bSee').style.display=marks.length?'':'none'; $('bSee').classList.toggle('on',seeThrough);
  $('bHidden').classList.toggle('on',showHidden);
  const anyHidden=S&&(S.rows.some(r=>r[2])||S.cols.some(c=>c[2])); $('bHidden').style.display=anyHidden?'':'none';
  $('bPreview').style.display=can&&marks.length?'':'none';
  $('bOriginal').style.display=D.preview?'':'none';
}
function updateBar(){
  if(!sel||!S){ $('name').textContent=''; $('ftext').textContent=''; $('stat').textContent=''; return; }
  const n=norm(sel);
  $('name').textContent=refText(sel)==='*'?'All cells':cellName(sel.ar,sel.ac);
  if(n.r1!==n.r2||n.c1!==n.c2){ const t=refText(sel); if(t!=='*') $('name').textContent=t; }
  const cell=S.map.get(key(sel.ar,sel.ac));
  let t=''; if(cell){ t=cell.x&&cell.x.f?cell.x.f:(cell.x&&cell.x.raw!=null?cell.x.raw:cell.t); }
  const masked=maskText(t), covered=!seeThrough&&areaMarksHere().some(x=>sel.ar>=x.g.r1&&sel.ar<=x.g.r2&&sel.ac>=x.g.c1&&sel.ac<=x.g.c2);
  $('ftext').textContent=covered&&t?'(redacted)':masked;
  // Count, sum and average of the selection, as Excel's status bar shows.
  let count=0,nums=0,sum=0;
  const r2=Math.min(n.r2,S.maxR), c2=Math.min(n.c2,S.maxC);
  // Blacked-out cells (and cells holding marked text) don't count, so the totals can't give them away.
  const hiddenBy=seeThrough?[]:areaMarksHere().map(x=>x.g);
  const blacked=c=>hiddenBy.some(g=>c.r>=g.r1&&c.r<=g.r2&&c.c>=g.c1&&c.c<=g.c2)||(!seeThrough&&textMarks.some(t=>c.t.toLowerCase().includes(t)));
  if((r2-n.r1+1)*(c2-n.c1+1)<4e6){
    for(const [r,row] of S.byRow){ if(r<n.r1||r>r2) continue; for(const c of row){ if(c.c<n.c1||c.c>c2||c.t===''||blacked(c)) continue; count++; if(c.n!=null&&(c.k==='n'||c.k==='d')){ nums++; sum+=c.n; } } }
  }
  const parts=[];
  if(count>1){ if(nums>0){ parts.push('Average: '+fmtNum(+(sum/nums).toPrecision(12))); } parts.push('Count: '+count.toLocaleString('en-US')); if(nums>0) parts.push('Sum: '+fmtNum(+sum.toPrecision(12))); }
  $('stat').textContent=parts.join('    ');
}
function showNote(){
  const b=$('banner'), n=$('note');
  b.textContent=D.banner||''; b.style.display=D.banner?'block':'none'; if(D.preview) b.classList.add('preview');
  const notes=[]; if(D.note) notes.push(D.note);
  if(S&&S.trunc) notes.push('This sheet is too big to show whole, so only its first rows are shown.');
  if(S&&D.sheets[si].vis) notes.push('This sheet is hidden in Excel; it\u2019s shown here so nothing is missed.');
  n.textContent=notes.join('  '); n.style.display=notes.length?'block':'none';
}
let showSeq=0;
async function show(i){
  if(i===si&&S) return;
  const want=++showSeq; let s;
  try{ s=await loadSheet(i); }catch(_){ return; }
  if(want!==showSeq) return;
  si=i; S=s;
  const msg=$('msg');
  if(S.problem){ msg.textContent=S.problem; msg.style.display='flex'; G=null; sel=null; }
  else {
    msg.style.display='none';
    geom();
    const top=Math.min(S.top||0,G.nR-1), left=Math.min(S.left||0,G.nC-1);
    scroller.scrollTop=Math.max(0,ry(Math.max(top,S.fr))-G.fh); scroller.scrollLeft=Math.max(0,cx(Math.max(left,S.fc))-G.fw);
    sel={r1:top,c1:left,r2:top,c2:left,ar:top,ac:left};
  }
  $('zText').textContent=Math.round((S.zoomPct||100)*userZoom)+'%';
  drawTabs(); showNote(); updateTools(); updateBar(); size();
}

// ---------- mouse and keys ----------
function hit(e){
  const b=main.getBoundingClientRect(), x=e.clientX-b.left, y=e.clientY-b.top;
  if(x>scroller.clientWidth||y>scroller.clientHeight) return null;
  const hw=G.hdrW, hh=G.hdrH;
  const sxp=x-hw<G.fw?x-hw:x-hw+scroller.scrollLeft, syp=y-hh<G.fh?y-hh:y-hh+scroller.scrollTop;
  return {x,y,col:x<hw?-1:colAt(Math.max(0,sxp)),row:y<hh?-1:rowAt(Math.max(0,syp)),inColHdr:y<hh&&x>=hw,inRowHdr:x<hw&&y>=hh,corner:x<hw&&y<hh};
}
scroller.addEventListener('scroll',()=>{ draw(); hideTip(); });
scroller.addEventListener('mousedown',e=>{
  if(!G||e.button===1) return; hideMenu();
  const h=hit(e); if(!h) return;
  scroller.focus();
  if(e.button===2&&sel){ const n=norm(sel); const inside=h.corner||(h.inColHdr?h.col>=n.c1&&h.col<=n.c2&&n.r1===0&&n.r2>=MAXR:h.inRowHdr?h.row>=n.r1&&h.row<=n.r2&&n.c1===0&&n.c2>=MAXC:h.row>=n.r1&&h.row<=n.r2&&h.col>=n.c1&&h.col<=n.c2); if(inside) return; }
  if(h.corner) sel={r1:0,c1:0,r2:MAXR,c2:MAXC,ar:0,ac:0};
  else if(h.inColHdr){ if(e.shiftKey&&sel) { sel.c2=h.col; sel.r1=0; sel.r2=MAXR; } else sel={r1:0,r2:MAXR,c1:h.col,c2:h.col,ar:0,ac:h.col}; drag={mode:'col'}; }
  else if(h.inRowHdr){ if(e.shiftKey&&sel){ sel.r2=h.row; sel.c1=0; sel.c2=MAXC; } else sel={r1:h.row,r2:h.row,c1:0,c2:MAXC,ar:h.row,ac:0}; drag={mode:'row'}; }
  else { if(e.shiftKey&&sel){ sel.r2=h.row; sel.c2=h.col; } else { const g=S.mergeAt.get(key(h.row,h.col)); sel=g?{r1:g.r1,c1:g.c1,r2:g.r1,c2:g.c1,ar:g.r1,ac:g.c1}:{r1:h.row,c1:h.col,r2:h.row,c2:h.col,ar:h.row,ac:h.col}; } drag={mode:'cell'}; }
  if(e.button!==0) drag=null;
  e.preventDefault(); changed();
});
window.addEventListener('mousemove',e=>{
  if(!G) return;
  const h=hit(e);
  if(drag&&h&&e.buttons&1){
    if(drag.mode==='col'&&h.col>=0) sel.c2=h.col; else if(drag.mode==='row'&&h.row>=0) sel.r2=h.row; else if(drag.mode==='cell'&&h.row>=0&&h.col>=0){ sel.r2=h.row; sel.c2=h.col; }
    changed(); autoScroll(e); return;
  }
  if(!drag) tipAt(h,e);
});
window.addEventListener('mouseup',()=>{ drag=null; });
function autoScroll(e){ const b=main.getBoundingClientRect(); if(e.clientY>b.bottom-20) scroller.scrollTop+=20; else if(e.clientY<b.top+G.hdrH+G.fh+5) scroller.scrollTop-=20; if(e.clientX>b.right-20) scroller.scrollLeft+=30; else if(e.clientX<b.left+G.hdrW+G.fw+5) scroller.scrollLeft-=30; }
scroller.addEventListener('contextmenu',e=>{ e.preventDefault(); if(G) menuAt(e.clientX,e.clientY,false); });
scroller.addEventListener('dblclick',e=>{ const h=hit(e); if(!h) return; });
scroller.addEventListener('wheel',e=>{ if(e.ctrlKey){ e.preventDefault(); setZoom(userZoom*(e.deltaY<0?1.1:1/1.1)); } },{passive:false});
function changed(){ updateBar(); updateTools(); draw(); }
function setZoom(z){ if(!S||S.problem) return; userZoom=Math.max(.25/(S.zoomPct/100),Math.min(4/(S.zoomPct/100),z));
  const top=rowAt(G.fh+scroller.scrollTop), left=colAt(G.fw+scroller.scrollLeft); geom(); scroller.scrollTop=Math.max(0,ry(top)-G.fh); scroller.scrollLeft=Math.max(0,cx(left)-G.fw);
  $('zText').textContent=Math.round(S.zoomPct*userZoom)+'%'; draw(); }
$('zIn').onclick=()=>setZoom(userZoom*1.1); $('zOut').onclick=()=>setZoom(userZoom/1.1);
function ensureVisible(r,c){
  const vw=scroller.clientWidth-G.hdrW-G.fw, vh=scroller.clientHeight-G.hdrH-G.fh;
  if(r>=S.fr){ const y=ry(r)-G.fh, y2=ry(r+1)-G.fh; if(y<scroller.scrollTop) scroller.scrollTop=y; else if(y2>scroller.scrollTop+vh) scroller.scrollTop=y2-vh; }
  if(c>=S.fc){ const x=cx(c)-G.fw, x2=cx(c+1)-G.fw; if(x<scroller.scrollLeft) scroller.scrollLeft=x; else if(x2>scroller.scrollLeft+vw) scroller.scrollLeft=x2-vw; }
}
function nextVisible(i,d,hid,n){ do{ i+=d; }while(i>=0&&i<n&&!showHidden&&hid[i]); return Math.max(0,Math.min(n-1,i)); }
scroller.addEventListener('keydown',e=>{
  if(!G||!sel) return;
  const k=e.key;
  if(e.ctrlKey&&(k==='PageDown'||k==='PageUp')){ e.preventDefault(); const n=D.sheets.length; show((si+(k==='PageDown'?1:n-1))%n); return; }
  if(e.ctrlKey&&(k==='a'||k==='A')){ e.preventDefault(); sel={r1:0,c1:0,r2:MAXR,c2:MAXC,ar:0,ac:0}; changed(); return; }
  if(e.ctrlKey&&(k==='c'||k==='C')){ e.preventDefault(); copy(); return; }
  if(e.ctrlKey&&(k==='='||k==='+')){ e.preventDefault(); setZoom(userZoom*1.1); return; }
  if(e.ctrlKey&&k==='-'){ e.preventDefault(); setZoom(userZoom/1.1); return; }
  if(e.ctrlKey&&k==='0'){ e.preventDefault(); setZoom(1); return; }
  let r=e.shiftKey?sel.r2:sel.ar, c=e.shiftKey?sel.c2:sel.ac;
  const page=Math.max(1,Math.floor((scroller.clientHeight-G.hdrH-G.fh)/Math.max(1,S.drh*G.z))-1);
  switch(k){
    case 'ArrowDown': r=e.ctrlKey?Math.max(S.maxR,0):nextVisible(r,1,G.rowHid,G.nR); break;
    case 'ArrowUp': r=e.ctrlKey?0:nextVisible(r,-1,G.rowHid,G.nR); break;
    case 'ArrowRight': case 'Tab': c=e.ctrlKey?Math.max(S.maxC,0):nextVisible(c,1,G.colHid,G.nC); break;
    case 'ArrowLeft': c=e.ctrlKey?0:nextVisible(c,-1,G.colHid,G.nC); break;
    case 'PageDown': r=Math.min(G.nR-1,r+page); break;
    case 'PageUp': r=Math.max(0,r-page); break;
    case 'Home': c=0; if(e.ctrlKey) r=0; break;
    case 'End': if(e.ctrlKey){ r=Math.max(0,S.maxR); c=Math.max(0,S.maxC); } break;
    case 'Enter': r=nextVisible(r,1,G.rowHid,G.nR); break;
    default: return;
  }
  e.preventDefault();
  if(e.shiftKey&&k!=='Tab'&&k!=='Enter'){ sel.r2=r; sel.c2=c; } else { const g=S.mergeAt.get(key(r,c)); if(g&&k.startsWith('Arrow')&&(r!==g.r1||c!==g.c1)){ if(k==='ArrowDown') r=Math.min(G.nR-1,g.r2+1); if(k==='ArrowRight') c=Math.min(G.nC-1,g.c2+1); }
    const g2=S.mergeAt.get(key(r,c)); if(g2){ r=g2.r1; c=g2.c1; } sel={r1:r,c1:c,r2:r,c2:c,ar:r,ac:c}; }
  ensureVisible(e.shiftKey?sel.r2:sel.ar, e.shiftKey?sel.c2:sel.ac); changed();
});
function copy(){
  const n=norm(sel), r2=Math.min(n.r2,S.maxR), c2=Math.min(n.c2,S.maxC); if(r2<n.r1||c2<n.c1) return;
  if((r2-n.r1+1)*(c2-n.c1+1)>2e6) return;
  const covered=(r,c)=>!seeThrough&&areaMarksHere().some(x=>r>=x.g.r1&&r<=x.g.r2&&c>=x.g.c1&&c<=x.g.c2);
  const out=[]; for(let r=n.r1;r<=r2;r++){ if(!showHidden&&G.rowHid[r]) continue; const line=[]; for(let c=n.c1;c<=c2;c++){ if(!showHidden&&G.colHid[c]) continue; const cell=S.map.get(key(r,c)); line.push(covered(r,c)?'':maskText(cell?cell.t:'').replace(/[\t\r\n]+/g,' ')); } out.push(line.join('\t')); }
  const ta=document.createElement('textarea'); ta.value=out.join('\r\n'); document.body.appendChild(ta); ta.select(); try{ document.execCommand('copy'); }catch(_){ } ta.remove(); scroller.focus();
}

// ---------- tooltips and menu ----------
const tip=$('tip');
function hideTip(){ tip.style.display='none'; }
function tipAt(h,e){
  if(!h||h.row<0||h.col<0){ hideTip(); return; }
  const g=S.mergeAt.get(key(h.row,h.col)), k=g?key(g.r1,g.c1):key(h.row,h.col), cm=S.commentAt.get(k);
  if(!cm){ hideTip(); return; }
  tip.textContent=''; if(cm.author){ const b=document.createElement('b'); b.textContent=maskText(cm.author); tip.appendChild(b); }
  tip.appendChild(document.createTextNode(maskText(cm.text)));
  tip.style.display='block';
  const x=Math.min(e.clientX+14,window.innerWidth-tip.offsetWidth-6), y=Math.min(e.clientY+12,window.innerHeight-tip.offsetHeight-6);
  tip.style.left=x+'px'; tip.style.top=y+'px';
}
const menu=$('menu');
function hideMenu(){ menu.style.display='none'; }
document.addEventListener('mousedown',e=>{ if(!menu.contains(e.target)) hideMenu(); });
function item(text,fn,off){ const d=document.createElement('div'); d.textContent=text; if(off) d.className='off'; else d.onclick=()=>{ hideMenu(); fn(); }; menu.appendChild(d); }
function menuAt(x,y,wholeSheet){
  menu.textContent='';
  if(D.canRedact){
    if(wholeSheet) item('Redact this whole sheet',()=>redact('*'));
    else { item('Redact '+(refText(sel)==='*'?'the whole sheet':refText(sel)),()=>redact(refText(sel)),!sel);
      const n=sel?norm(sel):null;
      if(n&&!(n.r1===0&&n.r2>=MAXR)) item('Redact whole row'+(n.r1===n.r2?'':'s')+' '+(n.r1+1)+(n.r1===n.r2?'':' to '+(n.r2+1)),()=>redact((n.r1+1)+':'+(n.r2+1)));
      if(n&&!(n.c1===0&&n.c2>=MAXC)) item('Redact whole column'+(n.c1===n.c2?'':'s')+' '+colName(n.c1)+(n.c1===n.c2?'':' to '+colName(n.c2)),()=>redact(colName(n.c1)+':'+colName(n.c2)));
      const sm=selectedMarks(); item(sm.length>1?'Remove '+sm.length+' redactions here':'Remove redaction',()=>unredact(),sm.length===0); }
    const hr=document.createElement('hr'); menu.appendChild(hr);
  }
  item('Copy',copy,!sel||wholeSheet);
  menu.style.display='block';
  menu.style.left=Math.min(x,window.innerWidth-menu.offsetWidth-4)+'px'; menu.style.top=Math.min(y,window.innerHeight-menu.offsetHeight-4)+'px';
}
function redact(area){ if(!D.canRedact) return; const label=$('reason').value.trim(); send({type:'redact',sheet:sheetName(),area,label}); if(!host){ marks.push({id:-Date.now(),sheet:sheetName(),area,label,source:'drawn'}); refreshMarks(); } }
function unredact(){ const ids=selectedMarks().map(m=>m.id); if(!ids.length) return; send({type:'unredact',ids}); if(!host){ marks=marks.filter(m=>!ids.includes(m.id)); refreshMarks(); } }
$('bRedact').onclick=()=>{ if(sel) redact(refText(sel)); };
$('bUnredact').onclick=unredact;
$('bSee').onclick=()=>{ seeThrough=!seeThrough; chartCache.clear(); drawTabs(); updateTools(); updateBar(); draw(); };
$('bHidden').onclick=()=>{ showHidden=!showHidden; const top=rowAt(G.fh+scroller.scrollTop), left=colAt(G.fw+scroller.scrollLeft); geom(); scroller.scrollTop=Math.max(0,ry(top)-G.fh); scroller.scrollLeft=Math.max(0,cx(left)-G.fw); updateTools(); draw(); };
// Find and redact: words or a ready-made pattern, across every sheet; Begdocs does the search and sends back the marks.
function findKind(){ const k=$('fKind').value, words=k==='words';
  $('fText').style.display=words||k==='pattern'?'':'none'; $('fWholeL').style.display=words?'':'none';
  $('fText').placeholder=words?'One word or phrase, or several separated by ;':'A pattern, such as [A-Z]{2}\d{6}'; }
$('bFind').onclick=()=>{ const f=$('findbar'), open=f.style.display!=='flex'; f.style.display=open?'flex':'none'; $('fResult').textContent=''; findKind(); if(open) $('fText').focus(); size(); };
$('fClose').onclick=()=>{ $('findbar').style.display='none'; size(); };
$('fKind').onchange=findKind;
$('fText').onkeydown=e=>{ if(e.key==='Enter') $('fGo').click(); };
$('fGo').onclick=()=>{ const kind=$('fKind').value, text=$('fText').value.trim();
  if((kind==='words'||kind==='pattern')&&!text){ $('fResult').textContent=kind==='words'?'Type what to look for first.':'Type a pattern first.'; return; }
  $('fResult').textContent='Looking…'; $('fGo').disabled=true;
  send({type:'findRedact',kind,text,whole:$('fWhole').checked,label:$('reason').value.trim()});
  if(!host){ $('fResult').textContent=''; $('fGo').disabled=false; } };
$('bPreview').onclick=()=>send({type:'preview',sheet:si});
$('bOriginal').onclick=()=>send({type:'original',sheet:si});
if(host) host.addEventListener('message',e=>{ const m=e.data; if(m&&m.type==='marks'){ marks=m.marks||[]; chartCache.clear(); refreshMarks(); } else if(m&&m.type==='sheet'&&typeof m.index==='number'){ show(m.index); } else if(m&&m.type==='found'){ $('fGo').disabled=false; $('fResult').textContent=m.message||''; } });

window.addEventListener('resize',size);
// Shown for test tools and the app: which sheet is showing and what's selected.
window.sheetState=()=>({sheet:si,selection:sel?refText(sel):null,active:sel?cellName(sel.ar,sel.ac):null,marks:marks.length,zoom:S?Math.round(S.zoomPct*userZoom):100});
window.selectRange=(ref)=>{ const g=parseRef(ref); if(!g) return false; sel={...g,ar:g.r1,ac:g.c1}; changed(); return true; };
textMarks=[...new Set(marks.filter(m=>m.text).map(m=>m.text.toLowerCase()).filter(t=>t.length))];
if(D.sheets.length){ const start=Math.min(D.active||0,D.sheets.length-1); show(start); } else { $('msg').textContent='This workbook has no sheets.'; $('msg').style.display='flex'; }
</script>
</body></html>
""";
}
