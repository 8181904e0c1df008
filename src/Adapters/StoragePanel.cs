/*
 * Unity component that drives the storage hub session once per frame and stops repeated update
 * errors from flooding the log.
 */
using System;
using System.Collections.Generic;
using GameCore.HotUpdate;
using HarmonyLib;
using StorageHub.Core;
using UnityEngine;

namespace StorageHub.Adapters;

/// <summary>
/// A MonoBehaviour in the scene that updates the hub session every frame.
/// </summary>
public sealed class StoragePanel : MonoBehaviour
{
    private const int MaxReportedFailures = 20;

    /// <summary>
    /// Nothing runs while this is null.
    /// </summary>
    internal static HubSession? Session;

    /// <summary>
    /// Il2CppInterop requires this pointer constructor for managed types registered with the IL2CPP
    /// runtime.
    /// </summary>
    public StoragePanel(IntPtr pointer) : base(pointer) { }

    private void Update()
    {
        try { Session?.Update(); }
        catch (Exception ex) { ReportFailure(ex); }
    }
    private static readonly HashSet<string> ReportedFailures = new();

    /// <summary>Reports each new failure once, but no more than <see cref="MaxReportedFailures"/> different failures.</summary>
    private static void ReportFailure(Exception ex)
    {
        // The key is exception type plus message, so a failure that repeats every frame is logged
        // once. Example: the twentieth distinct failure is logged, followed by the limit note; the
        // twenty-first stops at the count check.
        if (ReportedFailures.Count >= MaxReportedFailures) return;
        if (!ReportedFailures.Add(ex.GetType().FullName + ": " + ex.Message)) return;
        Log("update failed (each distinct failure reported once): " + ex);
        if (ReportedFailures.Count == MaxReportedFailures) Log($"{MaxReportedFailures} distinct update failures reported; further ones are not logged");
    }

    internal static Action<string> Log = static (string _) => { };
}
