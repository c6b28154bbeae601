using System.Diagnostics;
using System.Runtime.CompilerServices;
using Dashboard.Services;
using Dashboard.Services.Update;
using Xunit;

namespace Dashboard.Tests;

/// <summary>
/// The update server stand-in (stubs/update_server/server.py) on a free port of 127.0.0.1, serving a demo
/// root: app channels testing 9.0.0.0, stable 1.0.0.0 (this build's version), "bad" (no valid version), and
/// the jalnera/stable firmware 5_99_1. The settings point both services at it.
/// </summary>
public sealed class UpdateServer : IDisposable
{
    public static readonly string Repo = FindRepo();
    public readonly string Root = Directory.CreateTempSubdirectory("dash-upd").FullName;
    public readonly string Base;
    readonly Process _server;

    public UpdateServer()
    {
        foreach (var (ch, v) in new[] { ("testing", "9.0.0.0"), ("stable", "1.0.0.0"), ("bad", "9.0.0.0") })
            Python("stubs/update_server/server.py", "--make-demo", Root, "--app-channel", ch, "--app-version", v).WaitForExit();
        File.WriteAllText(Path.Combine(Root, "app", "bad", "version.txt"), "nonsense");
        _server = Python("stubs/update_server/server.py", "--port", "0", "--root", Root);
        // First line: "update server on http://127.0.0.1:<port> (root …)".
        Base = _server.StandardOutput.ReadLine()!.Split(' ')[3];
    }

    /// <summary>Points the settings at the server (tests in other classes may have saved fresh settings).</summary>
    public void Point()
    {
        var s = SettingsStore.Load();
        s.AppUpdateUrl = Base + "/appchannel";
        s.FirmwareUpdateUrl = Base + "/firmware";
        SettingsStore.Save(s);
    }

    public static Process Python(params string[] args)
    {
        var psi = new ProcessStartInfo("python3") { WorkingDirectory = Repo, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    /// <summary>The checkout this file was built from (the tests may be built outside it).</summary>
    static string FindRepo([CallerFilePath] string src = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(src)!, "..", ".."));

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }
}

/// <summary>Tests against the update server; they run alone because they point the shared settings at it.</summary>
[CollectionDefinition("update server", DisableParallelization = true)]
public sealed class UpdateServerCollection : ICollectionFixture<UpdateServer> { }

/// <summary>App update: channel check, download with progress and SHA-256 check.</summary>
[Collection("update server")]
public class UpdateTests(UpdateServer server)
{
    [Fact]
    public async Task Check_answers_for_the_chosen_channel()
    {
        server.Point();
        // "beta" is asked for as "testing", where 9.0.0.0 is newer than this build (1.0.0.0).
        var beta = await new AppUpdateService("beta").CheckAsync();
        Assert.Equal((AppUpdateKind.UpdateAvailable, "9.0.0.0", "Version 9.0.0.0"), (beta.Kind, beta.Version, beta.NotesEn));
        var stable = await new AppUpdateService("stable").CheckAsync();
        Assert.Equal((AppUpdateKind.UpToDate, "1.0.0.0"), (stable.Kind, stable.Version));
        // A manifest without a valid version and a channel the server doesn't know: no answer, never an offer.
        Assert.Equal(AppUpdateKind.Unknown, (await new AppUpdateService("bad").CheckAsync()).Kind);
        Assert.Equal(AppUpdateKind.Unknown, (await new AppUpdateService("nightly").CheckAsync()).Kind);
    }

    [Fact]
    public async Task Download_reports_progress_and_keeps_only_a_file_whose_sha256_matches()
    {
        server.Point();
        var svc = new AppUpdateService("testing");
        var r = await svc.CheckAsync();
        var progress = new List<double>();
        var file = await svc.DownloadAsync(r, new SyncProgress(progress.Add));
        Assert.NotNull(file);
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.Root, "app", "testing", "TaldaLorDashboardSetup_9.0.0.0.sh")), File.ReadAllBytes(file));
        Assert.Equal(1.0, progress[^1]);

        Assert.Null(await svc.DownloadAsync(r with { Sha256 = new string('0', 64) }));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void Channel_blank_is_the_build_channel()
    {
        Assert.Equal(("stable", "stable"), (new AppUpdateService(" ").Channel, new AppUpdateService(null).BuildChannel));
    }

    /// <summary>Progress that reports on the calling thread (Progress&lt;T&gt; posts to a context the test doesn't run).</summary>
    sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
