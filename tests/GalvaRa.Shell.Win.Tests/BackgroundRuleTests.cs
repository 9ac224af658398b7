/*
 * Tests the rules that gate the update check, the rule-pack download, model leasing and seeding,
 * and start-argument parsing, using in-memory fakes and a temporary folder. Each update test
 * builds an AppUpdater over the Feed fake. It then changes captured locals between calls, and the
 * constructor's lambdas read the new values on the next check. Model files come from the Model
 * helper, which pairs random bytes with their true size and SHA-256. Tests then break the size,
 * hash or bytes to see a lease or copy refused. All files live under _root, which Dispose deletes.
 */
using System.Security.Cryptography;
using GalvaRa.Shell.Win;

namespace GalvaRa.Shell.Win.Tests;

/// <summary>The rules behind the background and command-line jobs: when an update check goes on, which
/// model file is taken, and which start arguments are refused.</summary>
public sealed class BackgroundRuleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp folder and never
    /// sees another test's files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("galvara-rules-").FullName;

    [Fact]
    public async Task A_timed_check_waits_while_off_and_any_check_while_busy_or_short_of_disk()
    {
        var feed = new Feed { Offer = new("2.0.0", 100, false, new object()) };
        // The lambdas below capture these locals, so reassigning busy or free changes what the
        // same updater sees on its next call.
        var (enabled, busy, free) = (false, true, 4L << 30);
        var ready = new List<string>();
        // startTimer: false stops the updater from checking on its own. Only the explicit
        // CheckAsync calls reach the feed, which keeps the Checks and Downloads counts exact.
        var updater = new AppUpdater(feed, () => busy, () => enabled, (_, _) => { }, ready.Add, _ => free, startTimer: false);
        Assert.Equal("disabled", await updater.CheckAsync("timer"));
        // A check the user asks for runs though the timed one is off, but not during a dictation.
        Assert.Equal("busy", await updater.CheckAsync("request", manual: true));
        // Neither refusal reached the feed: disabled and busy are both decided before the engine's
        // CheckAsync is called.
        Assert.Equal(0, feed.Checks);
        busy = false;
        // 4 GiB free (4L << 30) is refused here as low_disk, and the refusal comes before any
        // download starts.
        Assert.Equal("low_disk", await updater.CheckAsync("request", manual: true));
        Assert.Equal(0, feed.Downloads);
        // Free space that cannot be read does not hold the download back.
        free = -1;
        // The downloaded version is reported once through the ready callback, here ready.Add.
        Assert.Equal("downloaded", await updater.CheckAsync("request", manual: true));
        Assert.Equal(["2.0.0"], ready);

        // The rule pack is fetched only by an installed copy with the check on.
        var log = new List<string>();
        // Each gate is tried false while the other is true, in both orders; both give disabled.
        Assert.Equal("disabled", await new KuralPaketiIndirici(_root, "kararli", () => false, () => true, () => "", (name, _) => log.Add(name)).CheckAsync());
        Assert.Equal("disabled", await new KuralPaketiIndirici(_root, "kararli", () => true, () => false, () => "", (name, _) => log.Add(name)).CheckAsync());
        // The empty log shows that neither refused pack check raised a named event.
        Assert.Empty(log);
    }

    [Fact]
    public async Task A_staged_update_stays_ready_while_listed_and_is_discarded_once_the_feed_drops_it()
    {
        // A size-0 candidate is already staged in the engine before the updater exists.
        var staged = new UpdateCandidate("2.0.0", 0, false, new object());
        var feed = new Feed { Pending = staged, Listed = { "2.0.0" } };
        var ready = new List<string>();
        var withdrawn = 0;
        var updater = new AppUpdater(feed, () => false, () => true, (_, _) => { }, ready.Add, _ => -1, startTimer: false, withdrawn: () => withdrawn++);
        // The constructor reports the staged version as ready before any check runs.
        Assert.Equal(["2.0.0"], ready);
        Assert.Equal("ready", await updater.CheckAsync("timer"));
        feed.Offer = staged;
        // Offering the staged version again starts no download and discards nothing.
        Assert.Equal("ready", await updater.CheckAsync("timer"));
        Assert.Equal((0, 0), (feed.Downloads, feed.Discards));

        feed.Offer = null;
        feed.Listed.Clear();
        // Once the version is neither offered nor listed, the check answers withdrawn.
        Assert.Equal("withdrawn", await updater.CheckAsync("timer"));
        // Withdrawal discards the staged candidate once, calls the withdrawn callback once and
        // clears ReadyVersion.
        Assert.Equal((1, 1, null), (feed.Discards, withdrawn, updater.ReadyVersion));
    }

    [Fact]
    public async Task A_download_answers_at_once_starts_no_second_check_and_if_it_fails_is_never_ready()
    {
        // Download starts as a pending source, so the download stays in flight until the test ends
        // it. The size 1_572_864 is 1.5 MiB.
        var feed = new Feed { Offer = new("2.0.0", 1_572_864, true, new object()), Download = new() };
        // RunContinuationsAsynchronously keeps the awaiting test from running inline inside the
        // updater's event callback when the result is set.
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var updater = new AppUpdater(feed, () => false, () => true,
            (name, data) => { if (name == "update_check") ended.TrySetResult(data!.ToString()!); }, _ => { }, _ => -1, startTimer: false);
        // The first ask answers found with the size at once, without waiting for the download.
        Assert.Equal(new UpdateAnswer("found", 1_572_864), await updater.AskAsync("request"));
        // A second ask during the pending download reports downloading with the same size.
        Assert.Equal(new UpdateAnswer("downloading", 1_572_864), await updater.AskAsync("request"));
        // A timed check during the download answers running and does not reach the feed, so Checks
        // stays 1.
        Assert.Equal("running", await updater.CheckAsync("timer"));
        Assert.Equal(1, feed.Checks);

        feed.Download.SetException(new IOException("kesildi"));
        // The failure appears in the update_check event as error:IOException. The 30-second limit
        // keeps a hang from stalling the run.
        Assert.Contains("result = error:IOException", await ended.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal(("failed", null), (updater.Stage, updater.ReadyVersion));
        // The failed pass frees the next one, which fetches the version again.
        feed.Download = new();
        // An already completed source lets the next download finish at once.
        feed.Download.SetResult();
        Assert.Equal("downloaded", await updater.CheckAsync("timer"));
        // After success the stage returns to idle and 2.0.0 is ready.
        Assert.Equal(("idle", "2.0.0"), (updater.Stage, updater.ReadyVersion));
    }

    [Fact]
    public void A_model_is_leased_only_at_its_size_and_hash_and_its_stamp_lapses_once_the_file_changes()
    {
        var (model, bytes, identity) = Model("model.bin");
        var stampPath = Path.Combine(_root, "Config", "model-verified.json");
        // No stamp file exists yet; it will be written under _root/Config.
        var stamp = new ModelVerificationStamp(stampPath);
        // One byte short of the real size is refused, as is a hash that does not match the file.
        Assert.Null(HandleAnchoredModelFile.TryAcquireReadLease(model, identity with { SizeBytes = bytes.Length - 1 }, stamp));
        Assert.Null(HandleAnchoredModelFile.TryAcquireReadLease(model, identity with { Sha256 = Convert.ToHexString(new byte[32]) }, stamp));
        // A refused lease writes no stamp.
        Assert.False(File.Exists(stampPath));

        // The first lease hashes every byte and stamps the file; writers are shut out while it is held.
        using (var lease = HandleAnchoredModelFile.TryAcquireReadLease(model, identity, stamp))
        {
            // CheckDeferred false means this lease hashed the whole file itself.
            Assert.False(lease!.CheckDeferred);
            // Opening the file for writing fails even with ReadWrite sharing, so the lease's
            // handle denies write sharing while it is open.
            Assert.Throws<IOException>(() => new FileStream(model, FileMode.Open, FileAccess.Write, FileShare.ReadWrite).Dispose());
        }
        // The second lease finds a matching stamp and defers the full hash.
        using (var lease = HandleAnchoredModelFile.TryAcquireReadLease(model, identity, stamp))
            Assert.True(lease!.CheckDeferred);

        // Rewritten at the same size: the stamp no longer fits, the full hash refuses it and the stamp goes.
        bytes[^1] ^= 1;
        File.WriteAllBytes(model, bytes);
        Assert.Null(HandleAnchoredModelFile.TryAcquireReadLease(model, identity, stamp));
        Assert.False(File.Exists(stampPath));
    }

    [Fact]
    public void An_offline_seed_is_copied_only_when_it_is_the_model_and_a_differing_copy_is_never_published()
    {
        // The seed is written as seed.bin, but the identity names model.bin, which is the name the
        // copy gets under Models.
        var (seed, bytes, identity) = Model("seed.bin");
        identity = identity with { FileName = "model.bin" };
        var root = Path.Combine(_root, "Models");
        var materializer = new OfflineModelSeedMaterializer();
        // Flipping one bit keeps the size but breaks the hash.
        bytes[0] ^= 1;
        File.WriteAllBytes(seed, bytes);
        // A seed that is not the model throws MODEL_SEED_INVALID, and no model.bin is published.
        Assert.Equal("MODEL_SEED_INVALID", Assert.Throws<InvalidDataException>(() => materializer.Materialize(seed, root, identity)).Message);
        Assert.False(File.Exists(Path.Combine(root, "model.bin")));

        // Flipping the same bit back restores the original bytes.
        bytes[0] ^= 1;
        File.WriteAllBytes(seed, bytes);
        var copy = materializer.Materialize(seed, root, identity);
        Assert.Equal(OfflineModelMaterializationStatus.Materialized, copy.Status);
        Assert.Equal(bytes, File.ReadAllBytes(copy.ModelPath));
        // A second run finds the published copy valid and copies nothing.
        Assert.Equal(OfflineModelMaterializationStatus.ExistingValid, materializer.Materialize(seed, root, identity).Status);
        // A damaged copy is replaced from the seed.
        File.WriteAllBytes(copy.ModelPath, new byte[bytes.Length]);
        Assert.Equal(OfflineModelMaterializationStatus.Materialized, materializer.Materialize(seed, root, identity).Status);
        Assert.Equal(bytes, File.ReadAllBytes(copy.ModelPath));
        // No .partial working files are left in the models folder after these runs.
        Assert.Empty(Directory.GetFiles(root, "*.partial"));

        var partial = Path.Combine(root, "other.partial");
        File.WriteAllBytes(partial, new byte[bytes.Length]);
        // A right-sized file with the wrong content is refused, and the target name is never
        // created.
        Assert.False(HandleAnchoredModelFile.VerifyAndPublish(partial, Path.Combine(root, "other.bin"), identity));
        Assert.False(File.Exists(Path.Combine(root, "other.bin")));
    }

    [Fact]
    public void Start_arguments_outside_their_forms_are_refused()
    {
        // A second start hands on only a plain start or one task number from 1 to 255.
        const string task = SingleInstanceActivation.TaskArgument;
        // No arguments maps to OpenDesktop; the task argument followed by 4 maps to Dictate.
        Assert.Equal(SingleInstanceActivation.OpenDesktop, SingleInstanceActivation.CommandFor([]));
        Assert.Equal(SingleInstanceActivation.Dictate, SingleInstanceActivation.CommandFor([task, "4"]));
        // Refused forms: the background switch, a missing number, 0 and 256 (out of range), a
        // non-number, a trailing extra argument, and the reversed order.
        foreach (var args in new[] { ["--background"], [task], [task, "0"], [task, "256"], [task, "dikte"], [task, "4", "--background"], new[] { "4", task } })
            Assert.Null(SingleInstanceActivation.CommandFor(args));

        // The overlay is let out only for a plain start or the background switch alone.
        Assert.Equal(PlacementLaunchMode.Normal, PlacementLaunchModeParser.Parse(["--BACKGROUND"]));
        Assert.Equal(PlacementLaunchMode.Disabled, PlacementLaunchModeParser.Parse(["--background", "--selftest"]));
        Assert.Equal(PlacementLaunchMode.Disabled, PlacementLaunchModeParser.Parse(["--selftest"]));

        // A replay takes one rule-pack source and a data root that is a local folder below a drive.
        Assert.Equal("paket_cakisma", Assert.Throws<ArgumentException>(() => ReplayTextOptions.Resolve(
            ["--kural-paketi-kullanici", "a.json", "--replay-kural-paketi", "b.json"], () => true, () => true, () => true)).Message);
        // Without --replay, Select returns null even when a data root is given.
        Assert.Null(ReplayDataPaths.Select(["--veri-kok", _root], selftest: true));
        // A bare drive root, as returned by Path.GetPathRoot, is refused.
        Assert.Equal("veri_kok_gecersiz", Assert.Throws<ArgumentException>(() => Root(Path.GetPathRoot(_root)!)).Message);
        // A relative path, a UNC share and a path stepping up with ".." are each refused, and the
        // message starts with its code.
        Assert.StartsWith("PATH_ABSOLUTE_LOCAL_REQUIRED", Assert.Throws<ArgumentException>(() => Root("veri")).Message);
        Assert.StartsWith("PATH_ABSOLUTE_LOCAL_REQUIRED", Assert.Throws<ArgumentException>(() => Root(@"\\sunucu\pay\veri")).Message);
        Assert.StartsWith("PATH_TRAVERSAL_REJECTED", Assert.Throws<ArgumentException>(() => Root(Path.Combine(_root, "..", "veri"))).Message);
    }

    /// <summary>
    /// Resolves a data root as a replay self-test would.
    /// </summary>
    private static GalvaRa.Core.AppPaths? Root(string root) => ReplayDataPaths.Select(["--replay", "--veri-kok", root], selftest: true);

    /// <summary>A small model file and the identity that names it.</summary>
    private (string Path, byte[] Bytes, ModelFileIdentity Identity) Model(string name)
    {
        // 64 KiB of random bytes gives each call a distinct file and hash.
        var bytes = RandomNumberGenerator.GetBytes(64 * 1024);
        var path = Path.Combine(_root, name);
        File.WriteAllBytes(path, bytes);
        return (path, bytes, new ModelFileIdentity(name, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes))));
    }

    /// <summary>A release feed and install held in memory.</summary>
    private sealed class Feed : IUpdateEngine
    {
        /// <summary>
        /// Reports as installed, so the installed-only gates pass.
        /// </summary>
        public bool IsInstalled => true;
        public string CurrentVersion => "1.0.0";
        public string InstallRoot => AppContext.BaseDirectory;
        /// <summary>
        /// A test that does not set Pending leaves it null, meaning nothing is staged.
        /// </summary>
        public UpdateCandidate Pending { get; init; } = null!;
        public UpdateCandidate? Offer { get; set; }
        public List<string> Listed { get; } = [];
        /// <summary>
        /// Defaults to an already completed source, so DownloadAsync finishes at once unless a test
        /// swaps in a pending one.
        /// </summary>
        public TaskCompletionSource Download { get; set; } = Done();
        public int Checks, Downloads, Discards;

        /// <summary>
        /// Counts the call and returns whatever Offer holds at that moment.
        /// </summary>
        public Task<UpdateCandidate> CheckAsync() { Checks++; return Task.FromResult(Offer!); }
        /// <summary>
        /// Counts the call and returns the current Download task; completing or failing that source
        /// ends the download.
        /// </summary>
        public Task DownloadAsync(UpdateCandidate candidate, CancellationToken token) { Downloads++; return Download.Task; }
        public void ApplyAfterExit(UpdateCandidate candidate, bool restart) { }
        public bool Lists(string version) => Listed.Contains(version);
        public void Discard(UpdateCandidate pending) => Discards++;

        private static TaskCompletionSource Done() { var done = new TaskCompletionSource(); done.SetResult(); return done; }
    }

    /// <summary>
    /// Removes the temp folder and everything the test wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);
}
