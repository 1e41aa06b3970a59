using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DragUI.Services;

/// <summary>
/// Plays a short rising two-note tone for the V Blood alarm, synthesised in memory, so
/// there is no sound file that can be missing.
/// </summary>
internal static partial class AlarmSound
{
    private const int SampleRate = 22050;
    private const double Seconds = 4.0;       // one buffer lasts the whole alarm window
    private const uint SND_ASYNC = 0x0001;
    private const uint SND_NODEFAULT = 0x0002;
    private const uint SND_MEMORY = 0x0004;
    private static nint _buffer;
    private static float _bufferVolume = -1f; // a volume change rebuilds the buffer

    /// <summary>Plays the tone at the current alarm volume; silent when it is 0.</summary>
    public static void Play()
    {
        try
        {
            var volume = Settings.AlarmVolume;
            if (volume <= 0f) return;

            // The buffer is rebuilt only on first use or when the volume moves by more than 0.001.
            if (_buffer == IntPtr.Zero || Math.Abs(volume - _bufferVolume) > 0.001f)
            {
                // Stop runs before the buffer is replaced, because the asynchronous playback may
                // still be reading the old memory.
                Stop();
                var bytes = BuildWav(volume);
                _buffer = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, _buffer, bytes.Length);
                _bufferVolume = volume;
            }

            // MEMORY: the buffer is in process memory. ASYNC: returns at once while it plays.
            PlaySound(_buffer, IntPtr.Zero, SND_ASYNC | SND_MEMORY | SND_NODEFAULT);
        }
        catch (Exception e)
        {
            // A sound failure must never tear down the alarm path.
            Core.Log.LogWarning($"Couldn't play the boss alarm: {e.Message}");
        }
    }

    [DllImport("winmm.dll", SetLastError = true)]
    private static extern bool PlaySound(IntPtr sound, IntPtr module, uint flags);

    /// <summary>
    /// Builds a 16-bit mono WAV: four cycles, one per second, of two notes a fourth apart
    /// (E5 then A5), each a sine plus a faint second harmonic with a short attack and an
    /// exponential decay. Peak stays at or under half scale.
    /// </summary>
    private static byte[] BuildWav(float volume)
    {
        // 22050 * 4.0 gives 88200 samples, which is 176400 bytes of PCM after the 44-byte header.
        var sampleCount = (int)(SampleRate * Seconds);
        var pcm = new short[sampleCount];
        // Half scale at full volume, so two overlapping notes stay under clipping.
        var amplitude = 0.5 * Math.Clamp(volume, 0f, 1f);
        const double first = 659.25, second = 880.0;    // E5, A5
        for (var cycle = 0; cycle < 4; cycle++)
        {
            AddNote(pcm, cycle * 1.0, first, amplitude);
            // The second note starts 0.22s after the first, so their decays overlap and are
            // summed.
            AddNote(pcm, cycle * 1.0 + 0.22, second, amplitude);
        }

        using var stream = new MemoryStream(44 + sampleCount * 2);
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8.ToArray());
        // The RIFF size counts everything after this field: 36 header bytes plus the data.
        writer.Write(36 + sampleCount * 2);
        writer.Write("WAVE"u8.ToArray());
        writer.Write("fmt "u8.ToArray());
        writer.Write(16);                       // fmt chunk size
        writer.Write((short)1);                 // PCM
        writer.Write((short)1);                 // mono
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2);           // byte rate
        // These two values are the block align (2 bytes per mono 16-bit sample) and the bits per
        // sample.
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8.ToArray());
        writer.Write(sampleCount * 2);
        foreach (var s in pcm) writer.Write(s);
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Adds one struck note into the mix, at most 0.75s long and cut at the end of the buffer.
    /// </summary>
    private static void AddNote(short[] pcm, double start, double frequency, double amplitude)
    {
        var offset = (int)(start * SampleRate);
        // The length is clipped to what remains of the buffer, so a late note is truncated instead
        // of overrunning.
        var length = Math.Min((int)(0.75 * SampleRate), pcm.Length - offset);
        for (var i = 0; i < length; i++)
        {
            var t = (double)i / SampleRate;
            // After 0.75s the envelope has decayed to exp(-3.75), which is about 2%.
            var envelope = Math.Min(1.0, t / 0.015) * Math.Exp(-5.0 * t);   // 15ms attack, decay to ~2%
            var wave = Math.Sin(2 * Math.PI * frequency * t) +
                       0.25 * Math.Sin(4 * Math.PI * frequency * t);        // second harmonic
            var mixed = pcm[offset + i] + (int)(short.MaxValue * amplitude * 0.8 * envelope * wave);
            // Overlapping notes are summed as ints and clamped, so loud overlaps saturate instead
            // of wrapping.
            pcm[offset + i] = (short)Math.Clamp(mixed, short.MinValue, short.MaxValue);
        }
    }
}
