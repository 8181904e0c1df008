/*
 * The host for the job tests: the plug-in is loaded once per test process through the stand-ins
 * (Harmony patches are process-wide), and each test gets a fresh home and small helpers to play
 * the page, look into bags and read the log.
 */
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameCore.Stand;
using StorageHub.Core;
using UnityEngine;
using Xunit;

namespace StorageHub.Tests.Jobs;

/// <summary>Every job test runs in this one collection, one after another.</summary>
[CollectionDefinition(Name)]
public sealed class JobCollection : ICollectionFixture<JobHost>
{
    public const string Name = "jobs";
}

/// <summary>The toolkit, Stacking and the plug-in, loaded once over a sample home.</summary>
public sealed class JobHost : IDisposable
{
    public const string Prefix = "slmod|storagehub|";
    public const string BrokenKeepText = "{\"version\": 2, \"keep\": []}";
    public const long Bag = 1, Fridge = 1001, Shelf = 1002, Rack = 1003, Basket = 1004, Hub = 1005, Drone = 1006;

    public static readonly string HomePath = FindHome();

    private readonly string _root = Path.Combine(Path.GetTempPath(), "storagehub-jobs-" + Guid.NewGuid().ToString("N"));
    private long _logMark;

    public JobHost()
    {
        Paths.BepInExRootPath = _root;
        Paths.ConfigPath = Path.Combine(_root, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // A keep list this version does not read, so the load has to copy it aside (job 6).
        File.WriteAllText(KeepPath, BrokenKeepText);
        ExiledToolkit.Toolkit.Install();
        // Loads Stacking's assembly before the mod scans for it.
        GC.KeepAlive(typeof(Stacking.UnitMoves));
        Home.Load(HomePath);
        Plugin = IL2CPPChainloader.Instance.Load<StorageHub.Plugin>();
        LoadedAt = DateTime.UtcNow;
        Frames.Run(3);
    }

    public StorageHub.Plugin Plugin { get; }

    public DateTime LoadedAt { get; }

    public static string LogPath => Path.Combine(Paths.BepInExRootPath, "storage-hub.log");

    public static string KeepPath => Path.Combine(Paths.ConfigPath, "com.dev.survivallog.storagehub.keep.json");

    public static List<string> Scripts => Home.WebView!.Scripts;

    public void Dispose()
    {
        try
        {
            Directory.Delete(_root, recursive: true);
        }
        catch (IOException)
        {
            // The log may still be open where open files cannot be deleted; the folder is temporary.
        }
    }

    /// <summary>
    /// Settings back to their defaults, a new home (the sample, or this JSON), the page's state let
    /// go, the keep list emptied, and the log and scripts read from here on.
    /// </summary>
    public void Fresh(string? json = null)
    {
        foreach (var entry in Plugin.Config.Entries)
            entry.BoxedValue = entry.DefaultValue;
        ExiledToolkit.Typing.IsActive = false;
        Home.Load(json ?? HomePath);
        Post("close", 0);
        Post("focus|0", 0);
        Post("menu|0", 0);
        if (File.Exists(KeepPath) && KeepListJson.Read(File.ReadAllText(KeepPath)) is KeepListRead.Loaded kept)
            foreach (var id in kept.List.Amounts.Keys)
                Post("keepRemove|" + id, 0);
        Frames.Run(2);
        Scripts.Clear();
        _logMark = new FileInfo(LogPath).Length;
    }

    /// <summary>The sample home with one change made to its JSON.</summary>
    public static string HomeWith(Func<string, string> change)
    {
        var json = File.ReadAllText(HomePath);
        var changed = change(json);
        Assert.NotEqual(json, changed);
        return changed;
    }

    public void Set(string key, string value) => Assert.True(Plugin.Config.TrySet(key, value), key);

    /// <summary>The page posts a line; then frames run.</summary>
    public static void Post(string line, int frames = 2)
    {
        Home.WebView!.PostMessage(Prefix + line);
        Frames.Run(frames);
    }

    /// <summary>Frames run for this long on the wall clock the mod's timers go by.</summary>
    public static void Wait(double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            Frames.Step();
            Thread.Sleep(15);
        }
    }

    /// <summary>What the last call of this page function was handed, or null.</summary>
    public static string? Last(string function)
    {
        var call = "window.__storagehub." + function + "(";
        var script = Scripts.LastOrDefault(text => text.Contains(call));
        if (script is null)
            return null;
        var from = script.LastIndexOf(call, StringComparison.Ordinal) + call.Length;
        return script[from..script.LastIndexOf(");", StringComparison.Ordinal)];
    }

    /// <summary>The last view handed to the page by open() or show().</summary>
    public static JsonElement LastView()
    {
        var view = Scripts.Where(text => text.Contains("__storagehub.open(") || text.Contains("__storagehub.show(")).LastOrDefault();
        Assert.NotNull(view);
        return JsonDocument.Parse(Last(view.Contains(".open(") ? "open" : "show")!).RootElement;
    }

    public static int Held(long owner, int item) => Home.Look(owner).Where(seen => seen.ConfigId == item).Sum(seen => seen.Count);

    /// <summary>The mod's log file since Fresh.</summary>
    public string Log() => ReadLog(_logMark);

    /// <summary>The mod's log file from this byte on.</summary>
    public static string ReadLog(long from = 0)
    {
        using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Position = Math.Min(from, stream.Length);
        return new StreamReader(stream).ReadToEnd();
    }

    private static string FindHome()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "stubs", "sample-home.json");
            if (File.Exists(path))
                return path;
        }
        throw new FileNotFoundException("stubs/sample-home.json is not above " + AppContext.BaseDirectory);
    }
}
