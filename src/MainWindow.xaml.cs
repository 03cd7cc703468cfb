/*
 * Runs the main window of a microphone and speaker check tool: recording, replay and WAV export,
 * speaker tests, and a guided full test. While recording, MicRecorder raises level and data events
 * on its capture thread, and each handler forwards them to the UI thread with
 * Dispatcher.BeginInvoke. When recording stops, hits its limit or loses the device,
 * BuildRecordingClip copies the data into _recSamples, which the shared AudioPlayer replays while
 * a wall-clock timer drives the progress bar. Because tones, voice and replay share one
 * AudioPlayer, BtnStopReplay.IsEnabled is the flag every path reads to tell whether a replay is in
 * progress. The full test chains speaker playback, a yes/no prompt, a separate 3-second capture
 * and an advice summary, guarded by _fullTestRunning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MicAudioTest
{
    // -------------------------------------------------------------
    // MainWindow —— 录音回放优先的可视化麦克风 / 扬声器高级检测工具
    // -------------------------------------------------------------
    public partial class MainWindow : Window
    {
        // ---- TAB1 麦克风与录音 ----
        private MicRecorder _recorder;                 // 全程录制麦克风原始流
        /// <summary>
        /// Null when there is nothing to replay; SetRecClipUi and the play, save and clear handlers
        /// all key off whether this holds samples.
        /// </summary>
        private float[] _recSamples;                   // 当前可回放的录音片段（单声道 float32）
        private AudioPlayer _audioPlayer;
        /// <summary>
        /// Created lazily by StartPlayTimer and reused for every replay, so its Tick handler is
        /// attached only once.
        /// </summary>
        private DispatcherTimer _playTimer;            // 回放进度定时
        /// <summary>
        /// Progress is derived from wall-clock time since this point rather than from the player,
        /// so it must be reset on every (re)start of playback.
        /// </summary>
        private DateTime _playStartUtc;                // 本次回放起点（用于循环时进度归零）
        private List<string> _micDevices;
        /// <summary>
        /// Zero-based index into _micDevices, or -1 when no device was found; StartRecording and
        /// DoMicTest refuse to open a device at -1.
        /// </summary>
        private int _selectedMicIndex = 0;

        private const string DouyinUrl = "https://www.douyin.com/user/example-user";
        private const string BlogUrl = "https://www.audio-studio.example";

        private DispatcherTimer _micLevelTimer;        // 实时电平定时（峰值 / RMS）
        /// <summary>
        /// Written by the input callbacks and read by the 50 ms level timer, both on the UI thread,
        /// so no locking is needed; the full test reuses them as running maxima.
        /// </summary>
        private float _curPeak, _curRms;               // 最近电平（录音时由输入回调写入）
        /// <summary>
        /// ApplyVolume writes both sliders, and each slider's ValueChanged calls ApplyVolume again;
        /// this flag makes those nested calls return at once.
        /// </summary>
        private bool _syncingVolume;                   // 防止两个音量滑块互相触发回环

        // ---- 综合检测（占用一路独立的短时麦克风采集，不触碰录音管线） ----
        private MicrophoneCapture _fullCapture;
        /// <summary>
        /// Set by the speaker step and the mic step of the full test and read together in
        /// FinishFullTest to choose which advice blocks to show.
        /// </summary>
        private bool _speakerOk, _micOk;
        /// <summary>
        /// True from the start of the full test until FinishFullTest; blocks a second run and stops
        /// a device switch from restarting TAB1 recording meanwhile.
        /// </summary>
        private bool _fullTestRunning;

        public MainWindow()
        {
            InitializeComponent();
            // One player serves replay, tones, the voice clip and the full test; its PlaybackEnded
            // fires for any of them, so OnPlaybackEnded has to check whether a replay is active.
            _audioPlayer = new AudioPlayer();
            _audioPlayer.DataAvailable += OnPlayData;
            _audioPlayer.PlaybackEnded += OnPlaybackEnded;
            _micDevices = new List<string>();
        }

        // 点名称 / 图标区域都能跳转
        private void LnkBlog_Click(object sender, MouseButtonEventArgs e)
        {
            // UseShellExecute hands the address to the shell so the default browser opens it; any
            // failure is swallowed so a click can never crash the window.
            try { Process.Start(new ProcessStartInfo { FileName = BlogUrl, UseShellExecute = true }); } catch { }
        }
        private void LnkDouyin_Click(object sender, MouseButtonEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo { FileName = DouyinUrl, UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// The recorder is created here rather than in the constructor, so handlers that touch
        /// _recorder guard against it being null.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _recorder = new MicRecorder();
            _recorder.LevelChanged += OnMicData;
            _recorder.DeviceLost += OnMicDeviceLost;
            _recorder.LimitReached += OnRecLimitReached;

            RefreshMicDevices();          // 真实设备枚举
            // 50 ms gives about 20 meter refreshes per second; the timer runs for the window's
            // whole life, showing zeros when nothing writes the levels.
            _micLevelTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _micLevelTimer.Tick += OnMicLevelTimer;
            _micLevelTimer.Start();

            // Routes through ApplyVolume so the player volume, both sliders and both percentage
            // labels start out consistent.
            ApplyVolume(100);             // 初始音量 100%
            LoadDonateImages();
        }

        // 从嵌入资源加载打赏二维码到 Image 控件
        private void LoadDonateImages()
        {
            // A missing resource yields a null stream and is skipped; decode errors land in the
            // empty catch, leaving the images blank instead of failing Loaded.
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream("MicAudioTest.Resources.alipay.jpg"))
                {
                    if (stream != null)
                    {
                        // BitmapCacheOption.OnLoad decodes the whole image immediately, which is
                        // needed because the stream is disposed as soon as the using block ends.
                        var decoder = new JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        ImgAlipay.Source = decoder.Frames[0];
                    }
                }
                using (var stream = asm.GetManifestResourceStream("MicAudioTest.Resources.wechat.jpg"))
                {
                    if (stream != null)
                    {
                        var decoder = new JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        ImgWechat.Source = decoder.Frames[0];
                    }
                }
            }
            catch { }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Timers are stopped before the audio objects are disposed so no tick can run against
            // a disposed recorder or player; each step has its own try so one failure does not
            // skip the rest.
            try { _micLevelTimer?.Stop(); } catch { }
            try { _playTimer?.Stop(); } catch { }
            try { _recorder?.Dispose(); } catch { }
            try { _fullCapture?.Dispose(); } catch { }
            try { _audioPlayer?.Dispose(); } catch { }
        }

        // ==========================================================
        //  麦克风设备枚举
        // ==========================================================
        private void RefreshMicDevices()
        {
            // Clearing the items raises SelectionChanged with index -1, which the handler's range
            // check ignores.
            CmbMicDevices.Items.Clear();
            _micDevices = MicrophoneCapture.EnumerateDevices();

            // With no devices a placeholder entry is shown and selected, but _selectedMicIndex is
            // set to -1 afterwards; the handler's check (0 < Count of 0) fails, so the placeholder
            // never becomes a real index.
            if (_micDevices.Count == 0)
            {
                CmbMicDevices.Items.Add("（未检测到麦克风设备）");
                CmbMicDevices.SelectedIndex = 0;
                _selectedMicIndex = -1;
                return;
            }

            // Labels are numbered from 1 for display while combo positions stay zero-based and
            // line up one-to-one with _micDevices.
            for (int i = 0; i < _micDevices.Count; i++)
                CmbMicDevices.Items.Add(string.Format("[{0}] {1}", i + 1, _micDevices[i]));

            CmbMicDevices.SelectedIndex = 0;
            _selectedMicIndex = 0;
        }

        private void BtnRefreshMic_Click(object sender, RoutedEventArgs e)
        {
            // Recording is stopped first; otherwise the SelectionChanged raised while repopulating
            // would see an active recording and restart it on the new list's first device.
            if (_recorder != null && _recorder.IsRecording) StopRecording();
            RefreshMicDevices();
        }

        private void CmbMicDevices_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only indexes that exist in _micDevices are accepted, so a placeholder or cleared
            // selection leaves the previous value in place.
            if (CmbMicDevices.SelectedIndex >= 0 && CmbMicDevices.SelectedIndex < _micDevices.Count)
                _selectedMicIndex = CmbMicDevices.SelectedIndex;

            // 录音进行中切换设备：停止旧的、清空之前的片段再开新设备
            if (_recorder != null && _recorder.IsRecording && _selectedMicIndex >= 0 && !_fullTestRunning)
            {
                // A device switch discards the current take: the recorder is stopped and cleared
                // and the clip and waveform are emptied before recording restarts on the new
                // index.
                _recorder.Stop();
                _recorder.Clear();
                _recSamples = null;
                RecWaveform.Clear();
                if (_recorder.Start(_selectedMicIndex))
                {
                    TxtMicStatus.Text = "● 已切换设备，正在录音…";
                    TxtMicStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x2F, 0x9B, 0xFF));
                    TxtRecInfo.Text = "切换设备后已重新开始录音";
                }
                else
                {
                    // If the new device cannot be opened, the UI returns to the idle,
                    // not-recording state, since the old take has already been cleared.
                    BtnRecord.Content = "🎤 开始录音";
                    ResetVolumeDisplay();
                    TxtMicStatus.Text = "● 无法打开麦克风";
                    TxtMicStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x5A, 0x5A));
                    TxtRecInfo.Text = "暂无录音";
                }
                // Both branches end with no replayable clip, because a new take has only just
                // begun or none exists.
                SetRecClipUi(false);
            }
        }

        // ==========================================================
        //  录音（必须先录，再回放；结束后可以保存为标准 WAV）
        // ==========================================================
        private void BtnRecord_Click(object sender, RoutedEventArgs e)
        {
            if (_recorder != null && _recorder.IsRecording)
            {
                StopRecording();
                return;
            }
            StartRecording();
        }

        private void StartRecording()
        {
            // -1 is the marker RefreshMicDevices sets when no microphone was enumerated.
            if (_selectedMicIndex < 0)
            {
                MessageBox.Show("未检测到可用的麦克风设备。\n\n请检查：\n• 麦克风是否已连接\n• 是否在系统设置中被禁用\n• 隐私设置中是否允许使用麦克风",
                    "示例音频工作室制作 - 提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Replay is stopped before the recorder is cleared, so the player is not left running
            // on a clip that is about to be discarded.
            StopReplayQuietly();        // 录制优先：先停掉正在进行的回放
            // The recorder is cleared before Start so the new take never appends to samples left
            // from the previous one.
            _recorder.Clear();
            _recSamples = null;
            RecWaveform.Clear();
            ProgRec.Value = 0;
            TxtRecPos.Text = "00:00.0 / 00:00.0";
            TxtRecInfo.Text = "录制中…";
            SetRecClipUi(false);

            // Start returns false when the device cannot be opened; in that case the button text
            // stays as it was and the user gets a warning dialog.
            if (_recorder.Start(_selectedMicIndex))
            {
                BtnRecord.Content = "⏹ 停止录音";
                TxtMicStatus.Text = "● 正在录音…";
                TxtMicStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x2F, 0x9B, 0xFF));
                TxtRecTimer.Text = "00:00.0";
                TxtRecHint.Text = "正在录音——对着麦克风正常说话，说完点「⏹ 停止录音」，然后就能回放试听。";
            }
            else
            {
                TxtMicStatus.Text = "● 无法打开麦克风";
                TxtMicStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x5A, 0x5A));
                TxtRecInfo.Text = "暂无录音";
                MessageBox.Show("无法打开麦克风设备。\n\n可能原因：\n• 设备被其他程序占用\n• 驱动异常\n• 权限不足",
                    "示例音频工作室制作 - 提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void StopRecording()
        {
            // The guard makes repeated calls harmless, which matters because StartRecording,
            // replay and the refresh button all call it conditionally.
            if (_recorder == null || !_recorder.IsRecording) return;
            _recorder.Stop();
            BtnRecord.Content = "🎤 开始录音";
            TxtMicStatus.Text = "● 已停止";
            TxtMicStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x9C, 0xB5));
            ResetVolumeDisplay();
            // Building the clip after Stop snapshots everything captured so far into _recSamples
            // and turns on the play, save and clear buttons.
            BuildRecordingClip();
        }

        // ---- 录音回调（逐块，来自采集线程） ----
        private void OnMicDeviceLost()
        {
            // Raised on the capture thread, so all UI work is marshalled to the dispatcher;
            // whatever was captured before the loss is still turned into a clip.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BtnRecord.Content = "🎤 开始录音";
                ResetVolumeDisplay();
                TxtMicStatus.Text = "● 录音设备已断开或被其他程序占用";
                TxtMicStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xB8, 0x00));
                BuildRecordingClip();
            }));
        }

        private void OnRecLimitReached()
        {
            // The recorder has already stopped itself at its length limit; this only resets the UI
            // and builds the clip from the data it holds.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BtnRecord.Content = "🎤 开始录音";
                TxtMicStatus.Text = "● 已达单段录音上限（5 分钟），自动停止";
                TxtMicStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xB8, 0x00));
                ResetVolumeDisplay();
                BuildRecordingClip();
                TxtRecHint.Text = "单段录音最长 5 分钟，已自动停止。需要更长请分段录制（每段都可以另存为 WAV）。";
            }));
        }

        private void OnMicData(float[] samples, float peak, float rms)
        {
            // BeginInvoke queues the update asynchronously, so the capture thread never waits on
            // the UI; the level fields are written on the UI thread where the timer reads them.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MicWaveform.PushSamples(samples, 0, samples.Length);
                _curPeak = peak;
                _curRms = rms;
            }));
        }

        // 回放输出回调（波形显示）
        private void OnPlayData(float[] samples, float peak, float rms)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                PlayWaveform.PushSamples(samples, 0, samples.Length);
            }));
        }

        // 实时电平：音量条 / 峰值 / RMS（录音时来自输入流，否则保持 0）
        private void OnMicLevelTimer(object sender, EventArgs e)
        {
            // Peak is treated as a 0–1 fraction. Example: peak 0.6 gives pct 60, a bar 0.6 × 260 =
            // 156 px wide when the track has no width yet, and yellow because 55 ≤ 60 < 85.
            double pct = _curPeak * 100.0;
            double trackW = VolTrack.ActualWidth > 0 ? VolTrack.ActualWidth : 260;
            // The width is clamped to 0…track width so a peak above 1.0 cannot overflow the track.
            VolBar.Width = Math.Max(0, Math.Min(trackW, pct / 100.0 * trackW));

            TxtVolume.Text = string.Format("{0:F0}%", pct);

            Color barColor;
            if (pct < 55) barColor = Color.FromRgb(0x2F, 0x9B, 0xFF);
            else if (pct < 85) barColor = Color.FromRgb(0xE0, 0xB8, 0x00);
            else barColor = Color.FromRgb(0xE0, 0x5A, 0x5A);
            VolBar.Background = new SolidColorBrush(barColor);

            TxtPeak.Text = string.Format("{0:F3}", _curPeak);
            TxtPeakDb.Text = string.Format("{0:F1} dB", PeakToDb(_curPeak));
            TxtRms.Text = string.Format("{0:F3}", _curRms);
            TxtRmsDb.Text = string.Format("{0:F1} dB", PeakToDb(_curRms));

            // The elapsed-time label advances only while recording; otherwise it keeps its last
            // value.
            if (_recorder != null && _recorder.IsRecording)
                TxtRecTimer.Text = MicRecorder.FormatDuration(_recorder.Duration);
        }

        private void ResetVolumeDisplay()
        {
            VolBar.Width = 0;
            TxtVolume.Text = "0%";
            TxtPeak.Text = "0.000";
            TxtPeakDb.Text = "0.0 dB";
            TxtRms.Text = "0.000";
            TxtRmsDb.Text = "0.0 dB";
            // Zeroing the shared levels also stops the next timer tick from redrawing a stale bar.
            _curPeak = _curRms = 0f;
        }

        private static double PeakToDb(float v)
        {
            // Values at or below 0.0001 are shown as a floor of -80 dB instead of letting Log10
            // head toward negative infinity at 0.
            if (v <= 0.0001f) return -80.0;
            // Amplitude-to-decibel conversion: 0.5 gives 20 × log10(0.5) ≈ -6.0 dB, and 1.0 gives
            // 0 dB.
            return 20.0 * Math.Log10(v);
        }

        // ==========================================================
        //  录音片段就绪之后：构建可回放的样本片段 + 波形
        // ==========================================================
        private void BuildRecordingClip()
        {
            try
            {
                // A stop with no captured data is handled as a normal result: the clip is cleared
                // and the user gets a troubleshooting hint.
                if (_recorder == null || !_recorder.HasData)
                {
                    _recSamples = null;
                    SetRecClipUi(false);
                    TxtRecInfo.Text = "暂无录音";
                    TxtRecHint.Text = "这次没录到数据。请检查麦克风是否被静音、是否选对输入设备，然后再试一次。";
                    return;
                }

                // The clip is a snapshot taken at stop time; later recorder changes affect it only
                // once this method runs again.
                _recSamples = _recorder.GetSamples();
                float peak, rms;
                MicRecorder.StatsOf(_recSamples, out peak, out rms);
                var total = _recorder.Duration;

                // The replay waveform shows the whole clip statically; StopReplayQuietly and
                // OnPlaybackEnded redraw it from _recSamples after playback.
                RecWaveform.SetStatic(_recSamples);

                TxtRecInfo.Text = string.Format("时长 {0}   ·   {1}   ·   {2} Hz 单声道   ·   峰值 {3:F2} / RMS {4:F2}",
                    MicRecorder.FormatDuration(total), MicRecorder.FormatSize(_recorder.MemoryBytes),
                    _recorder.SampleRate, peak, rms);
                TxtRecPos.Text = string.Format("{0} / {1}",
                    MicRecorder.FormatDuration(TimeSpan.Zero), MicRecorder.FormatDuration(total));
                ProgRec.Value = 0;
                SetRecClipUi(true);

                // A peak below 0.02 counts as near silence, so the hint suggests checking mute,
                // gain and device selection instead of inviting replay.
                if (peak < 0.02f)
                {
                    TxtRecHint.Text = "⚠️ 这段录音几乎是静音（峰值 " + peak.ToString("F3") +
                        "）——麦克风可能被静音、增益过低，或者没选对输入设备。建议：系统声音设置里把麦克风音量调高、检查是否被静音，然后重新录一段对比。";
                }
                else
                {
                    TxtRecHint.Text = "录好了！点「▶ 播放录音」听一遍，确认拾音是否清晰；确认没问题就点「💾 另存为 WAV」留档。";
                }
            }
            catch
            {
                // 兜底：构建片段失败时清空片段并禁用相关按钮
                _recSamples = null;
                SetRecClipUi(false);
            }
        }

        // 根据当前片段是否存在，切换「播放 / 保存 / 清除」按钮的可用状态
        private void SetRecClipUi(bool hasClip)
        {
            // Play, save and clear share one enabled state; BtnPlayRec_Click and StopReplayQuietly
            // later adjust Play and Clear on their own while a replay runs.
            BtnPlayRec.IsEnabled = hasClip;
            BtnSaveWav.IsEnabled = hasClip;
            BtnClearRec.IsEnabled = hasClip;
            // This only ever disables Stop; enabling it is left to BtnPlayRec_Click, because an
            // enabled Stop button is what marks a replay as active.
            if (!hasClip && BtnStopReplay != null) BtnStopReplay.IsEnabled = false;
        }

        // ==========================================================
        //  录音回放（有录音才能回放；单次 / 循环 / 随时停止）
        // ==========================================================
        private void BtnPlayRec_Click(object sender, RoutedEventArgs e)
        {
            if (_recSamples == null || _recSamples.Length == 0) return;

            // 回放前若仍在录音，先停止录音
            if (_recorder != null && _recorder.IsRecording) StopRecording();

            bool loop = (ChkLoop != null && ChkLoop.IsChecked == true);
            // The recorder's sample rate is passed along so the clip plays back at the speed it
            // was captured; false means no output device could be opened.
            if (!_audioPlayer.PlaySamples(_recSamples, _recorder.SampleRate, loop))
            {
                TxtRecHint.Text = "播放失败：没有可用的音频输出设备，请检查扬声器/耳机连接与驱动。";
                return;
            }

            BtnPlayRec.IsEnabled = false;
            // Enabling Stop marks a replay as active for OnPlaybackEnded, ChkLoop_Changed,
            // BtnStopPlay_Click and StopReplayQuietly.
            BtnStopReplay.IsEnabled = true;
            BtnClearRec.IsEnabled = true;     // 回放中也允许清除（会先停掉回放）
            BtnSaveWav.IsEnabled = true;
            // Anchors the wall-clock progress shown by OnPlayTimerTick.
            _playStartUtc = DateTime.UtcNow;
            ProgRec.Value = 0;
            StartPlayTimer();
            TxtRecHint.Text = loop ? "正在循环回放录音…（点「⏹ 停止回放」结束）" : "正在回放录音…";
        }

        // 停止回放（按钮触发，会刷新界面提示）
        private void BtnStopReplay_Click(object sender, RoutedEventArgs e)
        {
            StopReplayQuietly();
            TxtRecHint.Text = "已停止回放。点「▶ 播放录音」可再听一遍。";
        }

        // 停止回放但不改文案（由切换循环 / 清除录音 等流程调用）
        private void StopReplayQuietly()
        {
            // Read before anything is reset, since the enabled Stop button is the only record of
            // whether a replay was running.
            bool wasPlaying = BtnStopReplay != null && BtnStopReplay.IsEnabled;
            try { _playTimer?.Stop(); } catch { }
            try { _audioPlayer?.Stop(); } catch { }
            if (BtnStopReplay != null)
            {
                BtnStopReplay.IsEnabled = false;
                // Play is re-enabled only when a non-empty clip exists to replay.
                BtnPlayRec.IsEnabled = (_recSamples != null && _recSamples.Length > 0);
            }
            if (ProgRec != null) ProgRec.Value = 0;
            if (TxtRecPos != null && _recorder != null)
                TxtRecPos.Text = string.Format("{0} / {1}",
                    MicRecorder.FormatDuration(TimeSpan.Zero), MicRecorder.FormatDuration(_recorder.Duration));
            // Redrawing restores the full static waveform of the clip after playback.
            if (RecWaveform != null && _recSamples != null) RecWaveform.SetStatic(_recSamples);
            // Clear is recalculated only if a replay had been running; when nothing was playing,
            // its state is left to the caller.
            if (wasPlaying && BtnClearRec != null) BtnClearRec.IsEnabled = (_recSamples != null && _recSamples.Length > 0);
        }

        // 回放进度定时 / 播放结束回调
        private void StartPlayTimer()
        {
            // The timer and its handler are created once; later calls only restart it.
            if (_playTimer == null)
            {
                _playTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                _playTimer.Tick += OnPlayTimerTick;
            }
            _playTimer.Start();
        }

        private void OnPlayTimerTick(object sender, EventArgs e)
        {
            if (_recorder == null || _recSamples == null) return;
            var dur = _recorder.Duration;
            double total = dur.TotalSeconds;
            // A clip of 0.05 s or less is skipped, which also avoids dividing by a zero duration
            // below.
            if (total <= 0.05) return;
            // 进度按片段时长循环
            double elapsed = (DateTime.UtcNow - _playStartUtc).TotalSeconds;
            // The modulo wraps progress for looped replay. Example: clip 4.0 s, elapsed 9.5 s, pos
            // 1.5 s, bar 1.5 / 4.0 × 1000 = 375 on the 0–1000 scale.
            double pos = elapsed % total;
            // The bar runs 0–1000, and the value is clamped to that range.
            ProgRec.Value = Math.Max(0, Math.Min(1000, pos / total * 1000.0));
            TxtRecPos.Text = string.Format("{0} / {1}",
                MicRecorder.FormatDuration(TimeSpan.FromSeconds(pos)), MicRecorder.FormatDuration(dur));
        }

        private void OnPlaybackEnded()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A PlaybackEnded also arrives after tones, the voice clip or a manual stop; with
                // Stop already disabled, it is ignored here.
                if (BtnStopReplay == null || !BtnStopReplay.IsEnabled) return; // 已手动停止
                try { _playTimer?.Stop(); } catch { }
                BtnStopReplay.IsEnabled = false;
                BtnPlayRec.IsEnabled = (_recSamples != null && _recSamples.Length > 0);
                ProgRec.Value = 0;
                if (_recSamples != null) RecWaveform.SetStatic(_recSamples);
                TxtRecHint.Text = "回放结束。可以再听一遍，或点「💾 另存为 WAV」保存这段录音。";
            }));
        }

        // 切换循环勾选框：若正在回放则用新模式接着放（从头开始）
        private void ChkLoop_Changed(object sender, RoutedEventArgs e)
        {
            if (BtnStopReplay == null || !BtnStopReplay.IsEnabled) return;
            if (_recSamples == null || _recSamples.Length == 0) return;
            bool loop = (ChkLoop != null && ChkLoop.IsChecked == true);
            // Changing the loop box restarts the clip from the beginning in the new mode rather
            // than switching mode mid-play.
            _audioPlayer.Stop();
            // On success the progress anchor is reset so the bar starts again from zero.
            if (_audioPlayer.PlaySamples(_recSamples, _recorder.SampleRate, loop))
            {
                _playStartUtc = DateTime.UtcNow;
                ProgRec.Value = 0;
                StartPlayTimer();
                TxtRecHint.Text = loop ? "已切换为循环回放…" : "已切换为单次回放…";
            }
        }

        // 另存为 WAV（保存当前这段录音为标准 WAV）
        private void BtnSaveWav_Click(object sender, RoutedEventArgs e)
        {
            // Saving checks the recorder's data rather than _recSamples, since SaveWav writes
            // straight from the recorder.
            if (_recorder == null || !_recorder.HasData) return;

            var dlg = new SaveFileDialog
            {
                Title = "保存录音 - 示例音频工作室制作",
                FileName = MicRecorder.DefaultFileName(),
                DefaultExt = ".wav",
                Filter = "WAV 音频文件 (*.wav)|*.wav|所有文件 (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };

            bool? result;
            // Any exception from the dialog counts as a cancel, so only an explicit OK continues
            // to the write.
            try { result = dlg.ShowDialog(); }
            catch { result = false; }
            if (result != true) return;

            // SaveWav reports failure with false, which is shown as an unwritable location.
            if (_recorder.SaveWav(dlg.FileName))
            {
                TxtRecHint.Text = "已保存：" + dlg.FileName;
                var res = MessageBox.Show("保存成功！\n\n" + dlg.FileName + "\n\n是否打开文件所在文件夹？",
                    "示例音频工作室制作 - 保存录音", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (res == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Runs explorer with /select so the folder opens with the saved file
                        // highlighted; failures are ignored because the file is already saved.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = "/select,\"" + dlg.FileName + "\"",
                            UseShellExecute = true
                        });
                    }
                    catch { }
                }
            }
            else
            {
                TxtRecHint.Text = "保存失败：目标位置不可写，请换一个目录重试。";
            }
        }

        // 清除录音（重新录一段之前先清掉）
        private void BtnClearRec_Click(object sender, RoutedEventArgs e)
        {
            // Replay is stopped before the recorder is cleared so nothing keeps playing a
            // discarded clip.
            StopReplayQuietly();
            if (_recorder != null) _recorder.Clear();
            _recSamples = null;
            RecWaveform.Clear();
            ProgRec.Value = 0;
            TxtRecPos.Text = "00:00.0 / 00:00.0";
            TxtRecInfo.Text = "暂无录音";
            TxtRecTimer.Text = "00:00.0";
            SetRecClipUi(false);
            TxtRecHint.Text = "已清除录音，可以重新录一段。";
        }

        // ==========================================================
        //  音量同步 / 扬声器测试（人声、音调、左右声道）
        // ==========================================================
        private void ApplyVolume(double volPct)
        {
            // Re-entry guard for the slider feedback loop; the finally block resets it even if a
            // control update throws.
            if (_syncingVolume) return;
            _syncingVolume = true;
            try
            {
                // The percentage is clamped to 0–100 and then scaled to the player's 0–1 range:
                // 130 becomes 100 and a Volume of 1.0f.
                double v = Math.Max(0, Math.Min(100, volPct));
                if (_audioPlayer != null)
                    _audioPlayer.Volume = (float)(v / 100.0);
                // The null checks let this run before every control is assigned, since slider
                // ValueChanged can fire while the XAML is still loading.
                if (SldVolume != null) SldVolume.Value = v;
                if (SldRecVol != null) SldRecVol.Value = v;
                if (TxtVolumeVal != null) TxtVolumeVal.Text = string.Format("{0:F0}%", v);
                if (TxtRecVolVal != null) TxtRecVolVal.Text = string.Format("{0:F0}%", v);
            }
            finally { _syncingVolume = false; }
        }

        private void SldVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (SldVolume != null) ApplyVolume(SldVolume.Value);
        }

        private void SldRecVol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (SldRecVol != null) ApplyVolume(SldRecVol.Value);
        }

        private void BtnPlayVoice_Click(object sender, RoutedEventArgs e)
        {
            // Extracts the embedded voice clip to a file; a null path, a missing file or a failed
            // PlayFile all fall through to the beep fallback.
            string filePath = TestVoiceManager.ExtractEmbeddedVoice();
            if (filePath != null && File.Exists(filePath))
            {
                bool ok = _audioPlayer.PlayFile(filePath);
                if (ok) { TxtVoiceStatus.Text = "正在播放人声测试语音：「设备问题就找示例音频工作室 · 关注抖音和博客 www.audio-studio.example」"; return; }
            }
            PlayFallbackBeeps();
        }

        // 人声文件不可用时回退为提示音
        private void PlayFallbackBeeps()
        {
            // The 880 Hz tone on both channels is the fallback when no voice clip can be played.
            bool ok = _audioPlayer.PlayTone(880, ChannelMapProvider.ChannelMode.Both);
            if (ok) { TxtVoiceStatus.Text = "无 test_voice.wav 文件，正在播放三声提示音（滴-滴-滴）\n设备问题就找示例音频工作室 · 博客 www.audio-studio.example"; return; }
            TxtVoiceStatus.Text = "播放失败：无可用音频输出设备。请检查扬声器/耳机连接和驱动。";
        }

        private void BtnTone_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is string tag)
            {
                // Each tone button carries its frequency in Hz in Tag; a Tag that does not parse
                // plays nothing and changes no status text.
                if (double.TryParse(tag, out double freq))
                {
                    bool ok = _audioPlayer.PlayTone(freq, ChannelMapProvider.ChannelMode.Both);
                    if (ok) TxtVoiceStatus.Text = string.Format("正在播放 {0} Hz 正弦波音调", freq);
                    else TxtVoiceStatus.Text = "播放失败，无可用输出设备";
                }
            }
        }

        private void BtnLeftChannel_Click(object sender, RoutedEventArgs e)
        {
            bool ok = _audioPlayer.PlayTone(440, ChannelMapProvider.ChannelMode.LeftOnly);
            if (ok) TxtVoiceStatus.Text = "正在播放仅左声道 440Hz 音调（示例音频工作室制作）";
            else TxtVoiceStatus.Text = "播放失败，无可用输出设备";
        }

        private void BtnRightChannel_Click(object sender, RoutedEventArgs e)
        {
            bool ok = _audioPlayer.PlayTone(440, ChannelMapProvider.ChannelMode.RightOnly);
            if (ok) TxtVoiceStatus.Text = "正在播放仅右声道 440Hz 音调（示例音频工作室制作）";
            else TxtVoiceStatus.Text = "播放失败，无可用输出设备";
        }

        private void BtnStopPlay_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the shared player also cuts off any replay, so the replay UI state is reset
            // below as well.
            _audioPlayer.Stop();
            TxtVoiceStatus.Text = "已停止播放";
            PlayWaveform.Clear();

            // 若正处于录音回放中，一并停止回放
            if (BtnStopReplay != null && BtnStopReplay.IsEnabled)
            {
                // Does the same resets as OnPlaybackEnded, which ignores the later end event
                // because Stop is disabled by then.
                try { _playTimer?.Stop(); } catch { }
                BtnStopReplay.IsEnabled = false;
                BtnPlayRec.IsEnabled = (_recSamples != null && _recSamples.Length > 0);
                ProgRec.Value = 0;
                if (_recSamples != null) RecWaveform.SetStatic(_recSamples);
            }
        }

        // ==========================================================
        //  综合检测：扬声器 → 麦克风 → 建议
        // ==========================================================
        private void BtnFullTest_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry guard: a second click while a run is in progress is ignored, and
            // FinishFullTest clears the flag.
            if (_fullTestRunning) return;
            _fullTestRunning = true;
            BtnFullTest.IsEnabled = false;
            ProgFull.Value = 0;
            TxtSpeakerResult.Text = "扬声器：检测中…";
            TxtMicResult.Text = "麦克风：待检测";
            TxtAdvice.Text = "";

            // 综合检测会占用麦克风 / 扬声器设备，先收起 TAB1 的录音与回放，避免设备被两处同时打开
            StopTab1RecordingQuietly();

            // Progress moves through fixed stages: 15 while the voice plays, 30 at the prompt, 40
            // after the speaker verdict, 55 during capture, 80 after it, and 100 when done.
            TxtFullStep.Text = "步骤 1/3：正在播放人声测试语音，请确认是否能听到…";
            ProgFull.Value = 15;

            PlayVoiceForFullTest();
        }

        // 收起 TAB1（主录音 / 回放）：若正在录音则停止，并结束回放，让综合检测独占设备
        private void StopTab1RecordingQuietly()
        {
            try
            {
                // If TAB1 is recording, the take is stopped and turned into a clip, just as a
                // normal stop would, before the full test opens its own capture.
                if (_recorder != null && _recorder.IsRecording)
                {
                    _recorder.Stop();
                    BtnRecord.Content = "🎤 开始录音";
                    TxtMicStatus.Text = "● 已停止（综合检测占用）";
                    TxtMicStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x9C, 0xB5));
                    ResetVolumeDisplay();
                    BuildRecordingClip();
                }
                // Also ends any replay so the speaker step does not overlap the recorded clip on
                // the shared player.
                StopReplayQuietly();
            }
            catch { }
        }

        private void PlayVoiceForFullTest()
        {
            string filePath = TestVoiceManager.ExtractEmbeddedVoice();
            bool ok = false;
            if (filePath != null && File.Exists(filePath)) ok = _audioPlayer.PlayFile(filePath);
            // Falls back from the voice file to an 880 Hz tone; the speaker is marked failed only
            // if neither can start.
            if (!ok) ok = _audioPlayer.PlayTone(880, ChannelMapProvider.ChannelMode.Both);
            // With no playable output the user prompt is skipped and the run goes straight to the
            // microphone step.
            if (!ok)
            {
                _speakerOk = false; ProgFull.Value = 40;
                TxtSpeakerResult.Text = "扬声器：❌ 异常 — 未听到测试语音";
                DoMicTest();
                return;
            }

            // Playback runs for 3 s, then is stopped before the yes/no prompt; the lambda captures
            // this local timer so it can stop itself after one tick.
            var stopTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            stopTimer.Tick += (s, ev) =>
            {
                stopTimer.Stop();
                _audioPlayer.Stop();
                ProgFull.Value = 30;

                var voiceResult = MessageBox.Show(
                    "你是否能清晰听到「设备问题就找示例音频工作室 · 关注抖音和博客 www.audio-studio.example」测试语音？\n\n是 = 扬声器正常\n否 = 扬声器可能异常",
                    "示例音频工作室制作 - 扬声器检测", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // The speaker result comes only from the user's answer; nothing is measured.
                _speakerOk = (voiceResult == MessageBoxResult.Yes);
                TxtSpeakerResult.Text = _speakerOk ? "扬声器：✅ 正常 — 能听到测试语音" : "扬声器：❌ 异常 — 未听到测试语音";
                ProgFull.Value = 40;

                // The microphone step starts only after the modal prompt returns, so the two steps
                // never overlap.
                DoMicTest();
            };
            stopTimer.Start();
        }

        private void DoMicTest()
        {
            try
            {
                TxtFullStep.Text = "步骤 2/3：请对着麦克风正常说话 3 秒，正在录音分析…";
                ProgFull.Value = 55;

                // Reset before capture starts, because the max-hold in OnMicDataFullTest would
                // otherwise carry over levels from an earlier recording.
                _curPeak = _curRms = 0;
                // The capture is separate from MicRecorder, so it never touches the TAB1 clip; its
                // callback keeps a maximum of the levels instead of the latest value.
                _fullCapture = new MicrophoneCapture();
                _fullCapture.DataAvailable += OnMicDataFullTest;

                // Any failure to start still goes through FinishFullTest, so the guard flag is
                // cleared and the button re-enabled.
                if (_selectedMicIndex < 0)
                {
                    _micOk = false; _fullCapture.Dispose(); FinishFullTest(); return;
                }

                if (!_fullCapture.Start(_selectedMicIndex))
                {
                    _micOk = false; _fullCapture.Dispose(); FinishFullTest(); return;
                }

                var stopTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                stopTimer.Tick += (s, ev) =>
                {
                    stopTimer.Stop();
                    // The callback is detached before the capture is stopped, so callbacks from
                    // this capture no longer reach OnMicDataFullTest.
                    _fullCapture.DataAvailable -= OnMicDataFullTest;
                    _fullCapture.Stop(); _fullCapture.Dispose();
                    // Passes if either level is reached. Example: peak 0.10 with RMS 0.01 passes
                    // on peak; RMS 0.03 with peak 0.05 passes on RMS.
                    _micOk = _curRms >= 0.02f || _curPeak >= 0.08f;
                    ProgFull.Value = 80;
                    FinishFullTest();
                };
                stopTimer.Start();
            }
            catch
            {
                _micOk = false;
                FinishFullTest();
            }
        }

        private void OnMicDataFullTest(float[] samples, float peak, float rms)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MicWaveform.PushSamples(samples, 0, samples.Length);
                // Keeps the highest peak and RMS seen during the 3 s capture; the level meter
                // shows these held maxima meanwhile.
                if (peak > _curPeak) _curPeak = peak;
                if (rms > _curRms) _curRms = rms;
            }));
        }

        private void FinishFullTest()
        {
            TxtFullStep.Text = "步骤 3/3：检测完成，请查看下方结果与维修建议";
            ProgFull.Value = 100;

            TxtMicResult.Text = _micOk ? "麦克风：✅ 正常 — 能采集到声音信号" : "麦克风：❌ 异常 — 未采集到声音信号";

            string advice = "【维修建议】\n\n";
            // Advice blocks add up, so both appear when both checks fail, and the all-good line
            // appears only when both pass.
            if (!_speakerOk)
            {
                advice += "■ 扬声器异常排查：\n" +
                          "  1. 检查系统是否静音或音量为0\n" +
                          "  2. 检查默认播放设备是否正确\n" +
                          "  3. 检查扬声器/耳机接线与电源\n" +
                          "  4. 设备管理器中重装音频驱动\n" +
                          "  5. 以上均正常则可能是硬件故障\n\n";
            }
            if (!_micOk)
            {
                advice += "■ 麦克风异常排查：\n" +
                          "  1. 检查麦克风是否被禁用或静音\n" +
                          "  2. 检查麦克风增益是否过低\n" +
                          "  3. Windows隐私设置中允许使用麦克风\n" +
                          "  4. 检查默认输入设备是否正确\n" +
                          "  5. 设备管理器中重装音频驱动\n" +
                          "  6. 以上均正常则可能是硬件故障\n\n";
            }
            if (_speakerOk && _micOk) advice += "✅ 扬声器和麦克风均正常，音频系统工作良好！\n\n";
            advice += "—— 示例音频工作室制作";

            TxtAdvice.Text = advice;
            BtnFullTest.IsEnabled = true;
            // The guard is cleared last, after the results are written, so a new run cannot start
            // while this one is still updating the UI.
            _fullTestRunning = false;
        }

        // ---------------------------------------------------------------------
        // UI 自动化测试钩子
        // ---------------------------------------------------------------------

        /// <summary>开始录音（等价于点「开始录音」）。</summary>
        internal void TestStartRecording() => StartRecording();

        /// <summary>停止录音（等价于点「停止录音」）。</summary>
        internal void TestStopRecording() => StopRecording();

        /// <summary>切换页签：0=TAB1 / 1=TAB2 / 2=TAB3。</summary>
        internal void TestSelectTab(int index)
        {
            if (Tabs != null && index >= 0 && index < Tabs.Items.Count)
                Tabs.SelectedIndex = index;
        }

        /// <summary>播放 440Hz 音调；返回是否开始播放成功。</summary>
        internal bool TestPlayTone()
            => _audioPlayer.PlayTone(440, ChannelMapProvider.ChannelMode.Both);

        /// <summary>停止播放。</summary>
        internal void TestStopTone() => _audioPlayer.Stop();

        /// <summary>
        /// 用外部已知的样本片段填充「可回放录音片段」，并同步刷新界面
        /// （波形 / 时长 / 达标提示）。不经过真实麦克风录制，专供 UI 自动化
        /// 测试在无麦克风环境下验证「回放录音」流程。
        /// </summary>
        internal void TestInjectClip(float[] samples)
        {
            // Lets automation inject a clip even before Window_Loaded has created the recorder.
            if (_recorder == null) _recorder = new MicRecorder();
            // Injected data is taken as 44100 Hz, so duration, replay speed and the WAV header all
            // use that rate.
            _recorder.InjectSamples(samples, 44100);

            // 同步到录音回放片段（与真实录音结束时的 BuildRecordingClip 行为一致）
            if (samples != null && samples.Length > 0)
            {
                MicWaveform.SetStatic(samples);
                float peak, rms;
                MicRecorder.StatsOf(samples, out peak, out rms);
                // The level meter is set to the clip's stats so the next timer tick shows them
                // without a live microphone.
                _curPeak = peak; _curRms = rms;     // 让音量条仪表立刻反映这段录音
            }
            // The same clip build as a real stop, so buttons, info text and hints follow the
            // normal rules, including the near-silence hint.
            BuildRecordingClip();
            TxtRecTimer.Text = MicRecorder.FormatDuration(_recorder.Duration);
        }

        /// <summary>把「回放录音」卡片滚动进视口（仅用于让截图可见）。</summary>
        internal void TestScrollReplayIntoView()
        {
            try { SvTab1?.ScrollToEnd(); } catch { }
        }

        /// <summary>点击「▶ 播放录音」；返回调用后是否已经开始回放。</summary>
        internal bool TestPlayReplay()
        {
            // Passes null event args; the handler does not read them, and any exception is
            // swallowed so the result comes only from IsPlaying.
            try { BtnPlayRec_Click(this, null); }
            catch (Exception) { }
            // Reports what the player says is playing, not the button state, so a start that
            // failed is reported as false.
            return _audioPlayer != null && _audioPlayer.IsPlaying;
        }

        /// <summary>当前录音片段是否正在回放。</summary>
        internal bool TestReplayPlaying()
            => _audioPlayer != null && _audioPlayer.IsPlaying;

        /// <summary>点击「⏹ 停止回放」。</summary>
        internal void TestStopReplay() => StopReplayQuietly();

        /// <summary>
        /// 读取「可回放录音片段」的真实状态（供自动化测试断言 / 诊断）：
        /// 录制状态、样本量、时长、峰值 / RMS，以及「回放 / 停止 / 保存 / 清除」按钮
        /// 是否可用。只读，不改变界面与逻辑。
        /// </summary>
        internal string TestReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("recording=" + (_recorder != null && _recorder.IsRecording));
            sb.AppendLine("hasData=" + (_recorder != null && _recorder.HasData));
            sb.AppendLine("bytes=" + (_recorder != null ? _recorder.ByteLength : 0));
            sb.AppendLine("sampleRate=" + (_recorder != null ? _recorder.SampleRate : 0));
            sb.AppendLine("duration=" + (_recorder != null ? _recorder.Duration.TotalSeconds : 0.0).ToString("F2") + "s");
            sb.AppendLine("clipSamples=" + (_recSamples != null ? _recSamples.Length : 0));
            float cpeak, crms;
            MicRecorder.StatsOf(_recSamples, out cpeak, out crms);
            sb.AppendLine("clipPeak=" + cpeak.ToString("F4"));
            sb.AppendLine("clipRms=" + crms.ToString("F4"));
            sb.AppendLine("btnPlayEnabled=" + BtnPlayRec.IsEnabled);
            sb.AppendLine("btnStopEnabled=" + BtnStopReplay.IsEnabled);
            sb.AppendLine("btnSaveEnabled=" + BtnSaveWav.IsEnabled);
            sb.AppendLine("btnClearEnabled=" + BtnClearRec.IsEnabled);
            sb.AppendLine("recInfo=" + TxtRecInfo.Text);
            sb.AppendLine("recHint=" + TxtRecHint.Text);
            // 一并给出「已保存 WAV」的关键指标（不落盘）
            try
            {
                // The WAV is built in memory only so its size can be reported; nothing is written
                // to disk.
                byte[] wav = _recorder != null ? _recorder.BuildWav() : null;
                sb.AppendLine("wavBytes=" + (wav != null ? wav.Length : 0));
                if (wav != null && wav.Length > 44)
                {
                    // In a canonical 44-byte RIFF/WAVE header, bytes 40–43 hold the data chunk
                    // size, read here as a 32-bit integer.
                    int dataSize = BitConverter.ToInt32(wav, 40);
                    sb.AppendLine("wavDataSize=" + dataSize);
                    // The header counts as consistent when the declared data size equals the total
                    // length minus the 44-byte header.
                    sb.AppendLine("wavHeaderOk=" + (dataSize == wav.Length - 44));
                }
            }
            catch (Exception ex) { sb.AppendLine("wavError=" + ex.Message); }
            return sb.ToString();
        }
    }
}
