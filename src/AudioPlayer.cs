/*
 * Plays audio through NAudio's `WaveOutEvent` from a file, a generated sine tone, or an in-memory
 * mono buffer. Each source is wrapped in a `WaveformTapProvider`, and the copy and peak it reports
 * for every read are forwarded as `DataAvailable`. Every play method goes through `StartOutput`,
 * which calls `Stop` first, so at most one output device and one source are held at a time. `Stop`
 * tears down the device before disposing the source. When the device stops on its own,
 * `PlaybackEnded` is raised.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MicAudioTest
{
    /// <summary>
    /// MemorySampleProvider: in-memory buffer sample provider, optional loop.
    /// </summary>
    public class MemorySampleProvider : ISampleProvider
    {
        private readonly float[] _samples;
        private readonly bool _loop;
        private readonly float _gain;
        private int _pos;

        public WaveFormat WaveFormat { get; }

        public MemorySampleProvider(float[] samples, int sampleRate, bool loop, float gain = 1f)
        {
            _samples = samples ?? new float[0];
            _loop = loop;
            // A non-positive gain falls back to unity, so a gain of zero cannot silence the
            // buffer.
            _gain = gain <= 0f ? 1f : gain;
            // A non-positive sample rate defaults to 44100. The format is always mono IEEE float.
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate > 0 ? sampleRate : 44100, 1);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // An empty buffer returns 0 even in loop mode; otherwise the loop below would never
            // make progress.
            if (_samples.Length == 0) return 0;
            int written = 0;
            while (written < count)
            {
                // At the end of the buffer, a non-looping provider returns a short count and every
                // later read returns 0. A looping one wraps to the start. For example, with 100
                // samples, position 90 and count 30 in loop mode: copy 10, wrap, copy 20, return
                // 30. Without looping it returns 10.
                if (_pos >= _samples.Length)
                {
                    if (!_loop) break;
                    _pos = 0;
                }
                int canCopy = _samples.Length - _pos;
                int needed = count - written;
                int toCopy = canCopy < needed ? canCopy : needed;
                for (int i = 0; i < toCopy; i++)
                {
                    float v = _samples[_pos + i] * _gain;
                    // Clipping happens after the gain is applied, so amplified peaks are held to
                    // [-1, 1].
                    if (v > 1f) v = 1f;
                    else if (v < -1f) v = -1f;
                    buffer[offset + written + i] = v;
                }
                _pos += toCopy;
                written += toCopy;
            }
            return written;
        }
    }

    public class AudioPlayer : IDisposable
    {
        private WaveOutEvent _waveOut;
        private ISampleProvider _currentProvider;
        private bool _disposed;

        public event Action<float[], float, float> DataAvailable;
        public event Action PlaybackEnded;

        public bool IsPlaying => _waveOut != null && _waveOut.PlaybackState == PlaybackState.Playing;

        private float _volume = 1f;
        public float Volume
        {
            get => _volume;
            set
            {
                // The value is clamped to [0, 1] and stored even when no device exists, so
                // `StartOutput` applies it to the next device.
                _volume = value < 0f ? 0f : (value > 1f ? 1f : value);
                try { if (_waveOut != null) _waveOut.Volume = _volume; } catch { }
            }
        }

        /// <summary>
        /// Stops any current playback and starts a new WaveOutEvent on the provider. On failure everything is cleaned up again.
        /// </summary>
        private bool StartOutput(ISampleProvider provider)
        {
            Stop();

            try
            {
                // Keep a reference so Stop can dispose it if it is disposable.
                _currentProvider = provider;

                _waveOut = new WaveOutEvent();
                // `Init` or `Play` can throw, for example when no output device is available. The
                // catch then calls `Stop`, which also disposes the provider.
                _waveOut.Init(provider);
                _waveOut.Volume = _volume;
                _waveOut.PlaybackStopped += OnStopped;
                _waveOut.Play();
                return true;
            }
            catch (Exception)
            {
                try { Stop(); } catch { }
                return false;
            }
        }

        public bool PlayFile(string path)
        {
            try
            {
                // Stop disposes the tap, which closes the file reader, also when StartOutput fails.
                var tap = new WaveformTapProvider(new AudioFileReader(path));
                // The lambda reads `DataAvailable` on each call, so subscribers added after
                // playback starts still receive buffers.
                tap.SamplesRead += (samples, peak, rms) => DataAvailable?.Invoke(samples, peak, rms);
                return StartOutput(tap);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool PlayTone(double frequency, ChannelMapProvider.ChannelMode mode = ChannelMapProvider.ChannelMode.Both)
        {
            try
            {
                // A mono 44100 Hz sine at gain 0.6 is expanded to stereo by `ChannelMapProvider`
                // according to `mode`.
                var tap = new WaveformTapProvider(
                    new ChannelMapProvider(
                        new SignalGenerator(44100, 1) { Gain = 0.6, Frequency = frequency, Type = SignalGeneratorType.Sin },
                        mode));
                tap.SamplesRead += (samples, peak, rms) => DataAvailable?.Invoke(samples, peak, rms);
                return StartOutput(tap);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Plays an 880 Hz tone on both channels.</summary>
        public bool PlayBeepTones() => PlayTone(880.0);

        /// <summary>
        /// Plays mono samples from memory, optionally looped.
        /// </summary>
        public bool PlaySamples(float[] samples, int sampleRate, bool loop)
        {
            try
            {
                // Returns false for null or empty input without touching the current playback.
                if (samples == null || samples.Length == 0) return false;
                // Limited makeup gain: bring the peak up to 0.9, at most 4x, never attenuate; output is clipped to [-1, 1].
                float gain = 1f;
                float peak = 0f;
                for (int i = 0; i < samples.Length; i++)
                {
                    float a = Math.Abs(samples[i]);
                    if (a > peak) peak = a;
                }
                if (peak > 0.001f)
                {
                    // Example: a peak of 0.3 gives gain 3, and a peak of 0.1 gives 9, capped to 4.
                    // A peak of 0.95 gives 0.947, raised to 1. A peak of 0.001 or below keeps gain
                    // 1, so near-silence is not boosted.
                    gain = 0.9f / peak;
                    if (gain > 4f) gain = 4f;
                    if (gain < 1f) gain = 1f;
                }
                var tap = new WaveformTapProvider(new MemorySampleProvider(samples, sampleRate, loop, gain));
                tap.SamplesRead += (s, p, rms) => DataAvailable?.Invoke(s, p, rms);
                return StartOutput(tap);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Stop()
        {
            if (_waveOut != null)
            {
                // Unsubscribing before `_waveOut.Stop()` means that stops made here do not run
                // `OnStopped`, and so never raise `PlaybackEnded`.
                try { _waveOut.PlaybackStopped -= OnStopped; } catch { }
                try { _waveOut.Stop(); } catch { }
                try { _waveOut.Dispose(); } catch { }
                _waveOut = null;
            }

            // Dispose the current provider, if disposable, only after the WaveOutEvent has stopped.
            if (_currentProvider is IDisposable disposableSource)
            {
                try { disposableSource.Dispose(); } catch { }
            }
            _currentProvider = null;
        }

        private void OnStopped(object sender, StoppedEventArgs e)
        {
            // A natural end closes the current source, such as the file reader of PlayFile, at
            // once; a later Stop disposes it again harmlessly.
            if (sender == _waveOut && _currentProvider is IDisposable source)
            {
                try { source.Dispose(); } catch { }
            }
            // The handler is copied once, and its exceptions are swallowed so a faulty subscriber
            // cannot break the stop path.
            var handler = PlaybackEnded;
            if (handler != null)
            {
                try { handler(); } catch { }
            }
        }

        public void Dispose()
        {
            // The flag makes repeated `Dispose` calls do nothing.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
