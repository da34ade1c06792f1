/*
 * Drives a window's connection form and the setup of its page for getting documents out of a
 * Relativity workspace. EditConnection loads a profile (or blanks for a new one) into the form and
 * records it in _editing, and the sign-in choice decides which fields and hints show. FormProfile
 * reads the form as typed, UsableProfile fills blank secrets from _editing, and the Save, Test and
 * Delete handlers build on these. On the Get page, SetUpStaticChoices fills fixed lists and
 * restores remembered values from _recent, while FillGetPage resets the lists for each workspace
 * and starts a background read of its record types. The _filling flag is raised while code
 * replaces the type list so that the selection handler ignores those changes.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Studio.Formats;
using Studio.Relativity;
using Studio.Relativity.Connections;
using Studio.Relativity.Export;
using Studio.Relativity.Helpers;
using Studio.Relativity.Http;
using Studio.Relativity.Load;

namespace Studio.App;

public partial class RelativityWindow
{
    /// <summary>
    /// A null profile means a new connection, and the _editing value set here later decides whether
    /// blank secret boxes keep the saved secret and whether Delete is shown.
    /// </summary>
    private void EditConnection(ConnectionProfile profile)
{
    _editing = profile;
    ConnFormTitle.Text = profile is null ? "New connection" : $"Change “{profile.Name}”";
    ConnName.Text = profile?.Name ?? "";
    ConnHost.Text = profile?.Host ?? "";
    ConnApiAddress.Text = profile?.ApiAddress ?? "";
    ConnSignInAddress.Text = profile?.SignInAddress ?? "";
    // The advanced section opens only when the profile overrides either address, so new
    // connections start with it collapsed.
    ConnAdvanced.IsExpanded = !string.IsNullOrEmpty(profile?.ApiAddress)
                              || !string.IsNullOrEmpty(profile?.SignInAddress);
    PlatformServer.IsChecked = profile?.Platform == RelativityPlatform.Server;
    // Testing for "not Server" rather than for RelativityOne makes a new connection (null profile)
    // default to RelativityOne.
    PlatformOne.IsChecked = profile?.Platform != RelativityPlatform.Server;
    // The list must hold a choice for the profile's sign-in kind, or First throws; new connections
    // default to client credentials.
    AuthCombo.SelectedItem = ((List<Choice<RelativityAuthKind>>)AuthCombo.ItemsSource)
        .First(c => c.Value == (profile?.Auth ?? RelativityAuthKind.ClientCredentials));
    ConnClientId.Text = profile?.ClientId ?? "";
    ConnUser.Text = profile?.UserName ?? "";
    // Blank boxes are read back as null by FormProfile, which UsableProfile then replaces with the
    // saved value.
    ConnSecret.Password = ""; // never prefill a secret
    ConnPassword.Password = "";
    DeleteConnButton.Visibility = Vis(profile is not null);
    TestResultBox.Visibility = Visibility.Collapsed;
    // This must run after _editing is set, because the hint text depends on it.
    UpdateSecretHint();
}
    /// <summary>
    /// Shows only the inputs the chosen sign-in kind uses: user name for Password, client ID and
    /// secret for ClientCredentials, client ID and redirect for Browser, and just a hint for
    /// WebLogin; no selection counts as client credentials.
    /// </summary>
    private void AuthCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
    var kind = (AuthCombo.SelectedItem as Choice<RelativityAuthKind>)?.Value ?? RelativityAuthKind.ClientCredentials;
    UserPanel.Visibility = Vis(kind == RelativityAuthKind.Password);
    SecretPanel.Visibility = Vis(kind == RelativityAuthKind.ClientCredentials);
    ClientIdPanel.Visibility = Vis(kind == RelativityAuthKind.ClientCredentials || kind == RelativityAuthKind.Browser);
    BrowserPanel.Visibility = Vis(kind == RelativityAuthKind.Browser);
    WebLoginHint.Visibility = Vis(kind == RelativityAuthKind.WebLogin);
    // This is the same redirect address that CopyRedirect_Click puts on the clipboard.
    RedirectText.Text = "http://relativityimplicit/";
    ClientIdHint.Text = kind == RelativityAuthKind.Browser
        ? "The ID of the Implicit OAuth2 client your administrator set up (see below)."
        : "Your Relativity administrator sets this up in Relativity (OAuth2 Client Manager).";
    UpdateSecretHint();
}
    private void UpdateSecretHint()
{
    // Returns early while the hint element doesn't exist yet, since the selection handler can call
    // this.
    if (SecretHint is null) return;
    var isPassword = (AuthCombo.SelectedItem as Choice<RelativityAuthKind>)?.Value == RelativityAuthKind.Password;
    var auth = (AuthCombo.SelectedItem as Choice<RelativityAuthKind>)?.Value;
    // Browser and web sign-in store no secret, so they get no hint at all.
    if (auth is RelativityAuthKind.Browser or RelativityAuthKind.WebLogin)
    {
        SecretHint.Visibility = Visibility.Collapsed;
        return;
    }
    // Editing a profile whose secret Windows could not give back this session.
    if (_editing is { SecretNeedsReentry: true })
    {
        SecretHint.Text = (isPassword ? "Enter the password again" : "Enter the secret again")
                          + ": the saved one can't be unlocked on this Windows account (it was saved "
                          + "on another computer or account).";
        // The Danger brush marks this case as needing action, unlike the muted hint below.
        SecretHint.Foreground = (Brush)FindResource("Danger");
    }
    else
    {
        // A new connection gets empty text, which hides the hint. For an edit, the wording matches
        // UsableProfile, which keeps the saved secret when the box is blank.
        SecretHint.Text = _editing is null ? ""
            : isPassword ? "Leave the password blank to keep the one already saved."
            : "Leave the secret blank to keep the one already saved.";
        SecretHint.Foreground = (Brush)FindResource("TextMuted");
    }
    SecretHint.Visibility = Vis(SecretHint.Text.Length > 0);
}
#region Connection form

    /// <summary>
    /// Setting the clipboard can throw COMException when another program holds it open; the click
    /// then does nothing and shows no status.
    /// </summary>
    private void CopyRedirect_Click(object sender, RoutedEventArgs e)
{
    try { Clipboard.SetText("http://relativityimplicit/"); } catch (System.Runtime.InteropServices.COMException) { return; }
    ProblemText.Text = "";
    StatusText.Text = "Copied the redirect address.";
}
    /// <summary>
    /// Builds a profile from the form alone. Text is trimmed, while secrets are not, so their
    /// spaces are kept. Empty secrets and whitespace-only user names or addresses become null, but
    /// ClientId stays an empty string.
    /// </summary>
    private ConnectionProfile FormProfile() => new()
{
    Name = ConnName.Text.Trim(),
    Host = ConnHost.Text.Trim(),
    Platform = PlatformServer.IsChecked == true ? RelativityPlatform.Server : RelativityPlatform.RelativityOne,
    Auth = (AuthCombo.SelectedItem as Choice<RelativityAuthKind>)?.Value ?? RelativityAuthKind.ClientCredentials,
    ClientId = ConnClientId.Text.Trim(),
    ClientSecret = ConnSecret.Password.Length == 0 ? null : ConnSecret.Password,
    UserName = string.IsNullOrWhiteSpace(ConnUser.Text) ? null : ConnUser.Text.Trim(),
    Password = ConnPassword.Password.Length == 0 ? null : ConnPassword.Password,
    ApiAddress = string.IsNullOrWhiteSpace(ConnApiAddress.Text) ? null : ConnApiAddress.Text.Trim(),
    SignInAddress = string.IsNullOrWhiteSpace(ConnSignInAddress.Text) ? null : ConnSignInAddress.Text.Trim()
};
    /// <summary>
    /// The ??= operator only fills a null value, so a newly typed secret wins. For example, editing
    /// a profile with the secret box left empty gives ClientSecret null, which then takes the saved
    /// secret.
    /// </summary>
    private ConnectionProfile UsableProfile()
{
    // Editing without retyping the secret reuses the saved one (as Test does too).
    var profile = FormProfile();
    if (_editing is not null)
    {
        profile.ClientSecret ??= _editing.ClientSecret;
        profile.Password ??= _editing.Password;
    }
    return profile;
}
    private void SaveConnection_Click(object sender, RoutedEventArgs e)
{
    ProblemText.Text = "";
    var profile = FormProfile();
    // The merged profile is validated, so an edit with a blank secret box passes, but the
    // form-only profile is what gets stored, under the name being edited (null for a new
    // connection).
    var problems = UsableProfile().Validate();
    if (problems.Count > 0) { ProblemText.Text = string.Join(" ", problems); return; }

    try { _store.Save(profile, _editing?.Name); }
    catch (Exception error) when (error is InvalidOperationException or ArgumentException or IOException
        or UnauthorizedAccessException or InvalidDataException or System.Security.Cryptography.CryptographicException
        or PlatformNotSupportedException)
    {
        IdDialog.Show(this, IdDialogKind.Problem, "The connection wasn't saved", error.Message);
        return;
    }
    StatusText.Text = $"Saved “{profile.Name}”.";
    LoadConnectionList(profile.Name);
    // If nothing was picked, or the picked connection is the one just edited (names compared
    // ignoring case), the list follows the saved profile, whose name may have changed. For
    // example, with "Prod" picked and renamed to "Prod EU", "Prod EU" is picked afterwards;
    // otherwise the earlier pick stays.
    var picked = (ConnectionCombo.SelectedItem as Choice<ConnectionProfile>)?.Value;
    var pickedIsEditing = picked is not null && _editing is not null
                          && string.Equals(picked.Name, _editing.Name, StringComparison.OrdinalIgnoreCase);
    FillConnectionCombo(pickedIsEditing || picked is null
        ? profile.Name
        : picked.Name);
}
    /// <summary>
    /// Tests with UsableProfile, so saved secrets work without retyping, and nothing is stored. The
    /// token that RunBusyAsync supplies is passed on to the sign-in test, and the client is
    /// disposed when the lambda ends.
    /// </summary>
    private async void TestConnection_Click(object sender, RoutedEventArgs e)
{
    ProblemText.Text = "";
    var profile = UsableProfile();
    var problems = profile.Validate();
    if (problems.Count > 0) { ProblemText.Text = string.Join(" ", problems); return; }
    // Hides any earlier result before the new attempt starts.
    TestResultBox.Visibility = Visibility.Collapsed;
    await RunBusyAsync("Signing in to Relativity", "The test didn't finish", async (token, _) =>
    {
        using var client = new RelativityClient(profile);
        ShowTestResult(await client.TestConnectionAsync(token));
        StatusText.Text = "";
    });
}
    /// <summary>
    /// Success uses the Brand colours and failure the Danger ones. The trailing space separates the
    /// message from the link, which is emptied and disabled when there are no details. The details
    /// are kept in _testDetail for the link.
    /// </summary>
    private void ShowTestResult(ConnectionTestResult result)
{
    TestResultBox.Visibility = Visibility.Visible;
    TestResultBox.Background = (Brush)FindResource(result.Success ? "BrandSoft" : "DangerSoft");
    TestResultIcon.Text = result.Success ? "\uE73E" : "\uE783";
    TestResultIcon.Foreground = (Brush)FindResource(result.Success ? "Brand" : "Danger");
    TestResultText.Text = result.Message + (result.Detail is null ? "" : " ");
    _testDetail = result.Detail;
    TestDetailsLink.IsEnabled = result.Detail is not null;
    // The link text is changed only when the hyperlink's first inline is a Run.
    if (TestDetailsLink.Inlines.FirstInline is Run link) link.Text = result.Detail is null ? "" : "Technical details";
}
    private void TestDetails_Click(object sender, RoutedEventArgs e)
{
    if (_testDetail is null) return;
    // Trim drops the space that ShowTestResult adds before the link.
    IdDialog.Show(this, IdDialogKind.Information, "What Relativity said", TestResultText.Text.Trim(), "OK", details: _testDetail);
}

    private void DeleteConnection_Click(object sender, RoutedEventArgs e)
{
    if (_editing is null) return;
    var name = _editing.Name;
    // Only the Primary choice deletes; Cancel or closing the dialog keeps the connection.
    if (IdDialog.Show(this, IdDialogKind.Warning, $"Delete “{name}”?",
                "The connection and its saved secret are removed from this computer. Nothing changes in Relativity.",
                "Delete", cancel: "Keep it") != IdDialogChoice.Primary) return;
    try { _store.Delete(name); }
    catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
    {
        IdDialog.Show(this, IdDialogKind.Problem, "The connection wasn't deleted", error.Message);
        return;
    }
    StatusText.Text = $"Deleted “{name}”.";
    // Reloads with no preselection. The connection list keeps its earlier pick unless that was the
    // deleted connection, in which case null is passed.
    LoadConnectionList(null);
    var picked = (ConnectionCombo.SelectedItem as Choice<ConnectionProfile>)?.Value;
    FillConnectionCombo(picked is not null && !string.Equals(picked.Name, name, StringComparison.OrdinalIgnoreCase)
        ? picked.Name : null);
}
    #endregion

    #region Get page

/// <summary>
/// Every list starts on its first entry: no image download, add-only loading and Relativity's own
/// multi-choice handling. The natives box and folders come from _recent.
/// </summary>
private void SetUpStaticChoices()
{
    GetImagesCombo.ItemsSource = new List<Choice<ImageDownload>>
    {
        new(ImageDownload.None, "Don't download images"),
        new(ImageDownload.Original, "The documents' own images"),
        new(ImageDownload.Produced, "Produced images from a production")
    };
    GetImagesCombo.SelectedIndex = 0;

    // TextOf casts each item to Choice<int?>, so the picker's items must all be that type, as
    // FillGetPage supplies.
    GetSearchPicker.TextOf = o => ((Choice<int?>)o).Text;
    GetSearchPicker.Placeholder = "Pick a saved search";
    GetSearchPicker.FindHint = "Type part of a saved search name";
    GetSearchPicker.ItemsName = "saved searches";
    GetSearchPicker.Picked += GetSearchPicker_Picked;
    GetNatives.IsChecked = _recent.GetNatives;
    GetFolderBox.Text = _recent.FilesFolder ?? "";

    LoadModeCombo.ItemsSource = new List<Choice<LoadMode>>
    {
        new(LoadMode.Append, "Add new documents only"),
        new(LoadMode.Overlay, "Update the ones already there only"),
        new(LoadMode.AppendOverlay, "Update the ones there and add the rest")
    };
    LoadModeCombo.SelectedIndex = 0;
    LoadMultiCombo.ItemsSource = new List<Choice<MultiChoiceOverlay>>
    {
        new(MultiChoiceOverlay.UseRelativityDefaults, "As each field is set up in Relativity"),
        new(MultiChoiceOverlay.MergeAll, "Add to the values already there"),
        new(MultiChoiceOverlay.ReplaceAll, "Replace the values already there")
    };
    LoadMultiCombo.SelectedIndex = 0;
    LoadStagingBox.Text = _recent.StagingFolder ?? "";
    LoadServerPathBox.Text = _recent.StagingServerPath ?? "";
    LoadScopeCombo.ItemsSource = ScopeChoices();
    LoadScopeCombo.SelectedIndex = 0;
    OverlayScopeCombo.ItemsSource = ScopeChoices();
    OverlayScopeCombo.SelectedIndex = 0;
}

    private void FillGetPage(WorkspaceData ws)
{
    // _filling stops GetTypeCombo_SelectionChanged from reacting to this reset, so the document
    // view is shown and filled directly below instead.
    _filling = true;
    GetTypeCombo.ItemsSource = new List<Choice<RelativityObjectType?>> { new(null, "Documents") };
    GetTypeCombo.SelectedIndex = 0;
    _filling = false;
    ShowGetType(null);
    FillGetFields(ws.Fields);
    // The object-type read is not awaited; its Relativity and HTTP errors are caught inside it.
    _ = LoadObjectTypesAsync(ws);

    // The null ID stands for the whole workspace. For example, searches A (101) and B (102) give
    // [null "Every document…", 101 A, 102 B], with the first entry selected.
    var searches = new List<Choice<int?>>(ws.Searches.Select(
        s => new Choice<int?>(s.ArtifactId, s.Name)));
    searches.Insert(0, new(null, "Every document in the workspace"));
    GetSearchPicker.Items = searches;
    GetSearchPicker.SelectedItem = searches[0];
    GetFromSearchBar.Visibility = Visibility.Collapsed;
    GetTickedOnly.IsChecked = false;
    var parents = ws.Fields.Where(f => f.Type is RelativityFieldType.FixedLengthText or RelativityFieldType.LongText);
    GetParentCombo.ItemsSource = FieldChoices(parents, "None");
    var parent = FieldMatcher.FindParent(ws.Fields);
    // When FindParent finds nothing, both sides are null, so the predicate matches any choice
    // whose Value is null.
    Select(GetParentCombo, c => c.Value?.ArtifactId == parent?.ArtifactId);
    var texts = ws.Fields.Where(f => f.Type == RelativityFieldType.LongText);
    GetTextCombo.ItemsSource = FieldChoices(texts, "Don't save text");
    // Restores the remembered text field by name through FieldMatcher.SameName; the "Don't save
    // text" entry never matches, because its Value is null.
    Select(GetTextCombo, c => c.Value is not null && FieldMatcher.SameName(
        c.Value.Name, _recent.GetTextField ?? ""));

    GetProductionCombo.ItemsSource = ws.Productions;
    if (ws.Productions.Count > 0) GetProductionCombo.SelectedIndex = 0;
}

private void FillGetFields(IReadOnlyList<RelativityField> fields)
{
    // Remembered field names are ticked ignoring case. Each item's PropertyChanged, whatever the
    // property, refreshes the ticked count.
    var remembered = _recent.GetFields.ToHashSet(StringComparer.OrdinalIgnoreCase);
    _getItems = fields.Select(f => new FieldItem(f) { IsChecked = remembered.Contains(f.Name) }).ToList();
    foreach (var item in _getItems) item.PropertyChanged += (_, _) => UpdateGetCount();
    GetFieldList.ItemsSource = _getItems;
    // Reapplies the current search text to the new items, without the ticked-only limit.
    ApplyFilter(GetFieldList, GetSearch.Text);
    UpdateGetCount();

    var single = fields.Where(f => f.Type == RelativityFieldType.FixedLengthText).ToList();
    // The "Work it out automatically" entry is offered only when no fixed-length text field is
    // marked as the identifier. Otherwise the identifier field itself is selected.
    GetIdentifierCombo.ItemsSource = FieldChoices(
        single, fields.Any(f => f.IsIdentifier) ? null : "Work it out automatically");
    Select(GetIdentifierCombo, c => c.Value?.IsIdentifier ?? false);
}

    private async Task LoadObjectTypesAsync(WorkspaceData ws)
{
    // The client is captured before the await, so a client swapped in meanwhile isn't used for
    // this workspace.
    var client = _client;
    if (client is null) return;
    try
    {
        var kinds = await client.ListObjectTypesAsync(ws.Workspace.ArtifactId);
        // Drops the result if another workspace was opened during the read, since _ws would no
        // longer be this object.
        if (!ReferenceEquals(_ws, ws)) return;
        var choices = new List<Choice<RelativityObjectType?>> { new(null, "Documents") };
        // Non-document types are sorted by name ignoring case. For example, Custodian, Document
        // and Batch give Documents, Batch records, Custodian records.
        choices.AddRange(kinds.Where(t => !t.IsDocument).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Select(t => new Choice<RelativityObjectType?>(t, $"{t.Name} records")));
        var picked = (GetTypeCombo.SelectedItem as Choice<RelativityObjectType?>)?.Value;
        _filling = true;
        GetTypeCombo.ItemsSource = choices;
        // Keeps the current pick by ArtifactTypeId, falling back to Documents.
        GetTypeCombo.SelectedItem = choices.FirstOrDefault(c => c.Value?.ArtifactTypeId == picked?.ArtifactTypeId)
                                    ?? choices[0];
        _filling = false;
    }
    catch (RelativityException) { }
    catch (HttpRequestException) { }
}

    private void ShowGetType(RelativityObjectType? type)
{
    // Documents (null or a document type) show search, family and file options. Any other type
    // hides them, and type! holds because documents is false only when type is non-null.
    var documents = type is null || type.IsDocument;
    GetSearchPanel.Visibility = Vis(documents);
    GetFamilyPanel.Visibility = Vis(documents);
    GetFilesCard.Visibility = Vis(documents);
    GetTypeHint.Visibility = Vis(!documents);
    GetTypeHint.Text = documents ? ""
        : $"Every {type!.Name} record comes in as a row, named by the field picked below. "
          + "They have no files or families.";
}

private async void GetTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
    // Ignored while code refills the list, or when no workspace or client is open.
    if (_filling || _ws is not { } ws || _client is not { } client) return;
    // Cancels any pending field read, including when switching back to Documents, so a slower
    // earlier reply can't overwrite the list.
    _typeFieldsCancel?.Cancel();
    var type = (GetTypeCombo.SelectedItem as Choice<RelativityObjectType?>)?.Value;
    ShowGetType(type);
    if (type is null || type.IsDocument)
    {
        FillGetFields(ws.Fields);
        return;
    }
    var cancel = _typeFieldsCancel = new CancellationTokenSource();
    GetFieldCount.Text = $"Reading the {type.Name} fields…";
    try
    {
        var fields = await client.ListFieldsAsync(ws.Workspace.ArtifactId, type.ArtifactTypeId, cancel.Token);
        // Checked after the await, because the user may have changed type or workspace meanwhile.
        if (cancel.IsCancellationRequested || !ReferenceEquals(_ws, ws)) return;
        FillGetFields(fields);
        // Prefers the identifier field, or else a field named exactly "Name".
        Select(GetIdentifierCombo, c => c.Value?.IsIdentifier == true || c.Value?.Name == "Name");
    }
    catch (OperationCanceledException) { }
    catch (Exception error) when (error is RelativityException or HttpRequestException)
    {
        // For HTTP errors, only the prefix is shown, since only RelativityException supplies a
        // message here.
        if (cancel.IsCancellationRequested) return;
        GetFieldCount.Text = $"Couldn't read the {type.Name} fields. "
                             + ((error as RelativityException)?.Message);
    }
}

    private void UpdateGetCount()
    {
        // An empty list shows nothing; otherwise the ticked count uses N0 grouping, such as "1,200
        // of …".
        var ticked = _getItems.Count(i => i.IsChecked);
        GetFieldCount.Text = _getItems.Count == 0
            ? ""
            : $"{ticked:N0} of {Plural.Of(_getItems.Count, "field")} ticked.";
    }

    private static void ApplyFilter(ListBox list, string text, bool tickedOnly = false)
{
    if (list.ItemsSource is null) return;
    // The default view belongs to the collection, so the filter applies to every control showing
    // that same collection.
    var view = CollectionViewSource.GetDefaultView(list.ItemsSource);
    var find = text.Trim();
    // With no text and no ticked-only limit, the filter is cleared so all items show. Otherwise,
    // non-FieldItem items are hidden and names match by substring ignoring case, so "date" matches
    // "Sent Date".
    view.Filter = find.Length == 0 && !tickedOnly ? null
        : o => o is FieldItem item && (!tickedOnly || item.IsChecked)
               && (find.Length == 0 || item.Name.Contains(find, StringComparison.OrdinalIgnoreCase));
}
    #endregion
}
