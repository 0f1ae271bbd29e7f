/*
 * Shared test helpers. TestData gives each test a new data folder through XDG_DATA_HOME. Ui runs
 * test bodies on one STA WinForms message-loop thread and polls conditions. ServerFixture starts
 * the built server process once for the "server" collection and points the app's API and update
 * URLs at it. Family registers parents and pairs child PCs. Parallel runs are turned off because
 * tests change process-wide environment variables and share the one UI thread.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TalneTec.App;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A data folder of the test's own (Store.Dir follows XDG_DATA_HOME under Mono).</summary>
public static class TestData
{
    public static string Fresh()
    {
        // The Guid's "N" form gives a unique folder name for each call; folders are not deleted
        // here.
        var dir = Path.Combine(Path.GetTempPath(), "talnetec-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The variable is process-wide, so every Store call uses this folder until the next Fresh.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        return dir;
    }
}

/// <summary>Runs test code on one WinForms message-loop thread shared by all tests, as the app's UI thread.</summary>
public static class Ui
{
    /// <summary>
    /// Lazy starts the loop thread on the first Run, and only once.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> Loop = new(() =>
    {
        SynchronizationContext? sync = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // The WinForms context is created on the loop thread itself, so work posted to it runs
            // there.
            sync = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(sync);
            ready.Set();
            // Application.Run without a form keeps the loop going for the life of the process. The
            // thread is a background thread, so it does not keep the process alive.
            Application.Run();
        }) { IsBackground = true };
        // WinForms needs a single-threaded apartment thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waits for the thread to assign sync, so the value returned is never null.
        ready.Wait();
        return sync!;
    });

    public static void Run(Func<Task> body, int timeoutSeconds = 90)
    {
        var done = new TaskCompletionSource<bool>();
        // Post queues the body onto the loop; its awaits resume on the loop thread, as UI code
        // would.
        Loop.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        // This blocks the test thread, not the loop. If the body faulted, Wait throws an
        // AggregateException wrapping its exception.
        if (!done.Task.Wait(TimeSpan.FromSeconds(timeoutSeconds)) ) throw new TimeoutException("UI test did not finish");
    }

    /// <summary>Lets the message loop run until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int timeoutSeconds = 20, string what = "condition")
    {
        // Polls every 50 ms. Each await yields to the message loop, so forms keep drawing and
        // timers keep firing while the test waits.
        var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!condition())
        {
            // The deadline is checked only after the condition is false, so a condition that holds
            // at the last poll still passes.
            if (DateTime.UtcNow > end) throw new TimeoutException("timed out waiting for " + what);
            await Task.Delay(50);
        }
    }
}

/// <summary>Runs the built stand-in server on a free loopback port and points the app at it.</summary>
public sealed class ServerFixture : IDisposable
{
    private readonly Process _server;
    public string Url { get; }
    public string ManifestPath { get; } = Path.Combine(Path.GetTempPath(), "talnetec-manifest-" + Guid.NewGuid().ToString("N") + ".json");

    public ServerFixture()
    {
        var dll = FindServer();
        // Binding to port 0 lets the system pick a free port, which is read and then released for
        // the server to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        var start = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // Tells the server which file to serve as the update manifest; UpdateTests deletes and
        // writes this file.
        start.EnvironmentVariables["TALNETEC_STUB_MANIFEST"] = ManifestPath;
        _server = Process.Start(start)!;
        // Output is read and thrown away, so full redirected pipes do not block the server.
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        // The environment is set before the wait below, so the app code in every test uses this
        // server.
        Environment.SetEnvironmentVariable("TALNETEC_API_URL", Url);
        Environment.SetEnvironmentVariable("TALNETEC_UPDATE_URL", Url + "/download/update-stable.json");
        using var http = new HttpClient();
        // Retries every 200 ms. The filter stops catching at i = 100, so after 101 tries (about 20
        // s) the error escapes and the fixture fails.
        for (var i = 0; ; i++)
        {
            try { http.GetAsync(Url + "/download/update-stable.json").Result.Dispose(); break; }
            catch when (i < 100) { Thread.Sleep(200); }
        }
    }

    private static string FindServer()
    {
        // Walks up from the test's output folder to the repository folder that holds the server's
        // bin directory.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var bin = Path.Combine(dir.FullName, "stubs", "TalneTec.Server", "bin");
            if (Directory.Exists(bin))
                return Directory.GetFiles(bin, "TalneTec.Server.dll", SearchOption.AllDirectories)
                    .OrderByDescending(File.GetLastWriteTimeUtc).First();
        }
        throw new FileNotFoundException("build stubs/TalneTec.Server first");
    }

    public void Dispose()
    {
        // Errors on kill or delete are ignored, so disposal does not fail the test run.
        try { _server.Kill(); _server.WaitForExit(5000); } catch { }
        try { File.Delete(ManifestPath); } catch { }
    }
}

/// <summary>
/// Ties the name "server" to one shared ServerFixture instance for every class marked with it.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }

/// <summary>A family on the stand-in and a child's PC paired to it by its code.</summary>
internal static class Family
{
    /// <summary>
    /// Every family uses the same password, so accounts differ only by email.
    /// </summary>
    public const string Pin = "2468", Password = "password123";

    /// <summary>
    /// An email with "p", the tag, and the first 10 hex characters of a new Guid.
    /// </summary>
    public static string NewEmail(string tag = "") => "p" + tag + Guid.NewGuid().ToString("N")[..10] + "@example.com";

    /// <summary>A signed-in parent of a new family with, unless asked not to, the trial started and the family PIN.</summary>
    public static async Task<ParentService> NewParent(string email, bool withPin = true, ParentService? parent = null, bool trial = true)
    {
        // A caller can pass an existing service; by default each parent gets its own device id.
        parent ??= new ParentService(new Settings { DeviceId = "dev_parent_" + Guid.NewGuid().ToString("N") });
        var (ok, _, error) = await parent.RegisterWithEmail("Nguyen", "Me", email, Password);
        Assert.True(ok, error);
        if (trial) await parent.StartTrial();
        // An empty string is passed as the current PIN, since the new family has none.
        if (withPin) await parent.SaveUserPinAsync("", Pin);
        return parent;
    }

    /// <summary>The parent types the code the child's PC shows; the PC's status poll takes it from there.</summary>
    public static async Task Pair(ParentService parent, ChildService child)
    {
        // The code starts with "ST-" once the child PC has received it from the server.
        await Ui.Until(() => child.PairingCode.StartsWith("ST-"), what: "pairing code");
        Assert.True(await parent.PairDevice(child.PairingCode, "Minh"), parent.Banner);
        // Active becomes true only when the child's status poll sees the pairing.
        await Ui.Until(() => child.Active, what: "paired");
    }

    public static async Task<(ParentService parent, ChildService child, Settings cfg)> Paired(string? email = null, bool withPin = true)
    {
        var parent = await NewParent(email ?? NewEmail(), withPin);
        var cfg = new Settings { Mode = "child" };
        var child = new ChildService(cfg);
        // Start begins the child's pairing and status calls to the server.
        child.Start();
        await Pair(parent, child);
        // Waits for the live channel as well, so tests start from a fully connected child.
        await Ui.Until(() => child.Connected, what: "live channel");
        return (parent, child, cfg);
    }
}
