/*
 * xUnit tests for the playback pieces. They count the self-test's PASS lines, check clipping in
 * MemorySampleProvider's replay gain and compare ChannelMapProvider's stereo output against a mono
 * sine for each channel mode. They also check that WaveformTapProvider passes samples through
 * while reporting a separate copy, and that the embedded voice opens as audio and can be extracted
 * again after AudioPlayer plays and stops it.
 */
using System;
using System.IO;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace MicAudioTest.Tests
{
    public class PlaybackTests
    {
        [Fact]
        public void SelfTestPassesAllFiveChecks()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console.Out is process-wide, so the finally block restores it even if Run throws.
            Console.SetOut(output);
            int exitCode;
            try
            {
                exitCode = SelfTest.Run();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal(0, exitCode);
            // Exactly five lines must begin with "[PASS]".
            Assert.Equal(5, output.ToString().Split('\n').Count(line => line.StartsWith("[PASS]")));
        }

        [Fact]
        public void ReplayGainClipsAndNonPositiveGainKeepsSamples()
        {
            var samples = new[] { 0.5f, -0.5f, 0.1f };
            var buffer = new float[3];
            // With gain 4 the inputs become 2, -2 and 0.4, so the expected 1 and -1 show clipping
            // to the ±1 range. Gain 0 below must leave the samples unchanged.
            new MemorySampleProvider(samples, 44100, false, 4f).Read(buffer, 0, 3);
            Assert.Equal(new[] { 1f, -1f, 0.4f }, buffer);
            new MemorySampleProvider(samples, 44100, false, 0f).Read(buffer, 0, 3);
            Assert.Equal(samples, buffer);
        }

        [Fact]
        public void ToneChannelsFollowTheMode()
        {
            var mono = new float[100];
            // This is the reference tone. Each mode gets a fresh NewTone so both sides start at
            // the same phase.
            NewTone().Read(mono, 0, mono.Length);
            foreach (ChannelMapProvider.ChannelMode mode in Enum.GetValues(typeof(ChannelMapProvider.ChannelMode)))
            {
                var stereo = new ChannelMapProvider(NewTone(), mode);
                Assert.Equal(2, stereo.WaveFormat.Channels);
                var buffer = new float[200];
                // 200 interleaved floats are 100 stereo frames, one per mono sample: even indexes
                // are left and odd indexes are right.
                Assert.Equal(200, stereo.Read(buffer, 0, buffer.Length));
                for (int i = 0; i < mono.Length; i++)
                {
                    Assert.Equal(mode == ChannelMapProvider.ChannelMode.RightOnly ? 0f : mono[i], buffer[i * 2]);
                    Assert.Equal(mode == ChannelMapProvider.ChannelMode.LeftOnly ? 0f : mono[i], buffer[i * 2 + 1]);
                }
            }
        }

        private static ISampleProvider NewTone()
        {
            return new SignalGenerator(44100, 1) { Gain = 0.6, Frequency = 440, Type = SignalGeneratorType.Sin };
        }

        [Fact]
        public void WaveformTapPassesTheBufferThroughAndReportsACopy()
        {
            var tap = new WaveformTapProvider(new MemorySampleProvider(new[] { 0.25f, -0.75f, 0.5f }, 44100, false));
            float[] reported = null;
            float reportedPeak = 0f;
            tap.SamplesRead += (samples, peak, rms) => { reported = samples; reportedPeak = peak; };
            var buffer = new float[5];
            // The read starts at offset 1 and asks for 4 samples, but the source holds only 3. So
            // 3 is returned and slots 0 and 4 stay zero.
            Assert.Equal(3, tap.Read(buffer, 1, 4));
            Assert.Equal(new[] { 0f, 0.25f, -0.75f, 0.5f, 0f }, buffer);
            // Changing the buffer after the read shows the reported array is separate: it still
            // holds the original values. The peak is the largest absolute value, 0.75.
            buffer[1] = 9f;
            Assert.Equal(new[] { 0.25f, -0.75f, 0.5f }, reported);
            Assert.Equal(0.75f, reportedPeak);
        }

        [Fact]
        public void EmbeddedVoiceOpensAsAudio()
        {
            string path = TestVoiceManager.ExtractEmbeddedVoice();
            Assert.NotNull(path);
            using (var reader = new AudioFileReader(path))
            {
                Assert.True(reader.TotalTime.TotalSeconds >= 3);
            }
        }

        [Fact]
        public void VoiceCanBeExtractedAgainAfterPlayFileAndStop()
        {
            using (var player = new AudioPlayer())
            {
                string path = TestVoiceManager.ExtractEmbeddedVoice();
                Assert.NotNull(path);
                // After play and stop, a second extraction must still return a path.
                player.PlayFile(path);
                player.Stop();
                Assert.NotNull(TestVoiceManager.ExtractEmbeddedVoice());
            }
        }
    }
}
