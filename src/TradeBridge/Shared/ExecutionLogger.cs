/*
 * Appends trade executions and order-latency records, one JSON object per line, to monthly files
 * in TradeBridgePaths.JournalDirectory without blocking the caller. LogExecution and LogLatency
 * only enqueue a record and make sure a background writer is running. The _isWriting flag, claimed
 * by compare-and-swap, ensures that at most one ProcessQueue pass runs at a time. Each pass drains
 * the execution queue, groups serialized lines by target file and writes each group with retries,
 * then does the same for latencies. Flush lets a shutdown path drain the queues on the calling
 * thread for up to five seconds, and DroppedBatchCount reports batches that could not be written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TradeBridge.Shared
{
    /// <summary>
    /// One fill in the execution journal. ExecutionId defaults to a fresh GUID in its 32-hex-digit
    /// "N" form. TimestampUtcTicks defaults to the UTC time the object was created, and that
    /// timestamp also picks the monthly journal file.
    /// </summary>
    public sealed class TradeExecution
    {
        public string ExecutionId { get; set; } = Guid.NewGuid().ToString("N");
        public string SignalId { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string AccountID { get; set; } = string.Empty;
        public string Instrument { get; set; } = string.Empty;
        public string OrderType { get; set; } = string.Empty;
        public string Side { get; set; } = string.Empty;
        public double Quantity { get; set; }
        public double Price { get; set; }
        public double Commission { get; set; }
        public double RealizedPnl { get; set; }
        public long TimestampUtcTicks { get; set; } = DateTime.UtcNow.Ticks;
        public long EntryTimestampUtcTicks { get; set; }
    }

    /// <summary>
    /// One latency sample for an order. Its TimestampUtcTicks, which defaults to creation time,
    /// chooses the monthly latency file, and its doubles are written through
    /// JsonNumberSafety.Finite.
    /// </summary>
    public sealed class OrderLatencyRecord
    {
        public string OrderId { get; set; } = string.Empty;
        public string ParentLeaderOrderId { get; set; } = string.Empty;
        public string AccountID { get; set; } = string.Empty;
        public string Instrument { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public long TimestampUtcTicks { get; set; } = DateTime.UtcNow.Ticks;
        public double Quantity { get; set; }
        public double Price { get; set; }
        public double Multiplier { get; set; }
        public double LocalDispatchMs { get; set; }
    }

    public sealed class TradeJournalSnapshot
    {
        public string YearMonth { get; set; } = string.Empty;
        public List<TradeExecution> Executions { get; set; } = new List<TradeExecution>();
    }

    public static class ExecutionLogger
    {
        private static readonly ConcurrentQueue<TradeExecution> _queue = new ConcurrentQueue<TradeExecution>();

        private static readonly ConcurrentQueue<OrderLatencyRecord> _latencyQueue = new ConcurrentQueue<OrderLatencyRecord>();

        /// <summary>
        /// Set to 1 while a ProcessQueue pass owns the queues and 0 otherwise. It is changed only
        /// with Interlocked, so producers, the background task and Flush agree on a single writer.
        /// </summary>
        private static int _isWriting = 0;

        /// <summary>
        /// Sleep in milliseconds after each failed IOException attempt. Seven delays allow eight
        /// attempts, with 3550 ms of waiting in total before a batch is dropped.
        /// </summary>
        internal static readonly int[] RetryDelaysMs = new[] { 50, 100, 200, 400, 800, 1000, 1000 };

        /// <summary>
        /// Counts batches given up in WriteBatchWithRetry. A single record that fails to serialize
        /// is skipped in ProcessQueue without being counted here.
        /// </summary>
        private static int _droppedBatches;

        /// <summary>
        /// Null records are ignored. The enqueue happens before the writer check, so a writer that
        /// is just finishing still sees the record in its final IsEmpty test.
        /// </summary>
        public static void LogExecution(TradeExecution execution)
        {
            if (execution == null) return;
            _queue.Enqueue(execution);
            EnsureWriterRunning();
        }

        public static void LogLatency(OrderLatencyRecord latency)
        {
            if (latency == null) return;
            _latencyQueue.Enqueue(latency);
            EnsureWriterRunning();
        }

        /// <summary>
        /// Only the caller whose compare-and-swap flips _isWriting from 0 to 1 starts a task. Every
        /// other caller returns at once and relies on the running pass to pick up its record.
        /// </summary>
        private static void EnsureWriterRunning()
        {
            if (Interlocked.CompareExchange(ref _isWriting, 1, 0) == 0)
            {
                Task.Run(() =>
                {
                    ProcessQueue(rescheduleWhenMoreQueued: true);
                });
            }
        }

        /// <summary>
        /// The caller must already hold _isWriting = 1, and this method releases it in finally.
        /// Records enqueued during the pass are included if they arrive before the matching dequeue
        /// loop ends.
        /// </summary>
        private static void ProcessQueue(bool rescheduleWhenMoreQueued)
        {
            try
            {
                // Lines are batched per file path so each monthly file is opened once per pass;
                // the ignore-case comparer treats paths that differ only in letter case as one
                // file.
                var groupedExecutions = new Dictionary<string, StringBuilder>(StringComparer.OrdinalIgnoreCase);
                while (_queue.TryDequeue(out var execution))
                {
                    // A record whose path or JSON cannot be built is silently dropped, for example
                    // one whose ticks fall outside the DateTime range, and the loop moves on to
                    // the next record.
                    try
                    {
                        var filePath = GetJournalPath(execution);
                        if (!groupedExecutions.TryGetValue(filePath, out var sb))
                        {
                            sb = new StringBuilder();
                            groupedExecutions[filePath] = sb;
                        }
                        sb.Append(SerializeExecution(execution)).Append(Environment.NewLine);
                    }
                    catch
                    {
                    }
                }

                // Executions are written before any latency is dequeued, so latency records wait
                // behind any execution retries in the same pass.
                foreach (var kvp in groupedExecutions)
                {
                    WriteBatchWithRetry(kvp.Key, kvp.Value.ToString());
                }

                var groupedLatencies = new Dictionary<string, StringBuilder>(StringComparer.OrdinalIgnoreCase);
                while (_latencyQueue.TryDequeue(out var latency))
                {
                    try
                    {
                        var filePath = GetLatencyPath(latency);
                        if (!groupedLatencies.TryGetValue(filePath, out var sb))
                        {
                            sb = new StringBuilder();
                            groupedLatencies[filePath] = sb;
                        }
                        sb.Append(SerializeLatency(latency)).Append(Environment.NewLine);
                    }
                    catch
                    {
                    }
                }

                foreach (var kvp in groupedLatencies)
                {
                    WriteBatchWithRetry(kvp.Key, kvp.Value.ToString());
                }
            }
            finally
            {
                // Releasing the flag in finally means a throw from a write still frees the writer
                // slot for the next producer.
                Interlocked.Exchange(ref _isWriting, 0);

                // Keep the writer race-free: if another producer appended after our
                // final empty dequeue check but before the _isWriting release, re-enter
                // the normal CAS path rather than wedging that queued record.
                if (rescheduleWhenMoreQueued && (!_queue.IsEmpty || !_latencyQueue.IsEmpty))
                {
                    // Flush passes false because its own loop re-checks the queues instead of
                    // spawning a task here.
                    EnsureWriterRunning();
                }
            }
        }

        /// <summary>
        /// Waits briefly for background journal writers to finish.
        /// The active writer re-checks its queues before exiting.
        /// </summary>
        public static void Flush()
        {
            try
            {
                // The loop ends when both queues are empty and no writer holds the flag, or when
                // five seconds have passed, whichever comes first. Anything still queued at the
                // deadline is left behind.
                var deadline = DateTime.UtcNow.AddSeconds(5);
                while ((!_queue.IsEmpty || !_latencyQueue.IsEmpty || Volatile.Read(ref _isWriting) != 0) && DateTime.UtcNow < deadline)
                {
                    // If the flag is free, Flush drains the queues on the calling thread;
                    // otherwise a background pass is active, and Flush polls every 10 ms until
                    // that pass finishes.
                    if (Interlocked.CompareExchange(ref _isWriting, 1, 0) == 0)
                    {
                        ProcessQueue(rescheduleWhenMoreQueued: false);
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>Observable count of batches skipped after exhausting shared-file retry attempts.</summary>
        public static int DroppedBatchCount => Volatile.Read(ref _droppedBatches);

        private static void WriteBatchWithRetry(string filePath, string content)
        {
            WriteBatchWithRetry(filePath, content, RetryDelaysMs, AppendShared);
        }

        /// <summary>
        /// attempts is the number of delays plus one, so the default table gives 8. An IOException
        /// on attempts 1 to 7 sleeps retryDelaysMs[attempt - 1] and retries; on attempt 8 the
        /// filter fails and the general catch ends the loop. Any other exception stops at once.
        /// Both give-up paths increment _droppedBatches and return false, and a null delay table
        /// means a single attempt.
        /// </summary>
        internal static bool WriteBatchWithRetry(string filePath, string content, int[] retryDelaysMs, Action<string, string> append)
        {
            var attempts = (retryDelaysMs?.Length ?? 0) + 1;
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    // The directory is checked on every attempt, so a folder removed between
                    // attempts is created again.
                    var dir = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    append(filePath, content);
                    return true;
                }
                catch (IOException) when (attempt < attempts)
                {
                    Thread.Sleep(retryDelaysMs[attempt - 1]);
                }
                catch
                {
                    break;
                }
            }

            Interlocked.Increment(ref _droppedBatches);
            return false;
        }

        /// <summary>
        /// Opens the file for append while letting others read or delete it. The UTF-8 byte-order
        /// mark is written only when the file is empty, which happens on the first write.
        /// </summary>
        private static void AppendShared(string filePath, string content)
        {
            using var stream = new FileStream(
                filePath,
                FileMode.Append,
                FileAccess.Write,
                FileShare.Read | FileShare.Delete);
            if (stream.Length == 0)
            {
                var preamble = Encoding.UTF8.GetPreamble();
                stream.Write(preamble, 0, preamble.Length);
            }

            // A BOM-less encoder is used for the content so the mark appears once at the start of
            // the file, not before every batch.
            var bytes = new UTF8Encoding(false).GetBytes(content);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The month comes from the record's own UTC timestamp, not the time of writing, so a
        /// record written after a month boundary with an earlier timestamp still goes to the
        /// earlier month's file. The yyyy-MM format gives names of the form
        /// executions-YYYY-MM.jsonl.
        /// </summary>
        private static string GetJournalPath(TradeExecution execution)
        {
            var date = new DateTime(execution.TimestampUtcTicks, DateTimeKind.Utc);
            var fileName = $"executions-{date:yyyy-MM}.jsonl";
            return Path.Combine(TradeBridgePaths.JournalDirectory, fileName);
        }

        /// <summary>
        /// Field order is fixed and numbers are written without quotes; doubles use the invariant
        /// culture so the decimal separator is '.'. Strings go through EscapeJson, so a null field
        /// becomes "".
        /// </summary>
        private static string SerializeExecution(TradeExecution execution)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"ExecutionId\":\"").Append(EscapeJson(execution.ExecutionId)).Append("\",");
            sb.Append("\"SignalId\":\"").Append(EscapeJson(execution.SignalId)).Append("\",");
            sb.Append("\"Platform\":\"").Append(EscapeJson(execution.Platform)).Append("\",");
            sb.Append("\"AccountID\":\"").Append(EscapeJson(execution.AccountID)).Append("\",");
            sb.Append("\"Instrument\":\"").Append(EscapeJson(execution.Instrument)).Append("\",");
            sb.Append("\"OrderType\":\"").Append(EscapeJson(execution.OrderType)).Append("\",");
            sb.Append("\"Side\":\"").Append(EscapeJson(execution.Side)).Append("\",");
            sb.Append("\"Quantity\":").Append(JsonNumberSafety.Finite(execution.Quantity).ToString(CultureInfo.InvariantCulture)).Append(",");
            sb.Append("\"Price\":").Append(JsonNumberSafety.Finite(execution.Price).ToString(CultureInfo.InvariantCulture)).Append(",");
            sb.Append("\"Commission\":").Append(JsonNumberSafety.Finite(execution.Commission).ToString(CultureInfo.InvariantCulture)).Append(",");
            sb.Append("\"RealizedPnl\":").Append(JsonNumberSafety.Finite(execution.RealizedPnl).ToString(CultureInfo.InvariantCulture)).Append(",");
            sb.Append("\"EntryTimestampUtcTicks\":").Append(execution.EntryTimestampUtcTicks).Append(",");
            sb.Append("\"TimestampUtcTicks\":").Append(execution.TimestampUtcTicks);
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Same monthly naming as GetJournalPath but with a latency- prefix, so both journals share
        /// one directory.
        /// </summary>
        private static string GetLatencyPath(OrderLatencyRecord latency)
        {
            var date = new DateTime(latency.TimestampUtcTicks, DateTimeKind.Utc);
            var fileName = $"latency-{date:yyyy-MM}.jsonl";
            return Path.Combine(TradeBridgePaths.JournalDirectory, fileName);
        }

        private static string SerializeLatency(OrderLatencyRecord latency)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"OrderId\":\"").Append(EscapeJson(latency.OrderId)).Append("\",");
            sb.Append("\"ParentLeaderOrderId\":\"").Append(EscapeJson(latency.ParentLeaderOrderId)).Append("\",");
            sb.Append("\"AccountID\":\"").Append(EscapeJson(latency.AccountID)).Append("\",");
            sb.Append("\"Instrument\":\"").Append(EscapeJson(latency.Instrument)).Append("\",");
            sb.Append("\"Platform\":\"").Append(EscapeJson(latency.Platform)).Append("\",");
            sb.Append("\"State\":\"").Append(EscapeJson(latency.State)).Append("\",");
            sb.Append("\"TimestampUtcTicks\":").Append(latency.TimestampUtcTicks).Append(",");
            sb.Append("\"Quantity\":").Append(JsonNumberSafety.Finite(latency.Quantity).ToString(CultureInfo.InvariantCulture)).Append(",");
            sb.Append("\"Price\":").Append(JsonNumberSafety.Finite(latency.Price).ToString(CultureInfo.InvariantCulture)).Append(",");
            sb.Append("\"Multiplier\":").Append(JsonNumberSafety.Finite(latency.Multiplier).ToString(CultureInfo.InvariantCulture)).Append(",");
            sb.Append("\"LocalDispatchMs\":").Append(JsonNumberSafety.Finite(latency.LocalDispatchMs).ToString(CultureInfo.InvariantCulture));
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Null or empty input gives "". Backslashes are doubled first; if quotes were escaped
        /// first, the backslash added before each quote would then be doubled, turning a"b into
        /// a\\"b instead of a\"b. Only these five characters are replaced.
        /// </summary>
        private static string EscapeJson(string str)
        {
            if (string.IsNullOrEmpty(str)) return "";
            return str.Replace("\\", "\\\\")
                      .Replace("\"", "\\\"")
                      .Replace("\n", "\\n")
                      .Replace("\r", "\\r")
                      .Replace("\t", "\\t");
        }
    }
}
