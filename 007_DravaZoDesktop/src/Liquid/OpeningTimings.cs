/*
 * Estimates startup duration from timings saved as a JSON number array in the state directory,
 * then turns the time still expected into a pour fill duration in seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DravaZo.Desktop.Liquid;

/// <summary>How long this installation takes to get its window up: the median of the
/// recorded startups, and how long the current one has been running.</summary>
internal static class OpeningTimings
{
    static string FilePath => Path.Combine(DesktopConnectionSettings.StateDirectory, "opening-timings.json");

    internal static double SinceStartMilliseconds => (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;

    internal static double ExpectedMilliseconds
    {
        get
        {
            var samples = Read();
            if (samples.Count == 0)
                return 5_000;
            samples.Sort();
            // This is the upper median: with four sorted samples, index 2 is returned rather than
            // the mean of the middle two.
            return samples[samples.Count / 2];
        }
    }

    /// <summary>
    /// The remaining time is floored at 0.8 s, then divided by 2.2. An expected 5000 ms at 1500 ms
    /// elapsed gives 3.5 / 2.2 ≈ 1.59 s, and an overdue start gives about 0.36 s.
    /// </summary>
    internal static float PourFillSeconds => (float)(Math.Max(0.8, (ExpectedMilliseconds - SinceStartMilliseconds) / 1000) / 2.2);

    /// <summary>Adds one startup time to the file; only the newest nine plausible samples are kept.</summary>
    internal static void Record(double milliseconds)
    {
        var samples = Read();
        samples.Add(milliseconds);
        try
        {
            Directory.CreateDirectory(DesktopConnectionSettings.StateDirectory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(samples.Where(value => value is >= 100 and <= 120_000).TakeLast(9)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    static List<double> Read()
    {
        try
        {
            return File.Exists(FilePath)
                ? (JsonSerializer.Deserialize<List<double>>(File.ReadAllText(FilePath)) ?? new()).Where(value => value is >= 100 and <= 120_000).ToList()
                : new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }
}
