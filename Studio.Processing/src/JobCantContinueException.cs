namespace Studio.Processing;

/// <summary>A resumed job found the workspace changed under it and can't carry on.</summary>
public sealed class JobCantContinueException(string message) : Exception(message);
