using System;
using System.Collections.Generic;
using DragUI.Data;

namespace DragUI.UI;

// Logging a faulting row once per V Blood. The rows refresh repeatedly, so without the once
// a persistent fault floods the log instead of saying what went wrong.
internal static class RowErrors
{
    private static readonly HashSet<int> _reported = [];

    public static void Report(VBloodInfo info, Exception ex)
    {
        // HashSet.Add returns false for a hash already present, so each V Blood is logged at most
        // once for the life of the process.
        if (!_reported.Add(info.Guid.GuidHash)) return;

        Core.Log.LogError($"Couldn't show status for {info.Name}: {ex}");
    }
}
