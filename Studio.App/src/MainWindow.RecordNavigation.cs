/*
 * Moves the record grid's selection for the first, previous, next and last buttons, and reports
 * failures in plain words. Each button computes a rough target row, and GoTo clamps it so that
 * out-of-range requests land on an end row. ShowError sends read-only workspace errors to their
 * own notice. Other errors set the status line and open a problem dialog that shows a friendly
 * reason and the raw exception message.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using Fluent;
using Studio.Core;
using Studio.Core.Storage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.CodeDom.Compiler;

namespace Studio.App;

public partial class MainWindow : RibbonWindow
{
    private void GoTo(int index)
    {
        // Without this guard, an empty list would make Clamp's maximum -1, which is below its
        // minimum, and Math.Clamp would throw.
        if (_rows == null || _rows.Count == 0) return;
        // With 10 rows, Last's int.MaxValue becomes 9, and Next from row 9 asks for 10, which also
        // becomes 9.
        index = Math.Clamp(index, 0, _rows.Count - 1);
        DocGrid.SelectedIndex = index;
        DocGrid.ScrollIntoView(_rows[index]);
        // The grid takes keyboard focus only while _reviewAttached is false.
        if (!_reviewAttached) DocGrid.Focus();
    }

    private void First_Click(object sender, RoutedEventArgs e) => GoTo(0);
    /// <summary>
    /// With no selection, SelectedIndex is -1, so the target becomes Max(0, -2) = 0.
    /// </summary>
    private void Previous_Click(object sender, RoutedEventArgs e) => GoTo(Math.Max(0, DocGrid.SelectedIndex - 1));
    private void Next_Click(object sender, RoutedEventArgs e) => GoTo(DocGrid.SelectedIndex + 1);
    private void Last_Click(object sender, RoutedEventArgs e) => GoTo(int.MaxValue);
    private void ShowError(string headline, Exception ex)
    {
        // A read-only workspace gets its own notice, so that
        // "I can't get at the whole thing" doesn't sound like a crash.
        if (WorkspaceLock.IsReadOnlyError(ex)) { ShowReadOnlyNotice(); return; }
        StatusText.Text = headline;
        IdDialog.Show(this, IdDialogKind.Problem, headline, FriendlyReason(ex),
            "OK", null, null, ex.Message);
    }

    /// <summary>What went wrong, in plain English.</summary>
    private static string FriendlyReason(Exception ex) => ex switch
    {
        FileNotFoundException => "The file isn't there any more. It may have been moved, renamed or deleted.",
        UnauthorizedAccessException => "Windows didn't allow access to that file or folder. Check you have permission, or choose another place.",
        InvalidDataException => "That file isn't a workspace this app can open, or it has been damaged.",
        Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 5 or 6 }
            => "Another window or program is using that workspace. Close it there and try again.",
        Microsoft.Data.Sqlite.SqliteException => "Something went wrong. Nothing in your workspace was changed.",
        IOException => "The file couldn't be read or written. It may be open in another program, or the drive may be full or unavailable.",
        _ => "Something went wrong. Nothing in your workspace was changed.",
    };
}
