/*
 * Runs the dialog loop for getting an editing seat, rereading the seat snapshot on each pass. It
 * stops once editing is allowed, the window unloads, or the user stops. The _askingSeat flag,
 * cleared in finally, keeps a second call from opening dialogs in parallel. A window that is not
 * yet loaded defers the whole loop to its first ContentRendered.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Studio.Licensing;
namespace Studio.App {
public partial class MainWindow : Fluent.RibbonWindow {
    // Asks for a seat until this copy can edit, the user stops looking,
    // or the window goes away. Only one ask is up at a time; a window
    // that isn't loaded yet asks once it has rendered.
    async Task AskForSeatAsync() {
        if (!IsLoaded) { ContentRendered += AskForSeatOnRendered; return; }
        if (_askingSeat) return;
        _askingSeat = true;
        try {
            while (!Seats.CanEdit && IsLoaded) {
                SeatSnapshot seats = Seats.Current;
                string headline = seats.Headline ?? "There's no Valvarex seat for you right now.";
                // When a key is needed, neither retrying nor taking a seat can help, so one dialog
                // is shown and the loop ends whatever the answer.
                if (NeedsKey(seats)) {
                    if (IdDialog.Show(this, IdDialogKind.Warning, headline, NoSeatMessage(seats), "Enter a key", null, "Keep looking", null) == IdDialogChoice.Primary)
                        OpenLicensePage();
                    return;
                }
                var now = DateTimeOffset.UtcNow;
                // The seat that has sat idle longest among those that may be taken.
                SeatHolder? idle = seats.Holders.Where(h => h.CanBeTaken(now)).OrderByDescending(h => h.IdleMinutes(now)).FirstOrDefault();
                var choice = IdDialog.Show(this, IdDialogKind.Warning, headline, NoSeatMessage(seats), "Try again",
                    idle is null ? null : "Use " + idle.User + "'s seat", "Keep looking", null);
                if (choice == IdDialogChoice.Cancel) return;
                // Declining the confirmation restarts the loop, which rereads Seats.Current,
                // rather than asking the server again.
                if (choice == IdDialogChoice.Secondary && idle is not null) {
                    if (IdDialog.Show(this, IdDialogKind.Question, "Take " + idle.User + "'s seat?",
                            idle.User + " hasn't used Valvarex for " + SeatSnapshot.Away(idle.IdleMinutes(now)) + ". Their copy switches to read-only and tells them you have the seat. Anything they've already done is saved.",
                            "Take the seat", null, "Cancel", null) != IdDialogChoice.Primary)
                        continue;
                    StatusText.Text = "Taking the seat…";
                    seats = await Seats.TakeSeatAsync(idle);
                    // On failure the status line is cleared, and the while condition decides
                    // whether to ask again.
                    StatusText.Text = seats.CanEdit ? "You have " + idle.User + "'s seat. You can make changes." : "";
                    continue;
                }
                StatusText.Text = "Asking valvarex.example for a seat…";
                seats = await Seats.TryAgainAsync();
                StatusText.Text = seats.CanEdit ? "You have a Valvarex seat. You can make changes." : "";
            }
        } finally {
            _askingSeat = false;
        }
    }

    void AskForSeatOnRendered(object? sender, EventArgs e) {
        // The handler unhooks itself before starting the ask, so a later render does not begin
        // another one.
        ContentRendered -= AskForSeatOnRendered;
        _ = AskForSeatAsync();
    }
}
}
