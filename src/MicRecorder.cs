/*
 * Accumulates 16-bit mono PCM from a MicrophoneCapture as a list of copied byte blocks, and turns
 * that buffer back into float samples, peak/RMS figures or a WAV file. Start subscribes to the
 * capture's three events: raw-byte blocks are appended under _lock, level blocks are forwarded as
 * LevelChanged, and a lost device or the duration limit ends the recording. The volatile _detached
 * flag gates every callback, so blocks that arrive after Stop or a lost device are dropped.
 * Readers copy the block list under the lock and decode it outside the lock. Static helpers build
 * WAV bytes from raw PCM and format durations and sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace MicAudioTest
{
    /// <summary>
    /// 麦克风录音缓冲。在内存里累积 16bit PCM 单声道数据。
    ///
    /// 线程：麦克风回调是音频线程，Stop/Clear 是 UI 线程，缓冲访问加锁。
    /// 上限 MaxSeconds 秒，超出自动停止。
    /// </summary>
    public class MicRecorder : IDisposable
    {
        // 上限 5 分钟。
        public const int MaxSeconds = 300;

        /// <summary>
        /// Each entry is a private copy of one captured block, or the single injected block.
        /// Entries are only added or cleared, never modified, so a snapshot of the list can be read
        /// outside the lock.
        /// </summary>
        private readonly List<byte[]> _chunks = new List<byte[]>();
        /// <summary>
        /// Guards _chunks and _totalBytes together, so a reader always sees a byte count that
        /// matches the blocks it copied.
        /// </summary>
        private readonly object _lock = new object();
        // 默认 44100，Start 成功后改为采集实际生效的采样率
        private int _sampleRate = 44100;
        /// <summary>
        /// Null while idle. Each Start creates a fresh instance, and Stop or a lost device sets it
        /// back to null.
        /// </summary>
        private MicrophoneCapture _capture;
        // 分离标志：Stop 置 true 后，排队中的采集回调不再转发事件
        private volatile bool _detached = true;
        /// <summary>
        /// Running sum of the bytes in _chunks. At 16-bit mono, half of it is the sample count.
        /// </summary>
        private long _totalBytes;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked, so the limit work is queued at most once
        /// per recording. Start and Clear reset it to 0.
        /// </summary>
        private int _limitSignaled;
        private bool _disposed;

        /// <summary>新块到达（已算好本块峰值/均方根）。</summary>
        public event Action<float[], float, float> LevelChanged;

        /// <summary>采集设备在录音中途被拔走（USB 麦克风拔线/禁用/独占抢占致流停）。
        /// 之后不再有数据进入缓冲，订阅方需据此复位录音状态。</summary>
        public event Action DeviceLost;

        /// <summary>达到时长上限，自动停止。</summary>
        public event Action LimitReached;

        public bool IsRecording
        {
            // A capture whose device stopped on its own has already cleared its running flag, so
            // this reads false even before OnDeviceLost drops the reference.
            get { return _capture != null && _capture.IsRunning; }
        }

        public int SampleRate
        {
            get { return _sampleRate; }
        }

        public int Channels
        {
            get { return 1; }
        }

        public long ByteLength
        {
            get { lock (_lock) { return _totalBytes; } }
        }

        public bool HasData
        {
            get { return ByteLength > 0; }
        }

        /// <summary>已录时长。按真实音频数据换算，不依赖时钟。</summary>
        public TimeSpan Duration
        {
            get
            {
                long b = ByteLength;
                if (_sampleRate <= 0 || b <= 0) return TimeSpan.Zero;
                // Two bytes per sample, then samples divided by rate: 88200 bytes at 44100 Hz is
                // 44100 samples, or 1.0 s.
                return TimeSpan.FromSeconds((b / 2.0) / _sampleRate);
            }
        }

        /// <summary>录音缓冲的大致内存占用（字节）。</summary>
        public long MemoryBytes
        {
            get { return ByteLength; }
        }

        /// <summary>开始录音。每次新建独立的采集对象，采样率回退由 MicrophoneCapture 负责。</summary>
        public bool Start(int deviceIndex)
        {
            // An active recording keeps running and counts as success; nothing is cleared.
            if (IsRecording) return true;
            // Stop and Clear drop any previous capture and its data, so each new recording starts
            // from an empty buffer.
            Stop();
            Clear();

            var capture = new MicrophoneCapture();
            // The handlers are attached before the device opens, so a failure during start-up is
            // still routed here.
            capture.DataAvailable += OnDataAvailable;
            capture.RawDataAvailable += OnRawDataAvailable;
            capture.DeviceLost += OnDeviceLost;
            if (!capture.Start(deviceIndex))
            {
                // After a failed start, _capture stays null and _detached stays true, so
                // IsRecording reads false.
                try { capture.Dispose(); } catch { }
                return false;
            }
            _capture = capture;
            // The capture may have fallen back to another rate. Taking its value keeps Duration,
            // the limit and the WAV header in line with the stored bytes; at 48000 Hz the limit
            // becomes 28,800,000 bytes.
            if (capture.ActiveSampleRate > 0) _sampleRate = capture.ActiveSampleRate;
            Interlocked.Exchange(ref _limitSignaled, 0);
            // Until this line every callback returns early, so blocks delivered while the device
            // was opening are not recorded.
            _detached = false;
            return true;
        }

        /// <summary>停止录音。</summary>
        /// <remarks>先置分离标志再停设备：停止后仍在排队的回调不再转发事件。</remarks>
        public void Stop()
        {
            // The flag is raised before the device stops. Callbacks still in flight then drop
            // their data, and a normal stop is not reported as DeviceLost.
            _detached = true;
            var c = _capture;
            // Clearing the field first means a second Stop, such as the one queued by the limit
            // handler, returns at the null check.
            _capture = null;
            if (c == null) return;
            // Errors while stopping or releasing are ignored so Stop always completes. The
            // recorded blocks are kept.
            try { c.Stop(); } catch { }
            try { c.Dispose(); } catch { }
        }

        /// <summary>清空录音。</summary>
        public void Clear()
        {
            lock (_lock)
            {
                _chunks.Clear();
                _totalBytes = 0;
            }
            // Resetting the flag lets a new recording signal the limit again.
            Interlocked.Exchange(ref _limitSignaled, 0);
        }

        /// <summary>把一段样本以 16bit PCM 注入为录音内容。会清空既有录音。</summary>
        internal void InjectSamples(float[] samples, int sampleRate)
        {
            Clear();
            if (samples == null || samples.Length == 0) return;
            if (sampleRate > 0) _sampleRate = sampleRate;
            // Each sample becomes two bytes, low byte first, the same layout the capture delivers.
            var pcm = new byte[samples.Length * 2];
            for (int i = 0; i < samples.Length; i++)
            {
                float v = samples[i];
                // Clamping to [-1, 1] keeps v * 32767 inside the short range. For example, 0.5
                // gives 16383.5, which rounds to 16384 and is stored as 0x00 then 0x40.
                if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
                short s = (short)Math.Round(v * 32767f);
                pcm[i * 2] = (byte)(s & 0xFF);
                pcm[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }
            lock (_lock)
            {
                // The whole injection is stored as one block, so Duration, GetSamples and BuildWav
                // treat it like a recording.
                _chunks.Add(pcm);
                _totalBytes += pcm.Length;
            }
        }

        private void OnDataAvailable(float[] samples, float peak, float rms)
        {
            if (_detached) return;
            var h = LevelChanged;
            if (h != null)
            {
                // Subscriber exceptions are swallowed so they never propagate into the capture's
                // audio callback.
                try { h(samples, peak, rms); } catch { }
            }
        }

        /// <summary>采集设备被拔走回调，转发为 <see cref="DeviceLost"/>。</summary>
        private void OnDeviceLost()
        {
            if (_detached) return;        // 主动 Stop 后设备正常停不该冒出此事件
            _detached = true;             // 之后排队的回调不再转发
            // The device has already stopped, so the capture is released here.
            var lost = _capture;
            _capture = null;              // 设备已停，立即摘钩
            try { lost?.Dispose(); } catch { }
            var h = DeviceLost;
            if (h != null)
            {
                // Raised on the capture's thread; subscriber exceptions are swallowed here as
                // well.
                try { h(); } catch { }
            }
        }

        private void OnRawDataAvailable(byte[] buffer, int count)
        {
            // Empty blocks are ignored, as are blocks that arrive after Stop or a lost device.
            if (count <= 0 || _detached) return;

            // 满 5 分钟：只触发一次，在线程池里停设备并通知，不在音频回调线程里直接 Stop。
            if (ByteLength >= (long)_sampleRate * 2L * MaxSeconds)
            {
                // The size check runs before appending, so the block that crosses the limit is
                // still stored and the recording can exceed MaxSeconds by up to one block. At
                // 44100 Hz the limit is 44100 × 2 × 300 = 26,460,000 bytes.
                if (Interlocked.CompareExchange(ref _limitSignaled, 1, 0) == 0)
                {
                    // The queued work calls Stop, which raises _detached, and only then raises
                    // LimitReached, all on a pool thread.
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { Stop(); } catch { }
                        var h = LimitReached;
                        if (h != null)
                        {
                            try { h(); } catch { }
                        }
                    });
                }
                // Every block past the limit is dropped, whether or not this call was the one that
                // queued the stop.
                return;
            }

            var copy = new byte[count];
            // The array belongs to the capture and only its first count bytes hold this block, so
            // those bytes are copied before being kept.
            Buffer.BlockCopy(buffer, 0, copy, 0, count);
            lock (_lock)
            {
                _chunks.Add(copy);
                _totalBytes += count;
            }
        }

        /// <summary>把已录 PCM 解码为单声道浮点样本。</summary>
        public float[] GetSamples()
        {
            byte[][] chunks;
            long total;
            lock (_lock)
            {
                // Only the list is copied under the lock. The blocks themselves never change after
                // being added, so decoding them outside the lock is consistent with total.
                chunks = _chunks.ToArray();
                total = _totalBytes;
            }
            int count = (int)(total / 2);
            var samples = new float[count];
            int idx = 0;
            for (int c = 0; c < chunks.Length; c++)
            {
                var buf = chunks[c];
                // A trailing odd byte in a block is skipped. idx never passes count, the length
                // taken with the snapshot.
                for (int i = 0; i + 1 < buf.Length; i += 2)
                {
                    if (idx >= count) break;
                    // Little-endian bytes are combined into a signed short and scaled by 32768:
                    // 0x4000 gives 0.5, and 0x8000 gives -1.0.
                    short s = (short)(buf[i] | (buf[i + 1] << 8));
                    samples[idx++] = s / 32768f;
                }
            }
            return samples;
        }

        /// <summary>整段录音的峰值与 RMS。</summary>
        public void GetStats(out float peak, out float rms)
        {
            // Decodes the whole recording again on each call.
            StatsOf(GetSamples(), out peak, out rms);
        }

        /// <summary>单个样本数组的峰值与 RMS（自检用）。</summary>
        public static void StatsOf(float[] samples, out float peak, out float rms)
        {
            peak = 0f;
            // Null or empty input gives a peak and rms of 0 rather than dividing by zero.
            if (samples == null || samples.Length == 0)
            {
                rms = 0f;
                return;
            }
            double sum = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                float v = samples[i];
                float a = v < 0 ? -v : v;
                if (a > peak) peak = a;
                // Squares are summed in double to keep precision across long inputs, such as the
                // 13,230,000 samples of five minutes at 44100 Hz.
                sum += (double)v * v;
            }
            // The root of the mean square: a ±0.5 sine gives about 0.3536.
            rms = (float)Math.Sqrt(sum / samples.Length);
        }

        /// <summary>生成一段 WAV 字节（16bit PCM 单声道，实际采样率）。</summary>
        public byte[] BuildWav()
        {
            byte[][] chunks;
            long total;
            lock (_lock)
            {
                chunks = _chunks.ToArray();
                total = _totalBytes;
            }

            // Blocks are concatenated in arrival order, then wrapped with the rate currently
            // stored.
            using (var ms = new MemoryStream((int)total))
            {
                for (int i = 0; i < chunks.Length; i++)
                {
                    ms.Write(chunks[i], 0, chunks[i].Length);
                }
                return BuildWavFromPcm(ms.ToArray(), _sampleRate);
            }
        }

        /// <summary>把裸 16bit PCM 包成 WAV（自检用：构造确定的正弦再读回核时长/峰值）。</summary>
        public static byte[] BuildWavFromPcm(byte[] pcm, int sampleRate)
        {
            if (pcm == null) pcm = new byte[0];
            // A rate of zero or less falls back to 44100, so the header never carries zero.
            int sr = sampleRate > 0 ? sampleRate : 44100;
            int byteRate = sr * 2;
            using (var ms = new MemoryStream(44 + pcm.Length))
            using (var w = new BinaryWriter(ms, Encoding.ASCII, true))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field: 36 header bytes plus the data.
                // 88200 bytes of PCM gives 88236 here and an 88244-byte file.
                w.Write(36 + pcm.Length);
                w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt "));
                w.Write(16); // PCM 头长度
                w.Write((short)1); // AudioFormat = PCM
                w.Write((short)1); // 单声道
                w.Write(sr);
                // Bytes per second for 16-bit mono: 44100 Hz gives 88200.
                w.Write(byteRate);
                w.Write((short)2); // BlockAlign
                w.Write((short)16); // BitsPerSample
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(pcm.Length);
                w.Write(pcm);
                // Flushing first ensures the writer's buffered bytes are in the stream before
                // ToArray.
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>保存为 WAV 文件。返回是否成功。</summary>
        public bool SaveWav(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                // A missing parent directory is created. A bare file name has an empty directory
                // part and is written relative to the working directory.
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllBytes(path, BuildWav());
                return true;
            }
            catch
            {
                // Any failure, including one while building the WAV, returns false with no detail.
                return false;
            }
        }

        /// <summary>建议文件名：麦克风录音_年月日_时分秒.wav。</summary>
        public static string DefaultFileName()
        {
            // Uses local time to the second, so two saves within the same second get the same
            // name.
            return string.Format("麦克风录音_{0:yyyyMMdd_HHmmss}.wav", DateTime.Now);
        }

        /// <summary>把时长格式化为 mm:ss.s 风格（满 1 小时为 h:mm:ss.s）。</summary>
        public static string FormatDuration(TimeSpan t)
        {
            if (t.TotalHours >= 1)
            {
                // For example, 3725.5 s formats as "1:02:05.5".
                return string.Format("{0:F0}:{1:00}:{2:00.0}", Math.Floor(t.TotalHours), t.Minutes, t.Seconds + t.Milliseconds / 1000.0);
            }
            // For example, 75.3 s formats as "01:15.3".
            return string.Format("{0:00}:{1:00.0}", (int)t.TotalMinutes, t.Seconds + t.Milliseconds / 1000.0);
        }

        /// <summary>把字节数格式化为可读的 KB/MB 文本。</summary>
        public static string FormatSize(long bytes)
        {
            // For example, 1,572,864 bytes gives "1.5 MB" and 2048 gives "2 KB"; anything below
            // 1024 is shown in bytes.
            if (bytes >= 1024 * 1024) return string.Format("{0:F1} MB", bytes / 1024.0 / 1024.0);
            if (bytes >= 1024) return string.Format("{0:F0} KB", bytes / 1024.0);
            return bytes + " B";
        }

        public void Dispose()
        {
            // Only the first call does any work: it stops any capture and releases the recorded
            // blocks.
            if (_disposed) return;
            _disposed = true;
            Stop();
            Clear();
        }
    }
}
