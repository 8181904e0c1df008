// Stand-in for UnityEngine's MonoBehaviour, Input, Time and Application: no engine runs here; the
// frame loop in Frames drives components, keys and the clock.
using System;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

/// <summary>A component. A subclass's Update (any access) is called once per frame by Frames.</summary>
public class MonoBehaviour : Il2CppObjectBase
{
    public MonoBehaviour(IntPtr pointer) : base(pointer)
    {
    }
}

public static class Input
{
    /// <summary>True during the frame in which the key was pressed.</summary>
    public static bool GetKeyDown(KeyCode key) => Frames.IsDown(key);

    /// <summary>True during a frame in which any key was pressed.</summary>
    public static bool anyKeyDown => Frames.IsAnyDown;
}

public static class Time
{
    /// <summary>The number of frames begun so far.</summary>
    public static int frameCount => Frames.FrameCount;

    /// <summary>Real seconds from the start to the beginning of this frame.</summary>
    public static float unscaledTime => Frames.FrameTime;
}

public static class Application
{
    /// <summary>The game's StreamingAssets folder; it need not exist.</summary>
    public static string streamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
}
