// Stand-in for BepInEx's logging: ManualLogSource writes one line per call to standard output; interpolated messages go through a string handler.
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Core.Logging.Interpolation;

namespace BepInEx.Logging
{
    /// <summary>
    /// Holds only the six single levels; the BepInEx LogLevel also has None (0) and All.
    /// </summary>
    public enum LogLevel
    {
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    public sealed class ManualLogSource
    {
        private static readonly object Gate = new();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>One line: "[Info   :Source] message".</summary>
        public void Log(LogLevel level, object data)
        {
            // Writes the line straight to standard output under one shared lock, where the BepInEx
            // ManualLogSource raises its LogEvent and leaves the writing to the registered log
            // listeners.
            lock (Gate) Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogInfo(BepInExLogInterpolatedStringHandler handler) => Log(LogLevel.Info, handler.ToString());
        public void LogWarning(BepInExLogInterpolatedStringHandler handler) => Log(LogLevel.Warning, handler.ToString());
        public void LogError(BepInExLogInterpolatedStringHandler handler) => Log(LogLevel.Error, handler.ToString());
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>Builds an interpolated log message.</summary>
    [InterpolatedStringHandler]
    public sealed class BepInExLogInterpolatedStringHandler
    {
        private readonly StringBuilder _builder;

        public BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount) =>
            _builder = new StringBuilder(literalLength + formattedCount * 8);

        public void AppendLiteral(string value) => _builder.Append(value);

        public void AppendFormatted<T>(T value) => _builder.Append(value);

        public void AppendFormatted<T>(T value, string format) =>
            _builder.Append(value is IFormattable f ? f.ToString(format, null) : value?.ToString());

        public void AppendFormatted<T>(T value, int alignment) => AppendFormatted(value, alignment, null);

        public void AppendFormatted<T>(T value, int alignment, string format)
        {
            var text = value is IFormattable f ? f.ToString(format, null) : value?.ToString() ?? string.Empty;
            _builder.Append(alignment < 0 ? text.PadRight(-alignment) : text.PadLeft(alignment));
        }

        public override string ToString() => _builder.ToString();
    }
}
