/*
 * Turns a mono sample provider into a stereo one at the same sample rate. Each source sample goes
 * to the left channel, the right channel or both, as the chosen mode says, and the silent side
 * gets 0. `AudioPlayer.PlayTone` uses this to place its sine tone.
 */
using NAudio.Wave;

namespace MicAudioTest
{
    /// <summary>
    /// 声道映射：把任意 mono 源复制成 stereo，或者只放左/右声道。
    /// </summary>
    public class ChannelMapProvider : ISampleProvider
    {
        public enum ChannelMode { Both, LeftOnly, RightOnly }

        private readonly ISampleProvider _source;
        private readonly ChannelMode _mode;

        public WaveFormat WaveFormat { get; }

        public ChannelMapProvider(ISampleProvider source, ChannelMode mode)
        {
            _source = source;
            _mode = mode;
            // Only the source's sample rate is taken; the source is read as one sample per frame,
            // so a multi-channel source would be interleaved wrongly.
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // `count` is measured in interleaved floats, so half that many mono samples are
            // requested. For example, count 1024 reads 512 and returns 1024. An odd count of 5
            // fills 2 frames and returns 4, and a count of 1 returns 0.
            int monoSamples = count / 2;
            if (monoSamples <= 0) return 0;
            // A new temporary buffer is allocated on every read.
            var tmp = new float[monoSamples];
            int read = _source.Read(tmp, 0, monoSamples);
            for (int i = 0; i < read; i++)
            {
                float l = 0f, r = 0f;
                switch (_mode)
                {
                    case ChannelMode.Both: l = r = tmp[i]; break;
                    case ChannelMode.LeftOnly: l = tmp[i]; r = 0f; break;
                    case ChannelMode.RightOnly: l = 0f; r = tmp[i]; break;
                }
                buffer[offset + i * 2 + 0] = l;
                buffer[offset + i * 2 + 1] = r;
            }
            // The return value is twice the number of mono samples read, so a short source read
            // gives a short stereo result.
            return read * 2;
        }
    }
}
