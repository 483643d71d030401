/*
 * Shows one or more bitmaps in a window with zoom and pan, and lets the user step through them.
 * The Scale and Trans transforms hold the view. ZoomAt performs each zoom step and keeps the point
 * under the pointer fixed. ResetTransform returns to scale 1 whenever another image is shown.
 * Mouse, buttons and keys all route into these few methods.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace DeltaSquad.Views.Media {

    /// 📷 图片查看器：滚轮缩放 + 拖拽平移
    /// + 双击放大/还原；ESC 关闭、← → 切换图片。
    public partial class ImageViewerWindow : Window {
        private readonly List<BitmapImage> _images;
        private int _index;
        private bool _dragging;
        private System.Windows.Point _dragStart;
        /// <summary>
        /// Zoom stays between 1× and 6×; because scale never drops below 1, panning only starts
        /// once the image is zoomed in.
        /// </summary>
        private const double MinScale = 1.0, MaxScale = 6.0;

        /// <summary>多图查看：传入图片列表 + 起始索引</summary>
        public ImageViewerWindow(List<BitmapImage> images, int index = 0) {
            InitializeComponent();
            _images = images ?? new List<BitmapImage>();
            // Clamps the start index into range; an empty list gives 0, and ShowCurrent then closes
            // the window once it is loaded, so the caller's ShowDialog never meets a closed window.
            _index = System.Math.Clamp(index, 0, System.Math.Max(0, _images.Count - 1));
            Loaded += (_, _) => ShowCurrent();
        }

        private void ShowCurrent() {
            if (_images.Count == 0) { Close(); return; }
            Img.Source = _images[_index];
            Indicator.Text = _images.Count > 1 ? $"{_index + 1} / {_images.Count}" : "";
            BtnPrev.Visibility = BtnNext.Visibility = _images.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            ResetTransform();
        }

        private void ResetTransform() {
            Scale.ScaleX = Scale.ScaleY = 1.0;
            Trans.X = Trans.Y = 0;
        }

        /// <summary>以视口内点 p 为中心缩放 factor 倍（Transform 组：先缩放再平移）</summary>
        private void ZoomAt(System.Windows.Point p, double factor) {
            double cur = Scale.ScaleX;
            // factor is recomputed from the clamped scale, so near a limit only the remaining step
            // is taken, and at the limit nothing changes.
            double next = System.Math.Clamp(cur * factor, MinScale, MaxScale);
            factor = next / cur;
            if (factor == 1) return;
            Scale.ScaleX = Scale.ScaleY = next;
            // Keeps p fixed on screen: from scale 1 and Trans 0, zooming ×2 at (100,50) gives
            // Trans (-100,-50), so the content point shown at 100 is still shown at 100.
            Trans.X = p.X - (p.X - Trans.X) * factor;
            Trans.Y = p.Y - (p.Y - Trans.Y) * factor;
        }

        private void Img_MouseWheel(object sender, MouseWheelEventArgs e) {
            ZoomAt(e.GetPosition(Root), e.Delta > 0 ? 1.2 : 1.0 / 1.2);
        }

        private void Img_MouseDown(object sender, MouseButtonEventArgs e) {
            if (e.ClickCount == 2) {
                // Double-click toggles: past 1.05 it returns to 1, otherwise it zooms to an
                // absolute 2.2 by dividing by the current scale.
                if (Scale.ScaleX > 1.05) ResetTransform();
                else ZoomAt(e.GetPosition(Root), 2.2 / Scale.ScaleX); // 以点击处放大约 2.2 倍
                // Drops any drag that the first click of the double-click started.
                _dragging = false;
                if (Img.IsMouseCaptured) Img.ReleaseMouseCapture();
                return;
            }
            if (Scale.ScaleX > 1.0) {
                _dragging = true;
                _dragStart = e.GetPosition(Root);
                Img.CaptureMouse();
            }
        }
        private void Img_MouseMove(object sender, MouseEventArgs e) {
            if (!_dragging) return;
            var p = e.GetPosition(Root);
            // Moves by the change since the last event and then takes the new point as the base,
            // so the image follows the pointer.
            Trans.X += p.X - _dragStart.X;
            Trans.Y += p.Y - _dragStart.Y;
            _dragStart = p;
        }
        private void Img_MouseUp(object sender, MouseButtonEventArgs e) {
            _dragging = false;
            if (Img.IsMouseCaptured) Img.ReleaseMouseCapture();
        }
        // 点图片外部（背景）关闭
        private void Root_MouseDown(object sender, MouseButtonEventArgs e) {
            // Only a press on Root itself closes the window; presses on the image or on controls
            // have another OriginalSource.
            if (ReferenceEquals(e.OriginalSource, Root)) Close();
        }
        private void ZoomIn_Click(object s, RoutedEventArgs e) => ZoomAt(new System.Windows.Point(ActualWidth / 2, ActualHeight / 2), 1.25);
        private void ZoomOut_Click(object s, RoutedEventArgs e) => ZoomAt(new System.Windows.Point(ActualWidth / 2, ActualHeight / 2), 1.0 / 1.25);
        private void Reset_Click(object s, RoutedEventArgs e) => ResetTransform();
        private void Close_Click(object s, RoutedEventArgs e) => Close();
        private void Prev_Click(object s, RoutedEventArgs e) => Switch(-1);
        private void Next_Click(object s, RoutedEventArgs e) => Switch(1);
        private void Switch(int delta) {
            if (_images.Count < 2) return;
            // Adding Count before the modulo wraps backwards: with three images, index 0 and delta
            // -1 give 2.
            _index = (_index + delta + _images.Count) % _images.Count;
            ShowCurrent();
        }
        private void Win_KeyDown(object sender, KeyEventArgs e) {
            switch (e.Key) {
                case Key.Escape: Close(); break;
                case Key.Left: Switch(-1); break;
                case Key.Right: Switch(1); break;
                case Key.OemPlus: case Key.Add: ZoomIn_Click(sender, e); break;
                case Key.OemMinus: case Key.Subtract: ZoomOut_Click(sender, e); break;
                case Key.D0: case Key.NumPad0: ResetTransform(); break;
            }
        }
    }
}
