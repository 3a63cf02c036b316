/*
 * Formats values and rows as CSV and writes them to several files through one background thread.
 * The constructor opens one writer per header entry, writes its header and starts the worker. Add
 * queues text for a named file without blocking and counts drops when the bounded queue is full.
 * Stop ends input, Wait joins the thread, and the worker drains the queue, disposes the writers
 * and writes summary.txt before setting Completed. A separate helper turns an axis vector into
 * roll and pitch angles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

public static class TelemetryCsv
{
    public static string Value(object value)
    {
        // A null value becomes an empty field.
        if (value == null) return "";
        if (value is bool) return (bool)value ? "1" : "0";
        // The round-trip "R" format with invariant culture always uses '.' as the decimal point,
        // whatever the machine's locale.
        if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
        if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
        IFormattable f = value as IFormattable;
        // Other numeric and formattable types are also formatted with invariant culture.
        if (f != null) return f.ToString(null, CultureInfo.InvariantCulture);
        return value.ToString();
    }
    public static string Row(params object[] values)
    {
        StringBuilder s = new StringBuilder();
        for (int i = 0; i < values.Length; i++)
        {
            if (i > 0) s.Append(',');
            string v = Value(values[i]);
            // Fields that hold a comma, a quote, CR or LF are quoted and their inner quotes
            // doubled, so a"b is written as "a""b".
            if (v.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0)
                s.Append('"').Append(v.Replace("\"", "\"\"")).Append('"');
            else
                s.Append(v);
        }
        // Each row ends with a bare LF.
        return s.Append('\n').ToString();
    }
}

public sealed class TelemetryDisk
{
    private struct Packet { public string File; public string Text; }
    /// <summary>
    /// The 512-packet capacity bounds memory. Add uses TryAdd, so a full queue drops the packet
    /// instead of blocking the caller.
    /// </summary>
    private readonly BlockingCollection<Packet> queue = new BlockingCollection<Packet>(512);
    private readonly Thread worker;
    private readonly Dictionary<string, StreamWriter> writers = new Dictionary<string, StreamWriter>();
    private readonly string folder;
    private long dropped;
    /// <summary>
    /// Holds 0 or 1 and is set atomically, either by Stop or by the worker after an error.
    /// </summary>
    private int stopped;
    public long Dropped { get { return Interlocked.Read(ref dropped); } }
    public volatile bool Completed;
    public volatile string Error = "";
    private string reason = "Stopped";

    public TelemetryDisk(string path, Dictionary<string, string> headers)
    {
        folder = path;
        try
        {
            foreach (KeyValuePair<string, string> item in headers)
            {
                // Each header key is a file name inside path. The file is overwritten, written as
                // UTF-8 without a BOM, and buffered in 64 KB.
                StreamWriter writer = new StreamWriter(Path.Combine(path, item.Key), false, new UTF8Encoding(false), 64 * 1024);
                writers.Add(item.Key, writer);
                writer.Write(item.Value);
            }
        }
        catch
        {
            // If any file fails to open, the writers already opened are disposed and the exception
            // is rethrown, so no worker thread starts.
            foreach (StreamWriter writer in writers.Values) writer.Dispose();
            throw;
        }
        worker = new Thread(Write) { IsBackground = true, Name = "DORVOLIA telemetry writer" };
        worker.Start();
    }

    public void Add(string file, string text)
    {
        // Does nothing after Stop or after a worker error.
        if (Volatile.Read(ref stopped) != 0) return;
        try
        {
            Packet p = new Packet { File = file, Text = text };
            if (!queue.TryAdd(p)) Interlocked.Increment(ref dropped);
        }
        catch (InvalidOperationException) { }
    }

    public void Stop(string why)
    {
        // Only the first call records its reason and completes the queue.
        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
        reason = why;
        // The consuming loop then ends after it has drained the packets already queued.
        queue.CompleteAdding();
    }
    /// <summary>
    /// Returns true if the worker finished within the timeout.
    /// </summary>
    public bool Wait(int milliseconds) { return worker.Join(milliseconds); }

    private void Write()
    {
        try
        {
            Stopwatch sync = Stopwatch.StartNew();
            foreach (Packet p in queue.GetConsumingEnumerable())
            {
                // The file key must match a header key. Any other key throws and ends the worker
                // through the catch below.
                writers[p.File].Write(p.Text);
                // Flushes all writers about once a second, and only when a packet arrives.
                if (sync.ElapsedMilliseconds > 1000)
                {
                    foreach (StreamWriter writer in writers.Values) writer.Flush();
                    sync.Restart();
                }
            }
        }
        catch (Exception e)
        {
            Error = e.GetType().Name + ": " + e.Message;
            // Setting stopped makes later Add calls return at once.
            Interlocked.Exchange(ref stopped, 1);
        }
        finally
        {
            foreach (StreamWriter writer in writers.Values)
            {
                // Disposing flushes the writer. Only the first error is kept.
                try { writer.Dispose(); } catch (Exception e) { if (Error == "") Error = e.Message; }
            }
            try
            {
                // The summary is written even after an error, and its own failure is ignored.
                File.WriteAllText(Path.Combine(folder, "summary.txt"),
                    "Stop reason: " + reason + "\nDropped queued packets: " + Dropped + "\nWriter error: " + Error + "\n");
            }
            catch { }
            // Set only after the summary attempt, so a waiter that sees true knows the files are
            // closed.
            Completed = true;
        }
    }
}

/// <summary>Pure orientation math for Unity right/forward/up wheel axes. Hardware independent.</summary>
public static class TelemetryGeometryCore
{
    /// <summary>
    /// Fails and leaves both results NaN for a non-finite or near-zero vector. Roll is
    /// atan2(-right, up) and pitch is the elevation of forward, both in degrees. For example, (-1,
    /// 0, 1) gives roll 45 and pitch 0.
    /// </summary>
    public static bool Angles(double right, double forward, double up, out double roll, out double pitch)
    {
        roll = pitch = double.NaN;
        double lengthSquared = right * right + forward * forward + up * up;
        if (double.IsNaN(lengthSquared) || double.IsInfinity(lengthSquared) || lengthSquared < 1e-12) return false;
        roll = Math.Atan2(-right, up) * 180.0 / Math.PI;
        pitch = Math.Atan2(forward, Math.Sqrt(right * right + up * up)) * 180.0 / Math.PI;
        return true;
    }
}
