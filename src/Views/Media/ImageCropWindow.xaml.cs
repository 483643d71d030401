/*
 * Lets the user drag a rectangle over an image and saves that region as a new PNG. OnLoaded loads
 * the bitmap. The mouse handlers move SelRect and the four masks that shade everything outside it.
 * Ok_Click maps the rectangle from canvas coordinates back to image pixels and writes the crop
 * under a DeltaSquad folder in the temp path. It then puts that file's path in ResultPath and
 * closes with true; cancel or a load error closes with false.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace DeltaSquad.Views.Media {
    /// <summary>简易图片裁剪窗口：拖动选择矩形区域</summary>
    public partial class ImageCropWindow : Window {
        private readonly string _srcPath;
        /// <summary>
        /// Null until OnLoaded succeeds, and Ok_Click does nothing while it is null.
        /// </summary>
        private BitmapImage? _bitmap;
        /// <summary>
        /// True only between button down and up, so MouseMove ignores moves outside a drag; _start
        /// holds the press point, which is one fixed corner of the selection.
        /// </summary>
        private bool _dragging;
        private Point _start;

        /// <summary>
        /// Set only after the crop file is written, just before the dialog closes with true.
        /// </summary>
        public string? ResultPath { get; private set; }

        public ImageCropWindow(string srcPath) {
            InitializeComponent();
            _srcPath = srcPath;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e) {
            try {
                _bitmap = new BitmapImage(new Uri(_srcPath));
                Img.Source = _bitmap;
                Img.Width = Canvas.ActualWidth;
                Img.Height = Canvas.ActualHeight;
            } catch (Exception ex) {
                MessageBox.Show("加载图片失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                DialogResult = false; Close();
            }
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            _dragging = true;
            _start = e.GetPosition(Canvas);
            Canvas.SetLeft(SelRect, _start.X); Canvas.SetTop(SelRect, _start.Y);
            SelRect.Width = SelRect.Height = 0;
            UpdateMasks(_start.X, _start.Y, 0, 0);
            // Capture keeps move and up events coming while the pointer is outside the canvas, so
            // the drag ends in MouseLeftButtonUp.
            Canvas.CaptureMouse();
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e) {
            if (!_dragging) return;
            var pos = e.GetPosition(Canvas);
            // Min and Abs let the drag go in any direction: pressing at (300,200) and moving to
            // (100,50) gives x 100, y 50, w 200, h 150.
            double x = Math.Min(_start.X, pos.X), y = Math.Min(_start.Y, pos.Y);
            double w = Math.Abs(pos.X - _start.X), h = Math.Abs(pos.Y - _start.Y);
            Canvas.SetLeft(SelRect, x); Canvas.SetTop(SelRect, y);
            SelRect.Width = w; SelRect.Height = h;
            UpdateMasks(x, y, w, h);
        }

        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            _dragging = false;
            Canvas.ReleaseMouseCapture();
        }

        /// <summary>
        /// Lays four shade rectangles around the selection: top and bottom span the full canvas
        /// width, left and right only the selection's height; Max(0, …) keeps bottom and right from
        /// going negative when the selection reaches the far edge.
        /// </summary>
        private void UpdateMasks(double x, double y, double w, double h) {
            double cw = Canvas.ActualWidth, ch = Canvas.ActualHeight;
            MaskTop.Width = cw; MaskTop.Height = y; Canvas.SetLeft(MaskTop, 0); Canvas.SetTop(MaskTop, 0);
            MaskBottom.Width = cw; MaskBottom.Height = Math.Max(0, ch - (y + h));
            Canvas.SetLeft(MaskBottom, 0); Canvas.SetTop(MaskBottom, y + h);
            MaskLeft.Width = x; MaskLeft.Height = h; Canvas.SetLeft(MaskLeft, 0); Canvas.SetTop(MaskLeft, y);
            MaskRight.Width = Math.Max(0, cw - (x + w)); MaskRight.Height = h;
            Canvas.SetLeft(MaskRight, x + w); Canvas.SetTop(MaskRight, y);
        }

        private void Ok_Click(object sender, RoutedEventArgs e) {
            if (_bitmap == null) return;
            // Less than 5 canvas units on either side is treated as a click, not a selection.
            if (SelRect.Width < 5 || SelRect.Height < 5) {
                MessageBox.Show("请选择有效的裁剪区域", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try {
                double rlx = Canvas.GetLeft(SelRect), rly = Canvas.GetTop(SelRect);
                double rlw = SelRect.Width, rlh = SelRect.Height;
                double canvasW = Canvas.ActualWidth, canvasH = Canvas.ActualHeight;
                double imgW = _bitmap.PixelWidth, imgH = _bitmap.PixelHeight;
                // The math takes the image as uniformly fitted and centred: with canvas 800×600
                // and image 1600×900, scale is 0.5, the image shows as 800×450, so offX is 0 and
                // offY is 75.
                double scale = Math.Min(canvasW / imgW, canvasH / imgH);
                double dispW = imgW * scale, dispH = imgH * scale;
                double offX = (canvasW - dispW) / 2, offY = (canvasH - dispH) / 2;

                // Continuing that example, a selection at (100,100) sized 200×100 maps to pixels x
                // 200, y 50, width 400, height 200.
                int cropX = (int)((rlx - offX) / scale);
                int cropY = (int)((rly - offY) / scale);
                int cropW = (int)(rlw / scale);
                int cropH = (int)(rlh / scale);
                // A selection starting in the empty band left of or above the image loses that
                // band's part, so its far edge stays where it was drawn.
                if (cropX < 0) cropW += cropX;
                if (cropY < 0) cropH += cropY;
                // Clamping keeps the rectangle inside the bitmap with at least one pixel per side
                // before it reaches CroppedBitmap.
                cropX = Math.Clamp(cropX, 0, _bitmap.PixelWidth - 1);
                cropY = Math.Clamp(cropY, 0, _bitmap.PixelHeight - 1);
                cropW = Math.Clamp(cropW, 1, _bitmap.PixelWidth - cropX);
                cropH = Math.Clamp(cropH, 1, _bitmap.PixelHeight - cropY);

                var cropped = new CroppedBitmap(_bitmap, new Int32Rect(cropX, cropY, cropW, cropH));
                string dir = Path.Combine(Path.GetTempPath(), "DeltaSquad");
                Directory.CreateDirectory(dir);
                // A GUID name keeps repeated crops from overwriting each other.
                string dst = Path.Combine(dir, $"crop_{Guid.NewGuid():N}.png");
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(cropped));
                using (var fs = File.Create(dst)) enc.Save(fs);
                ResultPath = dst;
                DialogResult = true; Close();
            } catch (Exception ex) {
                // On failure the window stays open, so the user can adjust the selection and try
                // again.
                MessageBox.Show("裁剪失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
