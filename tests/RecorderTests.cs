/*
 * xUnit tests for MicRecorder. Injected samples are saved as a 16-bit mono WAV into a folder that
 * does not yet exist, then read back and compared sample by sample. Other tests cover Clear
 * leaving only a header, Start failing on a device index that cannot be opened, and the duration
 * and size text formats.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using NAudio.Wave;
using Xunit;

namespace MicAudioTest.Tests
{
    public class RecorderTests
    {
        [Fact]
        public void SaveWavWritesTheRecordingIntoANewFolder()
        {
            var samples = new float[8000];
            // 8000 samples at 16000 Hz make 0.5 s of a 440 Hz sine with amplitude 0.5.
            for (int i = 0; i < samples.Length; i++) samples[i] = (float)(0.5 * Math.Sin(2 * Math.PI * 440 * i / 16000.0));
            var recorder = new MicRecorder();
            recorder.InjectSamples(samples, 16000);
            // The root is unique and "sub" does not exist yet, so SaveWav has to create the
            // folders. The finally block deletes the whole root.
            string root = Path.Combine(Path.GetTempPath(), "MicAudioTest_" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(root, "sub", "rec.wav");
            try
            {
                Assert.True(recorder.SaveWav(path));
                using (var reader = new WaveFileReader(path))
                {
                    Assert.Equal(16000, reader.WaveFormat.SampleRate);
                    Assert.Equal(1, reader.WaveFormat.Channels);
                    Assert.Equal(16, reader.WaveFormat.BitsPerSample);
                    Assert.Equal(samples.Length, reader.SampleCount);
                    Assert.Equal(TimeSpan.FromSeconds(0.5), reader.TotalTime);
                    Assert.Equal(TimeSpan.FromSeconds(0.5), recorder.Duration);
                    for (int i = 0; i < samples.Length; i++)
                    {
                        // The written value is compared as the sample times 32767, and the value
                        // read back is scaled by 32768. Both sides are rounded to whole 16-bit
                        // steps.
                        Assert.Equal(Math.Round(samples[i] * 32767f), Math.Round(reader.ReadNextSampleFrame()[0] * 32768f));
                    }
                }
                // An empty path must make SaveWav return false.
                Assert.False(recorder.SaveWav(""));
            }
            finally
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ClearLeavesABareWavHeader()
        {
            var recorder = new MicRecorder();
            recorder.InjectSamples(new[] { 0.1f, -0.2f, 0.3f }, 44100);
            recorder.Clear();
            Assert.False(recorder.HasData);
            // 44 bytes is the standard RIFF/WAVE header with an empty data chunk.
            Assert.Equal(44, recorder.BuildWav().Length);
        }

        [Fact]
        public void StartOnADeviceThatCannotBeOpenedFails()
        {
            using (var recorder = new MicRecorder())
            {
                // After the failed start the recorder must not be recording and must hold zero
                // bytes.
                Assert.False(recorder.Start(999));
                Assert.False(recorder.IsRecording);
                Assert.Equal(0, recorder.ByteLength);
            }
        }

        [Fact]
        public void InfoLineFormatsDurationAndSize()
        {
            // The invariant culture fixes the decimal separator as ".". For example, 75.3 s gives
            // minutes and seconds, 3725.4 s adds an hour field, and 1572864 is 1.5 × 1048576.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("01:15.3", MicRecorder.FormatDuration(TimeSpan.FromSeconds(75.3)));
            Assert.Equal("1:02:05.4", MicRecorder.FormatDuration(TimeSpan.FromSeconds(3725.4)));
            Assert.Equal("512 B", MicRecorder.FormatSize(512));
            Assert.Equal("2 KB", MicRecorder.FormatSize(2048));
            Assert.Equal("1.5 MB", MicRecorder.FormatSize(1572864));
        }
    }
}
