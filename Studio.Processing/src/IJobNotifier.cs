namespace Studio.Processing;

/// <summary>How the library gets messages to whoever is running a job.</summary>
public interface IJobNotifier
{
    /// <summary>Passes a message with a title to the user.</summary>
    void Notify(string title, string text);
}
