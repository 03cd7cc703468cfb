/*
 * Shows a scrolling audio waveform fed from another thread, with all sample state guarded by one
 * lock object. PushSamples writes into the ring and bumps a pending-sample counter. A
 * Render-priority timer, started on Loaded and stopped on Unloaded, takes and zeroes that counter
 * and invalidates only when it was non-zero. OnRender then copies the ring into a snapshot under
 * the lock and builds the polyline outside it. SetStatic and Clear replace the ring contents
 * wholesale for a finished clip or an empty baseline.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace MicAudioTest
{
    /// <summary>
    /// Waveform UI control：
    ///  - 环形缓冲 4096 采样：写指针推进，绘制时从写指针起按时间顺序读出整个缓冲，
    ///    每 4 个样本取绝对值最大者，降为 1024 点；
    ///  - DispatcherTimer 按固定帧率（~16 ms）检查是否有新数据并刷新；
    ///  - 单个 StreamGeometry 描边：单次 DrawGeometry 绘制整条波形；
    ///  - 冻结 Pen/Brush 复用，避免 GC 压力。
    /// 线程安全：PushSamples 可在音频线程调用，取同一把锁。</summary>
    public class WaveformControl : FrameworkElement
    {
        /// <summary>
        /// The change callback only reacts to a non-null Brush; setting null leaves the previous
        /// brush in place, and before any value is set the constructor's own brush is drawn.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register("Background", typeof(Brush), typeof(WaveformControl),
                new FrameworkPropertyMetadata(null, OnVisualChanged));

        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        private double _cornerRadius = 4.0;
        /// <summary>
        /// A plain field, not a dependency property: changing it does not trigger a redraw, and
        /// zero or a negative value draws square corners.
        /// </summary>
        public double CornerRadius
        {
            get { return _cornerRadius; }
            set { _cornerRadius = value; }
        }

        private const int BufferSize = 4096;
        /// <summary>
        /// 1024 points × 4 samples each equals BufferSize, so every render reads the whole ring
        /// exactly once.
        /// </summary>
        private const int DrawPoints = 1024;
        private readonly float[] _buffer = new float[BufferSize];
        private readonly float[] _snapshot = new float[DrawPoints];
        private readonly object _lock = new object();
        /// <summary>
        /// Index of the next write, which is therefore also the oldest sample; rendering starts
        /// here to draw oldest on the left.
        /// </summary>
        private int _writePos;
        /// <summary>
        /// Samples pushed since the last timer tick; any non-zero value means the picture is stale.
        /// </summary>
        private int _samplesSinceRender;
        private DispatcherTimer _timer;

        private Pen _gridPen;
        private Pen _wavePen;
        private Brush _bgBrush;

        public WaveformControl()
        {
            var gridBrush = new SolidColorBrush(Color.FromRgb(0xe0, 0xec, 0xf8));
            gridBrush.Freeze();
            _gridPen = new Pen(gridBrush, 1.0);
            _gridPen.Freeze();

            var waveBrush = new SolidColorBrush(Color.FromRgb(0x2f, 0x9b, 0xff));
            waveBrush.Freeze();
            _wavePen = new Pen(waveBrush, 1.2);
            _wavePen.Freeze();

            var bg = new SolidColorBrush(Color.FromRgb(0xf8, 0xfb, 0xff));
            bg.Freeze();
            _bgBrush = bg;

            // Loaded and Unloaded can fire repeatedly as the control enters and leaves the tree;
            // StartTimer's null check prevents a second timer.
            Loaded += delegate { StartTimer(); };
            Unloaded += delegate { StopTimer(); };
        }

        private void StartTimer()
        {
            if (_timer != null) return;
            // ~16 ms ≈ 60 Hz 固定刷新
            _timer = new DispatcherTimer(DispatcherPriority.Render);
            _timer.Interval = TimeSpan.FromMilliseconds(16);
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        private void StopTimer()
        {
            if (_timer == null) return;
            try { _timer.Stop(); } catch { }
            _timer = null;
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            bool changed;
            lock (_lock)
            {
                changed = _samplesSinceRender > 0;
                // The counter is reset inside the lock so samples pushed concurrently are counted
                // toward the next tick rather than lost; InvalidateVisual is called after
                // releasing it.
                if (changed) _samplesSinceRender = 0;
            }
            if (changed) InvalidateVisual();
        }

        private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WaveformControl ctrl = d as WaveformControl;
            if (ctrl == null) return;
            Brush b = e.NewValue as Brush;
            if (b != null)
            {
                ctrl._bgBrush = b;
                SolidColorBrush sb = ctrl._bgBrush as SolidColorBrush;
                if (sb != null && !sb.IsFrozen) sb.Freeze();
                ctrl.InvalidateVisual();
            }
        }

        /// <summary>追加 samples[offset..offset+count) 到环形缓冲。线程安全：可在音频线程调用。</summary>
        public void PushSamples(float[] samples, int offset, int count)
        {
            lock (_lock)
            {
                // If count exceeds 4096, earlier values are overwritten and only the last 4096
                // remain; bounds of offset and count are not checked here.
                for (int i = 0; i < count; i++)
                {
                    _buffer[_writePos] = samples[offset + i];
                    _writePos = (_writePos + 1) % BufferSize;
                }
                _samplesSinceRender += count;
            }
        }

        /// <summary>清空历史：恢复静止基线。</summary>
        public void Clear()
        {
            lock (_lock)
            {
                Array.Clear(_buffer, 0, BufferSize);
                _writePos = 0;
                _samplesSinceRender = 0;
            }
            InvalidateVisual();
        }

        /// <summary>用静态样本替换波形：samples 按时间顺序铺满 4096 环形缓冲，
        /// 覆盖整段，而不是只取 1024 个点。每列取绝对值最大的样本保留尖峰细节。</summary>
        public void SetStatic(float[] samples)
        {
            lock (_lock)
            {
                int n = (samples == null) ? 0 : samples.Length;
                if (n <= 0)
                {
                    Array.Clear(_buffer, 0, BufferSize);
                    _writePos = 0;
                }
                else
                {
                    for (int i = 0; i < BufferSize; i++)
                    {
                        // Maps each of the 4096 slots onto a proportional range of the input: with
                        // 141120 samples each slot covers 34 or 35 samples; with fewer than 4096,
                        // ranges are empty and are widened to one sample, so input samples repeat.
                        long i0 = ((long)i * n) / BufferSize;
                        long i1 = ((long)(i + 1) * n) / BufferSize;
                        if (i1 <= i0) i1 = i0 + 1;
                        if (i0 >= n) { _buffer[i] = 0f; continue; }
                        float best = samples[i0];
                        float bestAbs = Math.Abs(best);
                        for (long k = i0 + 1; k < i1 && k < n; k++)
                        {
                            float v = samples[k];
                            float a = Math.Abs(v);
                            if (a > bestAbs) { bestAbs = a; best = v; }
                        }
                        _buffer[i] = best;
                    }
                    // Resetting the write position to 0 makes the render start at slot 0, so the
                    // clip's start appears at the left edge.
                    _writePos = 0;
                }
                // Setting the counter to 1 makes the next timer tick also see a change, on top of
                // the direct invalidation below.
                _samplesSinceRender = 1; // 触发下一帧重绘
            }
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Before layout has run, Width and Height are used as a fallback.
            double w = (ActualWidth > 0) ? ActualWidth : Width;
            double h = (ActualHeight > 0) ? ActualHeight : Height;
            if (w <= 0 || h <= 0) return;

            Rect rect = new Rect(0, 0, w, h);
            if (_cornerRadius > 0) dc.DrawRoundedRectangle(_bgBrush, null, rect, _cornerRadius, _cornerRadius);
            else dc.DrawRectangle(_bgBrush, null, rect);

            double centerY = h / 2.0;
            dc.DrawLine(_gridPen, new Point(0, centerY), new Point(w, centerY));

            int n;
            lock (_lock)
            {
                // 从当前写指针起取 DrawPoints*4 个样本，降采样成 DrawPoints 个点
                // 每段取绝对值最大的样本，保留尖峰细节。
                int step = 4;
                for (int i = 0; i < DrawPoints; i++)
                {
                    // The modulo wraps the read around the ring end so reading runs from the write
                    // position through the oldest to the newest sample.
                    int idx = (_writePos + i * step) % BufferSize;
                    float best = _buffer[idx];
                    float bestAbs = Math.Abs(best);
                    for (int j = 1; j < step; j++)
                    {
                        float v = _buffer[(idx + j) % BufferSize];
                        float a = Math.Abs(v);
                        if (a > bestAbs) { bestAbs = a; best = v; }
                    }
                    _snapshot[i] = best;
                }
                n = DrawPoints;
            }

            double xScale = w / n;
            StreamGeometry geo = new StreamGeometry();
            using (StreamGeometryContext ctx = geo.Open())
            {
                // The figure starts at the left centre line, so the first segment is a vertical
                // stroke to the first sample's height.
                ctx.BeginFigure(new Point(0, centerY), false, false);
                for (int i = 0; i < n; i++)
                {
                    double x = i * xScale;
                    // A sample of ±1 reaches 90% of the half-height above or below centre; values
                    // beyond ±1 are not clamped.
                    double y = centerY - _snapshot[i] * centerY * 0.9;
                    ctx.LineTo(new Point(x, y), true, false);
                }
            }
            // Freezing the geometry allows the render thread to use it without copies and without
            // change tracking.
            geo.Freeze();
            dc.DrawGeometry(null, _wavePen, geo);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Under infinite constraints (for example inside a ScrollViewer or StackPanel) the
            // control asks for 400x120; otherwise it takes all offered space.
            double width = double.IsInfinity(availableSize.Width) ? 400 : availableSize.Width;
            double height = double.IsInfinity(availableSize.Height) ? 120 : availableSize.Height;
            return new Size(width, height);
        }
    }
}
