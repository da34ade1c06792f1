/*
 * Renders a PDF page by drawing it into an in-memory WinRT stream, then copying, decoding and
 * freezing it.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Studio.App;

/// <summary>Renders pages of a PDF to a frozen high-DPI bitmap, via WinRT
/// <c>Windows.Data.Pdf</c>.</summary>
internal static class PdfPages
{
	public static async Task<BitmapSource> Render(string path, int pageIndex, int? width = null)
	{
		StorageFile file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
		// Out-of-range indexes are clamped: -3 gives the first page, too large gives the last.
		PdfDocument doc = await PdfDocument.LoadFromFileAsync(file);
		using PdfPage? page = doc.GetPage((uint)Math.Clamp(pageIndex, 0, (int)doc.PageCount - 1));
		using InMemoryRandomAccessStream stream = new();

		// With no width given, a page 612 wide gives 612 × 300 / 96 = 1912.5, truncated to 1912.
		await page.RenderToStreamAsync(stream, new PdfPageRenderOptions
		{
			// 300 DPI regardless of the source point size.
			DestinationWidth = (uint?)width ?? (uint)Math.Clamp(page.Size.Width * 300d / 96d, 1d, 6000d),
		});

		using Stream rendered = stream.GetInputStreamAt(0).AsStreamForRead();
		using MemoryStream buffer = new();
		await rendered.CopyToAsync(buffer);
		buffer.Position = 0;
		// OnLoad decodes everything now, so disposing the buffer on return is harmless.
		BitmapFrame frame = BitmapDecoder.Create(buffer, BitmapCreateOptions.None,
			BitmapCacheOption.OnLoad).Frames[0];
		frame.Freeze();
		return frame;
	}
}
