using System;
using NAudio.Wave;

namespace MicAudioTest
{
    /// <summary>
    /// Pass-through tap: reports a copy of every buffer read from the source together with its peak.
    /// </summary>
    public class WaveformTapProvider : ISampleProvider, IDisposable
    {
        private readonly ISampleProvider _source;

        public WaveFormat WaveFormat => _source.WaveFormat;

        public event Action<float[], float, float> SamplesRead;

        public WaveformTapProvider(ISampleProvider source)
        {
            _source = source;
        }

        /// <summary>
        /// Buffer contents pass through unchanged; only the listener sees a copy.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            var handler = SamplesRead;
            if (read > 0 && handler != null)
            {
                float peak = 0f;
                for (int i = 0; i < read; i++)
                {
                    float v = Math.Abs(buffer[offset + i]);
                    if (v > peak) peak = v;
                }
                // The copy is required because the caller reuses the buffer after Read returns.
                // For stereo sources the copy and the peak cover both channels interleaved.
                var copy = new float[read];
                for (int i = 0; i < read; i++) copy[i] = buffer[offset + i];
                // The third argument is always 0; no RMS is computed here.
                handler(copy, peak, 0f);
            }
            return read;
        }

        /// <summary>Disposes the source if it is disposable, such as the file reader of PlayFile.</summary>
        public void Dispose()
        {
            (_source as IDisposable)?.Dispose();
        }
    }
}
