/*
 * A full-screen, topmost, semi-transparent window lets the user drag out a rectangle. Mouse down
 * records the start point and captures the mouse. Mouse move redraws the outline. Mouse up
 * normalises the rectangle, scales it to device pixels, stores it in SelectedBounds and closes the
 * window. Escape, or a drag under 5 units in either direction, closes the window and leaves
 * SelectedBounds null, so callers should check it after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Docflow2.UI
{
    internal class ScreenCaptureWindow : Window
    {
        private readonly Canvas _canvas;
        private readonly Rectangle _selRect;
        private Point _start;
        private bool _selecting;
        public System.Drawing.Rectangle? SelectedBounds { get; private set; }

        public ScreenCaptureWindow()
        {
            WindowStyle    = WindowStyle.None;
            ResizeMode     = ResizeMode.NoResize;
            WindowState    = WindowState.Maximized;
            Topmost        = true;
            Cursor         = Cursors.Cross;
            // WPF only accepts transparency together with WindowStyle.None, which is set above.
            AllowsTransparency = true;
            Background     = new SolidColorBrush(Color.FromArgb(100, 0, 0, 0));

            _selRect = new Rectangle
            {
                Stroke       = new SolidColorBrush(Color.FromArgb(255, 80, 180, 255)),
                StrokeThickness = 2,
                Fill         = new SolidColorBrush(Color.FromArgb(40, 80, 180, 255)),
                Visibility   = Visibility.Collapsed
            };

            var hint = new Border
            {
                Background  = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)),
                CornerRadius = new CornerRadius(4),
                Padding     = new Thickness(10, 6, 10, 6),
                Child       = new TextBlock { Text = "ドラッグで範囲を選択 / Esc でキャンセル", Foreground = Brushes.White, FontSize = 13 }
            };
            Canvas.SetLeft(hint, 16); Canvas.SetTop(hint, 16);

            // A Transparent brush, unlike a null background, makes the empty canvas hit-testable,
            // so mouse events fire anywhere on the overlay.
            _canvas = new Canvas { Background = Brushes.Transparent };
            _canvas.Children.Add(_selRect);
            _canvas.Children.Add(hint);
            Content = _canvas;

            _canvas.MouseDown += OnMouseDown;
            _canvas.MouseMove += OnMouseMove;
            _canvas.MouseUp   += OnMouseUp;
            KeyDown           += (s, e) => { if (e.Key == Key.Escape) Close(); };
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            _start     = e.GetPosition(_canvas);
            _selecting = true;
            _selRect.Visibility = Visibility.Visible;
            // Capture keeps move and up events coming to the canvas even if the pointer leaves it
            // mid-drag.
            _canvas.CaptureMouse();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_selecting) return;
            UpdateSelRect(_start, e.GetPosition(_canvas));
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_selecting) return;
            _selecting = false;
            _canvas.ReleaseMouseCapture();

            var end = e.GetPosition(_canvas);
            var x = Math.Min(_start.X, end.X);
            var y = Math.Min(_start.Y, end.Y);
            var w = Math.Abs(end.X - _start.X);
            var h = Math.Abs(end.Y - _start.Y);

            // A tiny drag counts as cancel: dragging from (10,10) to (12,200) gives w = 2, so the
            // window closes with no selection.
            if (w < 5 || h < 5) { Close(); return; }

            // DPI補正
            var dpi = GetDpiScale();
            // The int casts truncate toward zero. At 150% scaling, x = 101 becomes (int)151.5 =
            // 151.
            SelectedBounds = new System.Drawing.Rectangle(
                (int)(x * dpi.sx),
                (int)(y * dpi.sy),
                (int)(w * dpi.sx),
                (int)(h * dpi.sy));
            Close();
        }

        private void UpdateSelRect(Point a, Point b)
        {
            // Taking Min and Abs lets a drag toward the upper left still produce a positive size.
            Canvas.SetLeft(_selRect, Math.Min(a.X, b.X));
            Canvas.SetTop(_selRect,  Math.Min(a.Y, b.Y));
            _selRect.Width  = Math.Abs(b.X - a.X);
            _selRect.Height = Math.Abs(b.Y - a.Y);
        }

        /// <summary>
        /// Reads the horizontal (M11) and vertical (M22) unit-to-pixel factors. It falls back to
        /// (1,1) when the window has no presentation source yet.
        /// </summary>
        private (double sx, double sy) GetDpiScale()
        {
            var src = PresentationSource.FromVisual(this);
            if (src == null) return (1, 1);
            return (src.CompositionTarget.TransformToDevice.M11,
                    src.CompositionTarget.TransformToDevice.M22);
        }
    }
}
