/*
 * Times chosen sections of code over a measuring window and reports the average cost per frame and
 * the worst single frame. Start resets the counters and sets a real-time deadline. Callers read
 * Now before a section and pass it to Add afterwards. Tick runs each frame and, once the deadline
 * has passed, turns measuring off and sends the report to the log, the local player's screen and
 * the console.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// One reading of the cost over a few seconds: the average and
    /// the worst frame.
    /// </summary>
    internal static class Perf
    {
        internal static bool On;
        private static long _ticks, _frameTicks, _worst;
        private static int _frames, _lastFrame = -1;
        private static float _until;

        internal static string Start(float seconds)
        {
            _ticks = 0;
            _frameTicks = 0;
            _worst = 0;
            _frames = 0;
            // Sections timed later in this same frame add to the running frame total without
            // counting a new frame.
            _lastFrame = Time.frameCount;
            _until = Time.realtimeSinceStartup + seconds;
            On = true;
            return "Міряю " + Mathf.RoundToInt(seconds) + " с, грай як зазвичай…";
        }

        internal static long Now
        {
            get { return Stopwatch.GetTimestamp(); }
        }

        internal static void Add(long since)
        {
            if (!On) return;
            long span = Stopwatch.GetTimestamp() - since;
            // A frame is counted only when a timed section first arrives in it, so frames with no
            // Add call are left out of the average.
            if (Time.frameCount != _lastFrame)
            {
                if (_frameTicks > _worst) _worst = _frameTicks;
                _frameTicks = 0;
                _lastFrame = Time.frameCount;
                _frames++;
            }
            _ticks += span;
            _frameTicks += span;
        }

        internal static void Tick()
        {
            if (!On || Time.realtimeSinceStartup < _until) return;
            On = false;
            double msPerTick = 1000.0 / Stopwatch.Frequency;
            // With a Frequency of 10,000,000, msPerTick is 0.0001, so 50,000,000 ticks over 100
            // frames gives 0.050 ms per frame; Max(1, ...) keeps the division defined when no
            // frame was counted.
            string report = "RavenWatch: у середньому " + (_ticks * msPerTick / Mathf.Max(1, _frames)).ToString("0.000")
                + " мс на кадр, найгірший кадр " + (_worst * msPerTick).ToString("0.00")
                + " мс (" + _frames + " кадрів)";
            if (Plugin.Instance != null) Plugin.Instance.Log(report);
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, report);
            if (Console.instance != null) Console.instance.Print(report);
        }
    }
}
