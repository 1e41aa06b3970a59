using System;
using System.Runtime.InteropServices;

namespace DragUI.Services;

internal static partial class AlarmSound
{
    /// <summary>Stops what is playing and frees the buffer, so the next Play builds a new one.</summary>
    public static void Stop()
    {
        if (_buffer == IntPtr.Zero) return;
        try
        {
            // A null sound stops whatever PlaySound is playing, before its memory is freed.
            PlaySound(IntPtr.Zero, IntPtr.Zero, 0);
        }
        catch (Exception e)
        {
            Core.Log.LogWarning($"Couldn't stop the boss alarm: {e.Message}");
        }
        Marshal.FreeHGlobal(_buffer);
        _buffer = IntPtr.Zero;
        _bufferVolume = -1f;
    }
}
