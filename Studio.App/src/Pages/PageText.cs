namespace Studio.App.Pages;

/// <summary>The words the set pages say in more than one place, kept in one list so they read alike.</summary>
public static class PageText
{
    public const string No = "No";
    public const string NameCannotBeEmpty = "Give it a name.";
    /// <summary>{0} is the kind, such as "Trial binder".</summary>
    public const string AnotherWithThatName = "Another {0} already has that name.";

    public static string CopiedFrom(string name) => "Copied from " + name;
}
