/*
 * Checks the WAV writer, the in-memory playback source and the statistics helper without any UI,
 * and writes a report to standard output. Run calls five checks in a fixed order. Each check
 * appends one PASS or FAIL line to a shared StringBuilder and returns 0 or 1, and their sum
 * decides the exit code. MakePcm supplies a deterministic half-amplitude 440 Hz tone for the WAV
 * checks. RunReplayProbe is separate: it plays a tone through a real output device, logs how
 * playback consumes it through the CountingProvider wrapper, and always returns 0.
 */
using System;
using System.IO;
using System.Text;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MicAudioTest
{
    /// <summary>
    /// 不依赖 WPF 的自检，结果写到标准输出。
    /// 锁定：①WAV 头字节 ②WAV 反读回放 ③内存回放源（单次 + 循环）④录音统计。
    /// </summary>
    public static class SelfTest
    {
        public static int Run()
        {
            // The whole report is built in memory and written once at the end.
            var sb = new StringBuilder();
            int failed = 0;

            sb.AppendLine("MicAudioTest 自检 v1.2.3 —— 示例工作室制作");
            sb.AppendLine("==================================================");

            // Each check returns 0 or 1, so failed ends up as the number of failing checks.
            failed += CheckWavHeader(sb);
            failed += CheckWavRoundTrip(sb);
            failed += CheckMemoryProviderOnce(sb);
            failed += CheckMemoryProviderLoop(sb);
            failed += CheckStats(sb);

            sb.AppendLine("==================================================");
            sb.AppendLine(failed == 0 ? "结果：全部通过（PASS）" : "结果：有 " + failed + " 项失败（FAIL）");

            Console.Out.Write(sb.ToString());
            Console.Out.Flush();
            // Exit code 0 only when every check passed, otherwise 1.
            return failed == 0 ? 0 : 1;
        }

        /// <summary>440Hz 半幅正弦 16bit PCM。</summary>
        private static byte[] MakePcm(int sampleCount, int sampleRate)
        {
            var pcm = new byte[sampleCount * 2];
            for (int i = 0; i < sampleCount; i++)
            {
                // The amplitude 0.5 × 32767 puts peaks near ±16384. Dividing i by sampleRate gives
                // time in seconds, and bytes are stored low byte first, matching the recorder.
                short s = (short)Math.Round(0.5 * Math.Sin(2.0 * Math.PI * 440.0 * i / sampleRate) * 32767.0);
                pcm[i * 2] = (byte)(s & 0xFF);
                pcm[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }
            return pcm;
        }

        private static int CheckWavHeader(StringBuilder sb)
        {
            // 44100 samples give 88200 data bytes.
            var pcm = MakePcm(44100, 44100);
            byte[] wav = MicRecorder.BuildWavFromPcm(pcm, 44100);

            // These are the fixed offsets of a 44-byte canonical header: tags at 0, 8, 12 and 36,
            // RIFF size at 4, channels at 22, rate at 24, byte rate at 28, block align at 32, bits
            // at 34 and data size at 40.
            string riff = Encoding.ASCII.GetString(wav, 0, 4);
            string wave = Encoding.ASCII.GetString(wav, 8, 4);
            string fmt = Encoding.ASCII.GetString(wav, 12, 4);
            string data = Encoding.ASCII.GetString(wav, 36, 4);
            int riffSize = BitConverter.ToInt32(wav, 4);
            int channels = BitConverter.ToInt16(wav, 22);
            int sampleRate = BitConverter.ToInt32(wav, 24);
            int byteRate = BitConverter.ToInt32(wav, 28);
            int bits = BitConverter.ToInt16(wav, 34);
            int blockAlign = BitConverter.ToInt16(wav, 32);
            int dataSize = BitConverter.ToInt32(wav, 40);

            // The expected values follow from the input: byte rate 44100 × 2 = 88200, RIFF size 36
            // + 88200 = 88236, and total length 88244.
            bool ok = riff == "RIFF" && wave == "WAVE" && fmt == "fmt " && data == "data"
                      && channels == 1 && sampleRate == 44100 && bits == 16 && blockAlign == 2
                      && byteRate == 88200 && dataSize == pcm.Length && riffSize == 36 + pcm.Length
                      && wav.Length == 44 + pcm.Length;

            sb.AppendLine(ok
                ? "[PASS] 1. WAV 头生成：RIFF/WAVE/fmt /data 正确，单声道 16bit " + 44100 + "Hz，" + dataSize + " 字节"
                : string.Format("[FAIL] 1. WAV 头生成异常：riff={0} wave={1} fmt={2} data={3} ch={4} rate={5} bits={6} blockAlign={7} byteRate={8} dataSize={9} riffSize={10} len={11}",
                    riff, wave, fmt, data, channels, sampleRate, bits, blockAlign, byteRate, dataSize, riffSize, wav.Length));
            return ok ? 0 : 1;
        }

        private static int CheckWavRoundTrip(StringBuilder sb)
        {
            // 22050 samples at 44100 Hz is exactly 0.5 s.
            var pcm = MakePcm(22050, 44100);
            byte[] wav = MicRecorder.BuildWavFromPcm(pcm, 44100);

            bool ok;
            string info;
            try
            {
                // A fixed name in the temp folder, overwritten on each run.
                string path = Path.Combine(Path.GetTempPath(), "MicAudioTest_selftest.wav");
                File.WriteAllBytes(path, wav);
                using (var reader = new WaveFileReader(path))
                {
                    // reader.Length is the data chunk's byte count, so halving it gives the 16-bit
                    // mono sample count.
                    int samples = (int)(reader.Length / 2); // data 字节数，16bit 单声道 = 样本数
                    double secs = reader.TotalTime.TotalSeconds;
                    bool lenOk = samples == 22050;
                    // The duration the reader reports may differ from 0.5 s by up to 0.02 s.
                    bool durOk = Math.Abs(secs - 0.5) < 0.02;
                    var fmtOk = reader.WaveFormat.SampleRate == 44100 && reader.WaveFormat.Channels == 1 && reader.WaveFormat.BitsPerSample == 16;
                    ok = lenOk && durOk && fmtOk;
                    info = string.Format("采样={0}/{1} 时长={2:F3}s 格式={3}Hz/{4}ch/{5}bit",
                        samples, 22050, secs, reader.WaveFormat.SampleRate, reader.WaveFormat.Channels, reader.WaveFormat.BitsPerSample);
                    // 数据一致性：写出的 data 块应等于原 PCM
                    if (ok)
                    {
                        // The byte comparison runs only when length, duration and format already
                        // agree.
                        var read = new byte[reader.Length];
                        int n = reader.Read(read, 0, read.Length);
                        if (n != pcm.Length)
                        {
                            ok = false;
                            info += " 读取长度不符";
                        }
                        else
                        {
                            for (int i = 0; i < pcm.Length; i++)
                            {
                                // Reports only the first differing offset, then stops comparing.
                                if (read[i] != pcm[i]) { ok = false; info += " 第 " + i + " 字节不一致"; break; }
                            }
                        }
                    }
                }
                // The delete runs after the reader is disposed, so the file is no longer held
                // open; a failed delete is ignored.
                try { File.Delete(path); } catch { }
            }
            catch (Exception ex)
            {
                // Any exception, whether in writing or parsing, counts as a failure and its
                // message becomes the detail.
                ok = false;
                info = "异常 " + ex.Message;
            }

            sb.AppendLine(ok
                ? "[PASS] 2. WAV 反读回放：NAudio 读取 " + info + "，内容逐字节一致"
                : "[FAIL] 2. WAV 反读回放异常：" + info);
            return ok ? 0 : 1;
        }

        private static int CheckMemoryProviderOnce(StringBuilder sb)
        {
            int sr = 44100;
            int count = 1000;
            var data = new float[count];
            for (int i = 0; i < count; i++) data[i] = (float)Math.Sin(i * 0.05) * 0.5f;

            // The third argument false selects the single-pass case, in contrast with true in the
            // loop check.
            var provider = new MemorySampleProvider(data, sr, false, 1f);
            bool fmtOk = provider.WaveFormat.SampleRate == sr && provider.WaveFormat.Channels == 1;

            var buffer = new float[count + 512]; // 故意比数据还大，检验不会溢出/越界
            // Although 1512 slots are offered, the read must return exactly the 1000 stored
            // samples.
            int read = provider.Read(buffer, 0, buffer.Length);
            bool lenOk = read == count;

            bool dataOk = true;
            // Samples must match the source to within 1e-6.
            for (int i = 0; i < Math.Min(read, count); i++) if (Math.Abs(buffer[i] - data[i]) > 1e-6f) { dataOk = false; break; }

            // 非循环：数据读完后再读必须返回 0（触发自然播放结束）
            bool endOk = provider.Read(new float[512], 0, 512) == 0;

            bool ok = fmtOk && lenOk && dataOk && endOk;
            sb.AppendLine(ok
                ? string.Format("[PASS] 3. 内存回放源（单次）：格式 {0}Hz/{1}ch，读出 {2}/{3} 样本，之后返回 0 触发自然结束", provider.WaveFormat.SampleRate, provider.WaveFormat.Channels, read, count)
                : string.Format("[FAIL] 3. 内存回放源（单次）异常：fmtOk={0} lenOk={1}({2}/{3}) dataOk={4} endOk={5}", fmtOk, lenOk, read, count, dataOk, endOk));
            return ok ? 0 : 1;
        }

        private static int CheckMemoryProviderLoop(StringBuilder sb)
        {
            int sr = 44100;
            int count = 1000;
            var data = new float[count];
            for (int i = 0; i < count; i++) data[i] = (float)Math.Sin(i * 0.05) * 0.5f;

            var provider = new MemorySampleProvider(data, sr, true, 1f);
            int total = count * 5; // 读 5 个周期，应绕回而非截断
            var buffer = new float[total];
            // A single Read of 5000 must be filled completely, wrapping past the end of the data
            // four times.
            int read = provider.Read(buffer, 0, total);

            bool lenOk = read == total;
            bool dataOk = true;
            for (int i = 0; i < read; i++)
            {
                // Index i maps back into the source: output 1000 expects data[0], and 2500 expects
                // data[500].
                float expect = data[i % count];
                if (Math.Abs(buffer[i] - expect) > 1e-6f) { dataOk = false; break; }
            }

            bool ok = lenOk && dataOk;
            sb.AppendLine(ok
                ? string.Format("[PASS] 4. 内存回放源（循环）：连续读出 {0} 样本（{1} 个周期）无中断，数据与源逐样本一致", read, read / count)
                : string.Format("[FAIL] 4. 内存回放源（循环）异常：lenOk={0}({1}/{2}) dataOk={3}", lenOk, read, total, dataOk));
            return ok ? 0 : 1;
        }

        private static int CheckStats(StringBuilder sb)
        {
            // 0.5 幅 440Hz 正弦：理论峰值 0.5、RMS 0.3536
            int n = 44100;
            var samples = new float[n];
            // 44100 samples at 44100 Hz are exactly 440 whole cycles, so the mean square is 0.125
            // and the RMS is 0.5 / √2 ≈ 0.3536. The sampled peak lands close enough to the crest
            // to be within 0.01 of 0.5.
            for (int i = 0; i < n; i++) samples[i] = (float)(0.5 * Math.Sin(2 * Math.PI * 440.0 * i / 44100));
            float peak, rms;
            MicRecorder.StatsOf(samples, out peak, out rms);
            bool peakOk = Math.Abs(peak - 0.5f) < 0.01f;
            bool rmsOk = Math.Abs(rms - 0.3536f) < 0.01f;
            bool ok = peakOk && rmsOk;
            sb.AppendLine(ok
                ? string.Format("[PASS] 5. 录音统计：峰值 {0:F4}（应≈0.5000），RMS {1:F4}（应≈0.3536）", peak, rms)
                : string.Format("[FAIL] 5. 录音统计异常：峰值 {0:F4} peakOk={1}，RMS {2:F4} rmsOk={3}", peak, peakOk, rms, rmsOk));
            return ok ? 0 : 1;
        }

        /// <summary>
        /// 真实设备回放探针。
        /// 把 MemorySampleProvider 经计数包装喂入 WaveOutEvent 实际播放，
        /// 记录设备回调是否持续消费（ReadCalls 增长）、PlaybackStopped 是否触发、停在什么状态、是否有异常；
        /// 再以 SignalGenerator 音源作对照组。
        /// 测试音为 3 秒 440Hz，带 0.9 秒周期的方波包络，便于分辨是否被截短。
        /// </summary>
        public static int RunReplayProbe()
        {
            var sb = new StringBuilder();
            sb.AppendLine("MicAudioTest 真实设备回放探针 v1.2.3 —— 示例工作室制作");
            sb.AppendLine("==================================================");

            // 132300 = 3 × 44100 samples.
            int count = 132300; // 3.0 秒
            var data = new float[count];
            for (int i = 0; i < count; i++)
            {
                double t = i / 44100.0;
                // 0.9 秒周期方波包络（1.0 / 0.15）× 440Hz 正弦
                double env = (Math.Sin(2.0 * Math.PI * t / 0.9) > 0) ? 1.0 : 0.15;
                // Loud segments peak at 0.5 and quiet ones at 0.075. Each 0.9 s period gives 0.45
                // s loud, then 0.45 s quiet.
                data[i] = (float)(0.5 * env * Math.Sin(2.0 * Math.PI * 440.0 * t));
            }

            // The wrapper counts every Read that the output device makes into the memory source.
            var counter = new CountingProvider(new MemorySampleProvider(data, 44100, false, 1f));
            var t0 = System.Diagnostics.Stopwatch.StartNew();
            bool endedFired = false;
            string endedInfo = "";
            Exception endedEx = null;
            long endedMs = -1;
            using (var oStop = new WaveOutEvent())
            {
                // Runs when playback ends or fails, recording the elapsed time and any exception.
                oStop.PlaybackStopped += (o, e) =>
                {
                    endedFired = true;
                    endedEx = e?.Exception;
                    endedMs = t0.ElapsedMilliseconds;
                    endedInfo = "PlaybackStopped @ " + endedMs + "ms"
                                + ", exception=" + (endedEx == null ? "无" : endedEx.GetType().Name + ":" + endedEx.Message);
                };
                // 第二个参数为 convertTo16Bit：保持浮点输出
                oStop.Init(counter, false);
                oStop.Play();
                sb.AppendLine("WaveOutEvent 已启动（3.0 秒 440Hz 非循环）");
                // Polls every 100 ms for up to 4.5 s, 1.5 s past the tone's length, logging the
                // state and counters each time.
                while (t0.Elapsed.TotalMilliseconds < 4500)
                {
                    sb.AppendLine(string.Format("  t={0,5:F0}ms  State={1}  ReadCalls={2}  LastRead={3}  TotalSamples={4}",
                        t0.Elapsed.TotalMilliseconds, oStop.PlaybackState, counter.ReadCalls, counter.LastRead, counter.TotalSamples));
                    // Leaves early only when the state is Stopped and the stop event has also been
                    // seen.
                    if (oStop.PlaybackState == PlaybackState.Stopped && endedFired) break;
                    System.Threading.Thread.Sleep(100);
                }
                // Stops playback if it is still running after the wait; errors are ignored.
                try { oStop.Stop(); } catch { }
            }
            sb.AppendLine(endedFired ? "  " + endedInfo : "  PlaybackStopped 4.5 秒内未触发");
            // Comparing TotalSamples with 132300 shows whether the whole tone was consumed.
            sb.AppendLine("  末次 Read 调用返回样本数 LastRead=" + counter.LastRead + "，累计读出 TotalSamples=" + counter.TotalSamples + " / " + count);
            if (counter.LastError != null)
            {
                sb.AppendLine("  ⚠ Read 抛出异常: " + counter.LastError.GetType().FullName + "：" + counter.LastError.Message + "\n" + counter.LastError.StackTrace);
            }
            else
            {
                sb.AppendLine("  Read 无异常抛出记录");
            }
            sb.AppendLine("  传入 buffer 的运行时类型: " + (counter.BufferType != null ? counter.BufferType.FullName : "(未调用)"));
            sb.AppendLine("==================================================");
            sb.AppendLine();
            sb.AppendLine("---- 对照组：SignalGenerator（PlayTone 同款源）----");

            var t1 = System.Diagnostics.Stopwatch.StartNew();
            using (var oSig = new WaveOutEvent())
            {
                // The generator keeps producing samples, so this control normally runs until the
                // 1.2 s wait ends rather than stopping by itself.
                var cs = new CountingProvider(new SignalGenerator(44100, 1) { Gain = 0.25, Frequency = 440, Type = SignalGeneratorType.Sin });
                bool stopped = false; long stopMs = -1; Exception stopEx = null;
                oSig.PlaybackStopped += (o, e) => { stopped = true; stopMs = t1.ElapsedMilliseconds; stopEx = (e == null) ? null : e.Exception; };
                oSig.Init(cs, false);
                oSig.Play();
                while (t1.Elapsed.TotalMilliseconds < 1200)
                {
                    if (oSig.PlaybackState == PlaybackState.Stopped) break;
                    System.Threading.Thread.Sleep(100);
                }
                sb.AppendLine(string.Format("  1.2 秒后 State={0} ReadCalls={1} TotalSamples={2} stopped={3}@{4}ms ex={5}",
                    oSig.PlaybackState, cs.ReadCalls, cs.TotalSamples, stopped, stopMs, stopEx == null ? "无" : stopEx.GetType().Name + ":" + stopEx.Message));
                try { oSig.Stop(); } catch { }
            }

            sb.AppendLine("==================================================");
            Console.Out.Write(sb.ToString());
            Console.Out.Flush();
            // Always 0: the outcome is read from the report, not from the exit code.
            return 0;
        }

        /// <summary>计数包装：记录下游 Read 被调了几次、每次返回多少样本、最后异常。</summary>
        private sealed class CountingProvider : ISampleProvider
        {
            private readonly ISampleProvider _src;
            /// <summary>
            /// These public counters are updated in Read, from whatever thread playback uses, and
            /// read by the probe's polling loop.
            /// </summary>
            public int ReadCalls;
            /// <summary>
            /// Stays -1 until the first Read.
            /// </summary>
            public int LastRead = -1;
            public long TotalSamples;
            public Exception LastError;
            public Type BufferType;
            /// <summary>
            /// The source's format is copied, so the output device sees the same rate and channel
            /// count.
            /// </summary>
            public CountingProvider(ISampleProvider src) { _src = src; WaveFormat = src.WaveFormat; }
            public WaveFormat WaveFormat { get; }
            public int Read(float[] buffer, int offset, int count)
            {
                ReadCalls++;
                // Records only the first buffer's type.
                if (BufferType == null) BufferType = buffer.GetType();
                try
                {
                    int n = _src.Read(buffer, offset, count);
                    LastRead = n;
                    TotalSamples += n;
                    return n;
                }
                catch (Exception ex)
                {
                    LastError = ex;
                    // Rethrows after recording the error, so playback still sees the failure.
                    throw;
                }
            }
        }

    }
}
