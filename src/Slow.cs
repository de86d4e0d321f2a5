/*
 * Times work and logs any step of StepMs or more, adding it to a running total. Frame logs a game
 * frame of FrameMs or more with the total gathered since Frame last ran, then clears it.
 */
namespace WeldaVex;

using System.Diagnostics;

using UnityEngine;

internal static class Slow
{
    internal static float StepMs = 8f;
    internal static float FrameMs = 250f;
    private static float _ours;

    internal static long Start()
    {
        return Stopwatch.GetTimestamp();
    }

    internal static void End(long t0, string what)
    {
        // Ticks to milliseconds: 80,000 ticks at a frequency of 10,000,000 give 8 ms, which is
        // logged.
        double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        if (ms < StepMs)
        {
            return;
        }
        _ours += (float)ms;
        if (Plugin.Instance != null)
        {
            Plugin.Instance.Log("Slow: " + what + " " + ms.ToString("0") + " ms (frame " + Time.frameCount + ")");
        }
    }

    internal static void Frame()
    {
        float ms = Time.unscaledDeltaTime * 1000f;
        // Long frames in the first 20 seconds since startup are never reported.
        if (ms >= FrameMs && Time.realtimeSinceStartup > 20f && Plugin.Instance != null)
        {
            Plugin.Instance.Log("Slow: game frame " + ms.ToString("0") + " ms (frame " + Time.frameCount + "), ours in the frame before " + _ours.ToString("0") + " ms");
        }
        _ours = 0f;
    }
}
