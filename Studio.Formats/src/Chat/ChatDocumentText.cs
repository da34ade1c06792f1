/*
 * Builds a readable plain-text transcript of one conversation, with every line ending in CRLF. A
 * header gives the name, the platform, participants and custodian when present, the number of
 * messages and the UTC span of dated events. After it, each event is printed in the order given,
 * and a new day heading appears whenever an event's UTC date differs from the last heading.
 * Participant ids are shown as the set's person names where one is found.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using Studio.Core.Chat;

namespace Studio.Formats.Chat;

// Turns one conversation into plain text that stays readable: a header, then every event on its own line with
// who said it, when, and what came with it - attachments, reactions, whether it was edited.
public static class ChatDocumentText
{
    public static string Of( ChatSet set, ChatConversation conversation, IEnumerable<ChatEvent> events )
    {
        // The events are read once into a list because the count, the date span and the loop each
        // walk them again.
        List<ChatEvent> all = events.ToList();
        var text = new StringBuilder();
        text.Append( "Conversation: " ).Append( conversation.Name ).Append( "\r\n" );

        if( conversation.Platform.Length > 0 )
            text.Append( "Platform: " ).Append( conversation.Platform ).Append( "\r\n" );
        if( conversation.Participants.Count > 0 )
            text.Append( "Participants: " ).Append( string.Join( "; ", conversation.Participants.Select( Name ) ) ).Append( "\r\n" );
        if( conversation.Custodian is { Length: > 0 } custodian )
            text.Append( "Custodian: " ).Append( Name( custodian ) ).Append( "\r\n" );

        // Only Message events are counted here, though joins, leaves and notices are still printed
        // below.
        int messages = all.Count( e => e.Type == ChatEventType.Message );
        // OfType drops missing timestamps, so undated events never widen the span; with none
        // dated, the span is left out.
        List<DateTimeOffset> dated = all.Select( e => e.Timestamp ).OfType<DateTimeOffset>().ToList();
        text.Append( "Messages: " ).Append( messages.ToString( "N0", CultureInfo.InvariantCulture ) );

        if( dated.Count > 0 )
            text.Append( ", " ).Append( Stamp( dated.Min() ) ).Append( " to " ).Append( Stamp( dated.Max() ) );

        text.Append( "\r\n" );

        // An undated event leaves this unchanged, so it sits under the previous day's heading.
        string? day = null;

        foreach( ChatEvent e in all )
        {
            if( e.Timestamp is { } time )
            {
                // The day comes from the UTC date, so 23:30 at -05:00 falls under the next day.
                string heading = time.UtcDateTime.ToString( "dddd, MMMM d, yyyy", CultureInfo.InvariantCulture );

                if( heading != day )
                {
                    day = heading;
                    text.Append( "\r\n" ).Append( heading ).Append( "\r\n" );
                }
            }

            text.Append( '[' ).Append( e.Timestamp is { } t ? Stamp( t ) : "no time" ).Append( "] " );

            string who = Name( e.Participant );

            text.Append( e.Type switch
            {
                ChatEventType.Join => $"{who} joined",
                ChatEventType.Leave => $"{who} left",
                ChatEventType.System => "Notice: " + e.Body,
                _ => ( who.Length > 0 ? who : "Unknown" ) + ": " + ( e.Deleted ? "(deleted) " : "" ) + e.Body
            } );

            foreach( ChatAttachment a in e.Attachments )
                text.Append( "\r\n    Attachment: " ).Append( a.Display ).Append( a.Size > 0 ? " (" + Size( a.Size ) + ")" : "" );

            if( e.Reactions.Count > 0 )
                text.Append( "\r\n    Reactions: " ).Append( string.Join( " ", e.Reactions.Select( r => r.Value + " " + r.Count ) ) );

            // Only the fact of editing is shown, never the earlier texts.
            if( e.Edits.Count > 0 )
                text.Append( "\r\n    Edited" );

            text.Append( "\r\n" );
        }

        return text.ToString();

        // A person's name rather than a platform handle, where the set knows them, otherwise whatever came through.
        string Name( string? id ) => id is null ? "" : set.Person( id )?.Name ?? id;
    }

    private static string Stamp( DateTimeOffset t ) => t.UtcDateTime.ToString( "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture ) + " UTC";

    /// <summary>
    /// 1023 gives "1023 bytes", 1536 gives "1.5 KB", and 1048576 gives "1 MB".
    /// </summary>
    public static string Size( long bytes )
        => bytes < 1024 ? $"{bytes} bytes" : bytes < 1024 * 1024 ? ( bytes / 1024.0 ).ToString( "0.#", CultureInfo.InvariantCulture ) + " KB" : ( bytes / 1024.0 / 1024.0 ).ToString( "0.#", CultureInfo.InvariantCulture ) + " MB";
}
