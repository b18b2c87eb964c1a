/*
 * Tests the JSON file stores against real files in a new temporary folder for each path.
 * JsonProfileStore is checked for ordering, stamp-based concurrency, cleanup on load and refusal
 * of other store versions. JsonConnectionDraftStore is checked for a round trip and a range limit.
 * The first and last tests never create the folder themselves, so their successful saves show that
 * the store creates it.
 */
using System.Text.Json;
using XRemote.Abstractions;
using XRemote.Core;

namespace XRemote.Tests;

public sealed class CoreStoreTests
{
    /// <summary>
    /// A new GUID folder for each call keeps tests from sharing files. Only the path is built here;
    /// nothing is created.
    /// </summary>
    private static string TempFile(string name) => Path.Combine(Path.GetTempPath(), "xremote-tests-" + Guid.NewGuid().ToString("N"), name);

    [Fact]
    public async Task ProfileStore_saves_lists_sorted_updates_optimistically_and_deletes()
    {
        using var store = new JsonProfileStore(TempFile("profiles.json"));
        var beta = Profile("beta");
        var alpha = Profile("Alpha");
        Assert.True((await store.SaveAsync(beta)).IsSuccess);
        Assert.True((await store.SaveAsync(alpha)).IsSuccess);
        // Listing sorts by display name ignoring case, so 'Alpha' comes before 'beta' even though
        // it was saved second.
        Assert.Equal(["Alpha", "beta"], (await store.ListAsync()).Value!.Select(p => p.DisplayName));

        var renamed = alpha with { DisplayName = "Alpha 2", UpdatedAtUtc = alpha.UpdatedAtUtc.AddMinutes(1) };
        // The second argument is the UpdatedAtUtc the caller last read. It matches the stored
        // value, so the save succeeds and the stored stamp moves on by one minute.
        Assert.True((await store.SaveAsync(renamed, alpha.UpdatedAtUtc)).IsSuccess);
        // The old stamp no longer matches, so this save is a Conflict and 'Alpha 2' stays stored.
        Assert.Equal(FailureKind.Conflict, (await store.SaveAsync(renamed with { DisplayName = "stale" }, alpha.UpdatedAtUtc)).Failure);
        Assert.Equal("Alpha 2", (await store.GetAsync(alpha.ProfileId)).Value!.DisplayName);

        // Delete checks the stamp in the same way. A stamp one day old conflicts, and the current
        // stamp deletes and returns true.
        Assert.Equal(FailureKind.Conflict, (await store.DeleteAsync(beta.ProfileId, beta.UpdatedAtUtc.AddDays(-1))).Failure);
        Assert.True((await store.DeleteAsync(beta.ProfileId, beta.UpdatedAtUtc)).Value);
        Assert.Equal(FailureKind.ProfileNotFound, (await store.GetAsync(beta.ProfileId)).Failure);
    }

    [Fact]
    public async Task ProfileStore_drops_public_history_on_load_and_refuses_other_store_versions()
    {
        var path = TempFile("profiles.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A public-mode profile written with a recent connection. On load the store drops the
        // history and writes the file back without it.
        var kiosk = Profile("kiosk") with
        {
            Options = new ConnectionOptions { Session = new SessionOptions { PublicMode = true }, Experience = new ExperienceOptions { PersistentBitmapCache = false } },
            RecentConnection = new ConnectionHistory { AttemptedAtUtc = DateTimeOffset.UtcNow.AddHours(-1), Outcome = ConnectionAttemptOutcome.Succeeded },
        };
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Web defaults produce camelCase names, which matches the 'recentConnection' key checked
        // below.
        File.WriteAllText(path, JsonSerializer.Serialize(new JsonProfileStore.ProfileDocument { Profiles = [kiosk] }, web));
        using (var store = new JsonProfileStore(path))
            Assert.Null((await store.ListAsync()).Value!.Single().RecentConnection);
        Assert.DoesNotContain("recentConnection", File.ReadAllText(path));

        // An unknown storeVersion fails both reading and saving as SchemaUnsupported, and the file
        // is left exactly as it was written.
        const string future = """{"storeVersion":2,"profiles":[]}""";
        File.WriteAllText(path, future);
        using var other = new JsonProfileStore(path);
        Assert.Equal(FailureKind.SchemaUnsupported, (await other.ListAsync()).Failure);
        Assert.Equal(FailureKind.SchemaUnsupported, (await other.SaveAsync(Profile("new"))).Failure);
        Assert.Equal(future, File.ReadAllText(path));
    }

    [Fact]
    public async Task DraftStore_restores_the_last_input_and_refuses_an_out_of_range_draft()
    {
        using var store = new JsonConnectionDraftStore(TempFile("draft.json"));
        // Before the first save there is no draft, and Load succeeds with null.
        Assert.Null((await store.LoadAsync()).Value);
        var draft = new ConnectionDraft { DisplayName = "office", EndpointInput = "host.example:3390", UserNameHint = "alice", Domain = "CORP", RecentEndpoints = ["host.example:3390", "other.example"] };
        Assert.True((await store.SaveAsync(draft)).Value);
        var loaded = (await store.LoadAsync()).Value!;
        // RecentEndpoints is compared separately because record equality compares the array
        // reference, not its contents.
        Assert.Equal(draft with { RecentEndpoints = loaded.RecentEndpoints }, loaded);
        Assert.Equal(draft.RecentEndpoints, loaded.RecentEndpoints);

        // Eleven recent endpoints is over the limit, so the save fails and the earlier draft is
        // still what Load returns.
        var tooMany = draft with { RecentEndpoints = Enumerable.Range(0, 11).Select(i => $"h{i}.example").ToArray() };
        Assert.Equal(FailureKind.InvalidInput, (await store.SaveAsync(tooMany)).Failure);
        Assert.Equal("office", (await store.LoadAsync()).Value!.DisplayName);
    }
}
