using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace MicAudioTest
{
    /// <summary>
    /// 麦克风采集 + 实时峰值/均方根计算。
    ///
    /// 音频回调在 NAudio 的音频线程中运行，外部通过 <see cref="DataAvailable"/> 事件接收
    /// 已算好峰值/均方根的样本块，不直接触碰 UI。
    /// </summary>
    public class MicrophoneCapture : IDisposable
    {
        // 采样率回退链。44100 → 48000（不少麦克风只给 48000）
        // → 16000（语音麦常只给 16000）→ 8000（最后兜底）。
        // 开流失败 → fallback 到下一档，全链失败 → Start 返回 false。
        private static readonly int[] SampleRates = new int[] { 44100, 48000, 16000, 8000 };

        /// <summary>
        /// Replaced on every TryStart attempt. After a failed attempt it is null.
        /// </summary>
        private WaveInEvent _waveIn;
        private bool _running;
        private bool _disposed;

        /// <summary>
        /// 新样本块到达。参数：本块单声道浮点样本、峰值(0~1)、均方根振幅(0~1)。
        /// 注意：此事件在音频线程触发，订阅方需自行 BeginInvoke 回 UI 线程。
        /// </summary>
        public event Action<float[], float, float> DataAvailable;

        /// <summary>每个音频缓冲到达时触发（在 NAudio 音频线程中）。
        /// 参数：raw byte[] 缓冲、本缓冲已录字节数。订阅方用于追加 16bit PCM 到录音缓冲。</summary>
        public event Action<byte[], int> RawDataAvailable;

        /// <summary>采集设备异常停止（USB 拔线/禁用/独占被抢）。
        /// 在 NAudio 音频线程触发，订阅方自行转 UI 线程处理；应在 Start 前订阅。</summary>
        public event Action DeviceLost;

        public bool IsRunning
        {
            get { return _running; }
        }

        /// <summary>当前实际生效的采样率（开流回退时可能降级为 44100 以外的值）。
        /// 未启动/全链失败时为 0。</summary>
        public int ActiveSampleRate { get; private set; }

        /// <summary>
        /// 枚举所有可用的录音输入设备名称。
        /// </summary>
        public static List<string> EnumerateDevices()
        {
            var result = new List<string>();
            try
            {
                int n = WaveInEvent.DeviceCount;
                for (int i = 0; i < n; i++)
                {
                    var caps = WaveInEvent.GetCapabilities(i);
                    result.Add(caps.ProductName);
                }
            }
            catch
            {
                // ignore
            }
            return result;
        }

        /// <summary>
        /// 开始采集。按采样率回退链逐一尝试开流，首个成功的生效
        /// （<see cref="ActiveSampleRate"/> 即用的采样率）。
        /// 每次尝试 new 独立的 WaveInEvent，不复用。
        /// </summary>
        public bool Start(int deviceIndex = 0)
        {
            // Already started: the existing rate and device are kept.
            if (_running) return true;
            // Release a device left by an earlier run or a lost device, so that the next Stop or
            // Dispose releases the new one.
            Dispose();
            _disposed = false;

            foreach (int sampleRate in SampleRates)
            {
                if (TryStart(deviceIndex, sampleRate))
                {
                    ActiveSampleRate = sampleRate;
                    return true;
                }
            }

            // Once the whole chain fails, this instance is disposed; a later Start tries again.
            Dispose();
            return false;
        }

        /// <summary>按指定采样率新建并启动 WaveInEvent。任一异常 → 释放该实例、返回 false。</summary>
        private bool TryStart(int deviceIndex, int sampleRate)
        {
            try
            {
                // 40 ms buffers at 44100 Hz give about 1764 samples, or 3528 bytes, per
                // DataAvailable call.
                _waveIn = new WaveInEvent
                {
                    DeviceNumber = deviceIndex,
                    WaveFormat = new WaveFormat(sampleRate, 16, 1),
                    BufferMilliseconds = 40
                };
                _waveIn.DataAvailable += OnDataAvailable;
                _waveIn.RecordingStopped += OnRecordingStopped;
                _waveIn.StartRecording();
                // _running is set only after StartRecording returns. A throw leaves it false, and
                // the next rate is tried.
                _running = true;
                return true;
            }
            catch (Exception)
            {
                try { _waveIn?.Dispose(); } catch { }
                _waveIn = null;
                return false;
            }
        }

        private void OnRecordingStopped(object sender, StoppedEventArgs e)
        {
            // 正常 Stop() 路径里 _running 已被置为 false → 这里安静退出
            // 异常路径（驱动出错/设备拔线）→ _running 仍为 true → 通报设备已停
            if (!_running) return;
            _running = false;
            // The device's own stop is reported only if Stop or Dispose has not already cleared
            // _running.
            try { DeviceLost?.Invoke(); } catch { }
        }

        /// <summary>停止采集。</summary>
        public void Stop()
        {
            if (!_running) return;
            // Clear _running before StopRecording, so the RecordingStopped that follows is treated
            // as a normal stop and doesn't raise DeviceLost.
            _running = false;
            try
            {
                _waveIn?.StopRecording();
            }
            catch
            {
                // ignore
            }
            Dispose();
        }

        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            try
            {
                if (e.BytesRecorded > 0)
                {
                    var raw = RawDataAvailable;
                    // The raw bytes are forwarded before the levels are computed. Subscribers must
                    // copy, because the buffer belongs to NAudio.
                    if (raw != null) raw(e.Buffer, e.BytesRecorded);
                }

                int sampleCount = e.BytesRecorded / 2; // 16bit 单声道
                var samples = new float[sampleCount];
                float peak = 0f;
                float sumSq = 0f;

                for (int i = 0; i < sampleCount; i++)
                {
                    short v = (short)(e.Buffer[i * 2] | (e.Buffer[i * 2 + 1] << 8));
                    float f = v / 32768f;
                    samples[i] = f;
                    float a = Math.Abs(f);
                    if (a > peak) peak = a;
                    sumSq += f * f;
                }

                // Math.Max keeps an empty buffer from dividing by zero, giving an rms of 0.
                float rms = (float)Math.Sqrt(sumSq / Math.Max(1, sampleCount));
                var handler = DataAvailable;
                if (handler != null)
                {
                    handler(samples, peak, rms);
                }
            }
            catch
            {
                // 吞掉非关键异常，避免音频线程崩溃影响上层 UI。
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _running = false;
            if (_waveIn != null)
            {
                // Handlers are detached before StopRecording, so disposing never fires DeviceLost.
                try { _waveIn.DataAvailable -= OnDataAvailable; } catch { }
                try { _waveIn.RecordingStopped -= OnRecordingStopped; } catch { }
                try { _waveIn.StopRecording(); } catch { }
                try { _waveIn.Dispose(); } catch { }
                _waveIn = null;
            }
        }
    }
}
