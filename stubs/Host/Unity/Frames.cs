// Stand-in for Unity's player loop: a host or test steps frames by hand. Each step advances the
// frame count and clock, makes the keys pressed since the last step "down", and calls every
// registered component's Update.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine;

public static class Frames
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly List<(object Component, MethodInfo? Update)> Registered = new();
    private static readonly HashSet<KeyCode> Pressed = new();
    private static readonly HashSet<KeyCode> Down = new();

    internal static int FrameCount { get; private set; }

    internal static float FrameTime { get; private set; }

    internal static bool IsAnyDown => Down.Count > 0;

    internal static bool IsDown(KeyCode key) => Down.Contains(key);

    /// <summary>The registered components, oldest first.</summary>
    public static IReadOnlyList<object> Components => Registered.ConvertAll(r => r.Component);

    /// <summary>Adds a component whose Update runs on every frame (BasePlugin.AddComponent does this).</summary>
    public static void Register(object component)
    {
        MethodInfo? update = component.GetType().GetMethod(
            "Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
        Registered.Add((component, update));
    }

    /// <summary>The key is down during the next frame.</summary>
    public static void Press(KeyCode key)
    {
        if (key != KeyCode.None)
        {
            Pressed.Add(key);
        }
    }

    /// <summary>
    /// Runs one frame. As in Unity, an exception from one Update is logged to stderr and the
    /// other components still run.
    /// </summary>
    public static void Step()
    {
        FrameCount++;
        FrameTime = (float)Clock.Elapsed.TotalSeconds;
        Down.UnionWith(Pressed);
        Pressed.Clear();
        foreach (var (component, update) in Registered.ToArray())
        {
            try
            {
                update?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine($"{component.GetType().Name}.Update failed: {ex.InnerException}");
            }
        }
        Down.Clear();
    }

    public static void Run(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Step();
        }
    }

    /// <summary>Drops every component and key (the frame count and clock go on).</summary>
    public static void Reset()
    {
        Registered.Clear();
        Pressed.Clear();
        Down.Clear();
    }
}
