/*
 * Builds the icon index off the main thread by listing every PNG under the web UI's Res folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using StorageHub.Core;
using UnityEngine;

namespace StorageHub.Adapters;

/// <summary>
/// Looks for the web interface's item icons in a background task.
/// </summary>
internal static class WebIcons
{
    public static Task<(IconIndex Icons, string Report)> StartScan()
    {
        // The Unity path is read on the calling thread, so the task itself gets only a string.
        var webUi = Path.Combine(Application.streamingAssetsPath, "WebUI");
        return Task.Run(() => Scan(webUi));
    }

    private static (IconIndex Icons, string Report) Scan(string webUi)
    {
        var resources = Path.Combine(webUi, "Res");
        try
        {
            // Enumeration is lazy, so errors met while walking folders come up inside ToList and
            // are still caught. Paths are kept relative to the WebUI folder.
            var files = Directory.EnumerateFiles(resources, "*.png", SearchOption.AllDirectories);
            var all = files.Select(file => Path.GetRelativePath(webUi, file)).ToList();
            return (IconIndex.Build(all), $"{all.Count} web icons found under {resources}");
        }
        catch (Exception ex)
        {
            // A missing folder or any other failure gives an empty index plus the reason.
            return (IconIndex.Empty, "no web icons, items will show letters instead: " + ex.Message);
        }
    }
}
