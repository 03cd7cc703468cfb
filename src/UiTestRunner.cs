/*
 * Drives the main window through a fixed, timed script of user actions without anyone at the
 * keyboard, collecting a text report and PNG renders of the window, then shuts the application
 * down. Run sizes the window and then starts a chain of one-shot DispatcherTimers. Each tick does
 * one step and only then creates and starts the next timer, so every step runs on the UI thread
 * after the previous step's layout and playback have had time to settle. The demo flag chooses
 * between injecting a synthetic voice clip (built by MakeDemoVoice) and using the real tone and
 * microphone paths. All steps append to one shared StringBuilder, which the last tick writes to
 * disk and stdout before exiting with code 0.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MicAudioTest
{
    /// <summary>
    /// 界面自动化验证：按固定步骤模拟用户操作，逐项记录状态，并把窗口渲染为 PNG。
    /// 验证完成后写 ui_report.txt 并退出程序。
    /// </summary>
    public static class UiTestRunner
    {
        public static void Run(MainWindow win, string outDir, bool demo)
        {
            StringBuilder report = new StringBuilder();
            report.AppendLine("MicAudioTest 界面自动化验证 v1.2.3" + (demo ? "（demo 合成信号）" : "（真实麦克风）"));
            report.AppendLine("==========================================");

            try
            {
                // An empty or null output directory falls back to the system temp folder, so the
                // report and PNGs always have somewhere to go.
                if (string.IsNullOrEmpty(outDir)) outDir = Path.GetTempPath();
                if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);

                // A fixed position and a tall 1024x1130 size let the first screenshot capture the
                // whole scrolling content of the first tab rather than only the initial viewport.
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                win.Left = 0; win.Top = 0;
                win.Width = 1024; win.Height = 1130;
                win.TestSelectTab(0);

                // Each timer stops itself first in its Tick so it fires exactly once, which makes
                // the nested timers a strict sequence: 900 ms settle, step 1, then 400 ms in demo
                // or 3200 ms when recording, then 900, 700, 400 and 500 ms.
                DispatcherTimer t0 = new DispatcherTimer();
                t0.Interval = TimeSpan.FromMilliseconds(900);
                t0.Tick += delegate
                {
                    t0.Stop();
                    try
                    {
                        if (demo)
                        {
                            // 注入合成语音：走真实的累积→导出→显示路径
                            report.AppendLine("[步骤1] 注入 3.2 秒合成语音（走真实累积/导出/显示路径）");
                            // 3.2 s at 44100 Hz gives 141120 samples, handed to the window as if
                            // it were a finished recording.
                            win.TestInjectClip(MakeDemoVoice(44100, 3.2));
                            bool ok = win.TestPlayReplay();
                            report.AppendLine("[步骤1b] 触发「播放录音」: " + (ok ? "已启动（播放器处于 Playing 状态）" : "启动失败（无输出设备或格式不被支持）"));
                        }
                        else
                        {
                            bool t = win.TestPlayTone();
                            report.AppendLine("[步骤1] 播放 440Hz 测试音: " + (t ? "成功" : "失败（无输出设备）"));
                            win.TestStartRecording();
                            // The recording flag is read back from the window's own status text
                            // rather than from a field, so the report shows what the UI reports.
                            report.AppendLine("        开始后 recording=" + ReadField(win, "recording="));
                        }
                    }
                    catch (Exception ex) { report.AppendLine("        异常: " + ex.Message); }

                    // The 3200 ms wait in live mode is what gives the recording its roughly 3.2 s
                    // length; in demo mode the 400 ms wait stops the replay before the clip can
                    // finish.
                    DispatcherTimer t1 = new DispatcherTimer();
                    t1.Interval = TimeSpan.FromMilliseconds(demo ? 400 : 3200);
                    t1.Tick += delegate
                    {
                        t1.Stop();
                        try
                        {
                            if (!demo)
                            {
                                report.AppendLine("[步骤2] 录音 3.2 秒后停止播放和录音");
                                win.TestStopTone();
                                win.TestStopRecording();
                            }
                            else
                            {
                                // demo 模式：开始回放后隔 0.4s 再停止回放（测「回放未播完」场景）
                                report.AppendLine("[步骤2] 回放中状态 isPlaying=" + win.TestReplayPlaying());
                                win.TestStopReplay();
                                report.AppendLine("        已停止回放，isPlaying=" + win.TestReplayPlaying());
                            }
                        }
                        catch (Exception ex) { report.AppendLine("        异常: " + ex.Message); }

                        DispatcherTimer t2 = new DispatcherTimer();
                        t2.Interval = TimeSpan.FromMilliseconds(900);
                        t2.Tick += delegate
                        {
                            t2.Stop();
                            report.AppendLine("[步骤3] 停止后状态快照：");
                            // The status snapshot is copied line by line and indented so it nests
                            // under the step heading in the report.
                            foreach (string line in Split(win.TestReport())) report.AppendLine("        " + line);

                            string suffix = demo ? "_demo" : "";
                            // 截图1：Tab1 完整长窗口（整个滚动区内容）
                            report.AppendLine("[步骤4] 渲染 Tab1 全貌截图");
                            string p1 = Path.Combine(outDir, "ui_tab1_tall" + suffix + ".png");
                            report.AppendLine("        " + p1 + " → " + Shot(win, p1));
                            // 截图2：默认 980x720 视口（默认首屏）
                            win.Width = 980; win.Height = 720; win.UpdateLayout();
                            DispatcherTimer t3 = new DispatcherTimer();
                            t3.Interval = TimeSpan.FromMilliseconds(700);
                            t3.Tick += delegate
                            {
                                t3.Stop();
                                report.AppendLine("[步骤5] 渲染默认尺寸截图（顶部）");
                                string p2 = Path.Combine(outDir, "ui_tab1_default" + suffix + ".png");
                                report.AppendLine("        " + p2 + " → " + Shot(win, p2));
                                // 截图3：滚动到底部，把录音回放卡片带进视口再渲染
                                DispatcherTimer t4 = new DispatcherTimer();
                                t4.Interval = TimeSpan.FromMilliseconds(400);
                                t4.Tick += delegate
                                {
                                    t4.Stop();
                                    report.AppendLine("[步骤6] 滚动到底部，渲染「录音回放」卡片截图");
                                    // Scrolling happens in its own tick, and the capture is
                                    // deferred another 500 ms so the scroll position has taken
                                    // effect before rendering.
                                    win.TestScrollReplayIntoView();
                                    DispatcherTimer t5 = new DispatcherTimer();
                                    t5.Interval = TimeSpan.FromMilliseconds(500);
                                    t5.Tick += delegate
                                    {
                                        t5.Stop();
                                        string p3 = Path.Combine(outDir, "ui_tab1_replay" + suffix + ".png");
                                        report.AppendLine("        " + p3 + " → " + Shot(win, p3));
                                        report.AppendLine("==========================================");
                                        report.AppendLine("界面自动化验证结束");
                                        // Writing and printing failures are swallowed so that
                                        // Shutdown is still reached; a file without BOM is written
                                        // because UTF8Encoding(false) is used.
                                        try { File.WriteAllText(Path.Combine(outDir, "ui_report" + suffix + ".txt"), report.ToString(), new UTF8Encoding(false)); } catch { }
                                        try { Console.Out.Write(report.ToString()); Console.Out.Flush(); } catch { }
                                        Application.Current.Shutdown(0);
                                    };
                                    t5.Start();
                                };
                                t4.Start();
                            };
                            t3.Start();
                        };
                        t2.Start();
                    };
                    t1.Start();
                };
                t0.Start();
            }
            catch (Exception ex)
            {
                // This catch only covers the synchronous setup above; the tick handlers run later
                // and rely on their own try blocks, and the setup failure exits with code 2
                // instead of 0.
                try { File.WriteAllText(Path.Combine(outDir, "ui_report.txt"), report + "\n异常: " + ex, new UTF8Encoding(false)); } catch { }
                Application.Current.Shutdown(2);
            }
        }

        /// <summary>合成人声：分段包络 + 基频与谐波 + 轻微噪声，用于无交互验证。</summary>
        private static float[] MakeDemoVoice(int sampleRate, double seconds)
        {
            int n = (int)(sampleRate * seconds);
            float[] s = new float[n];
            Random rnd = new Random(20261006);
            // Each row is start time, duration and peak amplitude in seconds and linear units; the
            // syllables span 0.12–0.58, 0.74–1.08, 1.28–1.86, 2.04–2.44 and 2.58–3.13 s, so none
            // overlap and the clip ends in silence.
            double[][] sy = new double[][]
            {
                new double[]{0.12, 0.46, 0.55},
                new double[]{0.74, 0.34, 0.40},
                new double[]{1.28, 0.58, 0.66},
                new double[]{2.04, 0.40, 0.46},
                new double[]{2.58, 0.55, 0.68}
            };
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / sampleRate;
                double env = 0, f0 = 175;
                foreach (double[] sg in sy)
                {
                    double st = sg[0], du = sg[1], am = sg[2];
                    if (t >= st && t < st + du)
                    {
                        // p runs 0 to 1 across the syllable, so the envelope is a half sine
                        // peaking at the midpoint and the pitch swings 165 → 220 → 165 → 110 Hz;
                        // for example t = 0.35 s gives p = 0.5, env 0.55 and f0 165.
                        double p = (t - st) / du;
                        env = am * Math.Sin(Math.PI * p);
                        f0 = 165 + 55 * Math.Sin(2 * Math.PI * p);
                        break;
                    }
                }
                double v = 0;
                if (env > 0)
                {
                    double ph = 2 * Math.PI * f0 * t;
                    // The harmonic weights sum to 1.04, so the loudest syllable peaks near 0.68 ×
                    // 1.04 ≈ 0.71, well inside the ±1 float range.
                    v = env * (0.55 * Math.Sin(ph) + 0.28 * Math.Sin(2 * ph) + 0.14 * Math.Sin(3 * ph) + 0.07 * Math.Sin(4 * ph));
                }
                // Uniform noise of ±0.006 is added everywhere, so the gaps between syllables are
                // not exact zeros.
                s[i] = (float)v + (float)((rnd.NextDouble() * 2 - 1) * 0.006);
            }
            return s;
        }

        private static string[] Split(string s)
        {
            // Null becomes an empty array, CRLF is folded to LF, and blank lines are dropped, so
            // callers get only non-empty lines.
            return (s ?? "").Replace("\r\n", "\n").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string ReadField(MainWindow win, string key)
        {
            string[] lines = Split(win.TestReport());
            // Returns the text after the first line beginning with key, e.g. a line
            // "recording=xyz" with key "recording=" yields "xyz"; a missing key gives "?".
            foreach (string l in lines) if (l.StartsWith(key)) return l.Substring(key.Length);
            return "?";
        }

        /// <summary>
        /// Renders the window's content element (not its frame) to a PNG file and returns a status
        /// string instead of throwing, so a failed capture is recorded and the script continues.
        /// </summary>
        private static string Shot(MainWindow win, string path)
        {
            try
            {
                // Forcing layout makes ActualWidth and ActualHeight reflect any resize or scroll
                // done just before the call.
                win.UpdateLayout();
                FrameworkElement root = win.Content as FrameworkElement;
                if (root == null) return "失败：窗口内容为空";
                // Sizes are rounded up, so a content width of 1007.5 becomes a 1008-pixel image;
                // at 96 DPI one pixel equals one device-independent unit.
                int w = (int)Math.Ceiling(root.ActualWidth);
                int h = (int)Math.Ceiling(root.ActualHeight);
                if (w <= 0 || h <= 0) return "失败：尺寸异常 " + w + "x" + h;
                RenderTargetBitmap rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(root);
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                // FileMode.Create overwrites a previous run's image at the same path.
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    enc.Save(fs);
                }
                return "成功 " + w + "x" + h + "，" + new FileInfo(path).Length + " 字节";
            }
            catch (Exception ex)
            {
                return "失败：" + ex.Message;
            }
        }
    }
}
