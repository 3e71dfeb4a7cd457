/*
 * Tracks GATT writes that are waiting for a response, each under a byte-array key, and completes
 * one task per write with either the response or Timeout. A caller registers a write with Add and
 * gets its task from WaitAsync, and the receive side calls SetResult with the same key. A 100 ms
 * timer, started by Add and stopped when the list empties, finds entries left unanswered for
 * RetryInterval. For each one it raises RetryTimeElapsed with the stored sequence number and data,
 * up to MaxRetryCount times, and then completes the entry with Timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Milelix.Auth.BelteVex.Common;
using Milelix.Auth.BelteVex.Common.Logger;

namespace Milelix.Auth.BelteVex.BluetoothLE
{
    /// <summary>
    /// GATT 通信における送信を管理するクラス
    /// 処理結果をシーケンス番号をキーにして保持する
    /// </summary>
    class GattSendBuffer
    {
        #region パブリックフィールド
        /// <summary>
        /// リトライ回数
        /// </summary>
        public static readonly int MaxRetryCount = 2;

        /// <summary>
        /// リトライのタイミング
        /// </summary>
        public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(1);
        #endregion パブリックフィールド

        #region パブリックイベント
        /// <summary>
        /// リトライのタイミングが来たとき発生する
        /// </summary>
        public event Action<GattSendBuffer,RetryTimeElapsedEventArgs> RetryTimeElapsed;
        #endregion パブリックイベント

        #region プライベートフィールド
        /// <summary>
        /// Guards _sendBuffer and the starting and stopping of the timer, which are shared by the
        /// timer thread and callers.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// 送信したデータ、レスポンスの受信結果を保持しておく
        /// </summary>
        private readonly List<GattSendBufferData> _sendBuffer = new List<GattSendBufferData>();

        /// <summary>
        /// With a 100 ms interval, Elapsed fires repeatedly on a pool thread, so a retry or timeout
        /// happens up to 100 ms after RetryInterval has passed.
        /// </summary>
        private readonly Timer _retryTimer = new Timer(100);
        #endregion プライベートフィールド

        public GattSendBuffer()
        {
            _retryTimer.Elapsed += RetryEvent;
        }
        ~GattSendBuffer()
        {
            _retryTimer.Stop();
        }

        /// <summary>
        /// 保持しているデータの中で再通知が必要なもの、タイムアウトしたデータに対する処理
        /// </summary>
        private void RetryEvent(object sender, ElapsedEventArgs args)
        {
            lock (_lockObject)
            {
                // Add restarts the timer under the same lock, so a newly added entry is never left
                // without a running timer.
                if (_sendBuffer.Count == 0)
                {
                    _retryTimer.Stop();
                    return;
                }

                // Iterates over a copy because timed-out entries are removed from the list inside
                // the loop.
                foreach (var item in _sendBuffer.ToArray())
                {
                    if (DateTimeOffset.Now - item.Timestamp < RetryInterval)
                    {
                        continue;
                    }

                    // With MaxRetryCount 2 and RetryInterval 1 s, an entry added at 0 s is resent
                    // near 1 s and near 2 s and times out near 3 s; with retry disabled, it times
                    // out near 1 s.
                    if (!item.EnableRetry || item.RetryCount >= MaxRetryCount)
                    {
                        item.TaskSource.SetResult(
                            new GattWriteReportResult
                            {
                                ResultType = GattWriteReportResultTypes.Timeout
                            });
                        // Removal happens under the same lock that SetResult uses to take the
                        // entry, so each task is completed at most once.
                        _sendBuffer.Remove(item);
                    }
                    else
                    {
                        item.RetryCount += 1;
                        // Resetting the timestamp makes the next check wait a full RetryInterval
                        // after this resend.
                        item.Timestamp = DateTimeOffset.Now;
                        // Handlers run on the timer thread while the lock is held; because the
                        // lock is reentrant, a handler may call Add on that thread.
                        RetryTimeElapsed?.Invoke(this, new RetryTimeElapsedEventArgs(item.Seq, item.Data));
                    }
                }
            }
        }

        /// <summary>
        /// 送信したデータを格納してレスポンスを待機する
        /// </summary>
        public bool Add(byte key, byte seq, byte[] data, bool enableRetry = true)
        {
            return Add(new[] { key }, seq, data, enableRetry);
        }

        /// <summary>
        /// 送信したデータを格納してレスポンスを待機する
        /// </summary>
        public bool Add(byte[] key, byte seq, byte[] data, bool enableRetry = true)
        {
            lock (_lockObject)
            {
                // A duplicate key is only logged and still added. Find and FindIndex always pick
                // the earliest match, so duplicates are answered in the order they were added.
                var duplicate = _sendBuffer.Find(d => d.Key.SequenceEqual(key));
                if (duplicate != null)
                {
                    Logger.Warning($"キーが重複しています (キー : {key.Join(" ")}, data : {data.Join(" ")})");
                }

                _sendBuffer.Add(new GattSendBufferData
                {
                    Key = key,
                    Seq = seq,
                    Data = data,
                    EnableRetry = enableRetry
                });
                if (!_retryTimer.Enabled)
                {
                    _retryTimer.Start();
                }
            }

            return true;
        }

        /// <summary>
        /// キーを指定して通信結果をセットする > レスポンスを待機している WaitAsync にセットした message 値が返す
        /// </summary>
        public bool SetResult(byte key, GattWriteReportResult result)
        {
            return SetResult(new[] { key }, result);
        }

        /// <summary>
        /// キーを指定して通信結果をセットする > レスポンスを待機している WaitAsync にセットした message 値が返す
        /// </summary>
        public bool SetResult(byte[] key, GattWriteReportResult result)
        {
            TaskCompletionSource<GattWriteReportResult> source;

            lock (_lockObject)
            {
                // Keys are compared by content, so a new array with the same bytes matches.
                var index = _sendBuffer.FindIndex(d => d.Key.SequenceEqual(key));
                if (index < 0)
                {
                    Logger.Warning($"キーが登録されていません ({key.Join(" ")})");
                    return false;
                }

                // The entry leaves the list under the lock, and its task is completed only after
                // the lock is released.
                source = _sendBuffer[index].TaskSource;
                _sendBuffer.RemoveAt(index);
            }

            source.SetResult(result);
            return true;
        }

        /// <summary>
        /// 指定したキーのメッセージが受信できるまで待機する
        /// </summary>
        public Task<GattWriteReportResult> WaitAsync(byte key)
        {
            return WaitAsync(new[] { key });
        }

        /// <summary>
        /// 指定したキーのメッセージが受信できるまで待機する
        /// </summary>
        public Task<GattWriteReportResult> WaitAsync(byte[] key)
        {
            GattSendBufferData data;

            lock (_lockObject)
            {
                data = _sendBuffer.Find(d => d.Key.SequenceEqual(key));
                if (data == null)
                {
                    // Calling this before Add, or after the entry was answered or timed out,
                    // throws.
                    throw new InvalidOperationException($"キーが登録されていません ({key.Join(" ")})");
                }
            }

            return data.TaskSource.Task;
        }

        #region インナークラス
        /// <summary>
        /// One pending write: its key, the data to resend, its retry progress and the task handed
        /// to waiters.
        /// </summary>
        private class GattSendBufferData
        {

            /// <summary>
            /// キー情報
            /// </summary>
            public byte[] Key { get; set; }

            /// <summary>
            /// シーケンス番号
            /// </summary>
            public byte Seq { get; set; }

            /// <summary>
            /// 送信した data
            /// </summary>
            public byte[] Data { get; set; }

            /// <summary>
            /// リトライ状況
            /// </summary>
            public int RetryCount { get; set; }

            /// <summary>
            /// Set when the entry is created and reset on each retry; RetryEvent measures
            /// RetryInterval from this value.
            /// </summary>
            public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;

            /// <summary>
            /// リトライを有効にするか
            /// </summary>
            public bool EnableRetry { get; set; } = true;

            /// <summary>
            /// タスク終了した処理結果を返す
            /// Continuations run asynchronously, so completing it under the lock on the timer
            /// thread does not run the awaiter there.
            /// </summary>
            public TaskCompletionSource<GattWriteReportResult> TaskSource { get; set; } = new TaskCompletionSource<GattWriteReportResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        #endregion インナークラス
    }

    /// <summary>
    /// 再通知が必要なデータに関するイベントの引数
    /// </summary>
    public class RetryTimeElapsedEventArgs
    {
        public byte Seq { get; }
        public byte[] Data { get; }

        /// <summary>
        /// Carries the sequence number and the same data array that was passed to Add, for a
        /// subscriber to resend.
        /// </summary>
        public RetryTimeElapsedEventArgs(byte seq, byte[] data)
        {
            Seq = seq;
            Data = data;
        }
    }
}
