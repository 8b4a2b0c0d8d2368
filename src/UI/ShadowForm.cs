/*
 * Draws a soft drop shadow around another form using a separate borderless, click-through,
 * non-activating layered window. The constructor subscribes to the target's move, size, visibility
 * and close events. Moves only reposition the shadow, size changes reposition it and redraw its
 * bitmap, and the shadow hides when the target is hidden, minimized or, on resize, not in the
 * normal state. UpdateShadow renders four gradient edges and four quarter-circle corners into an
 * ARGB bitmap, and SetBitmap pushes it to the window through UpdateLayeredWindow so per-pixel
 * alpha shows what lies beneath.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Drawing2D = System.Drawing.Drawing2D;

namespace selrivia.CloudCpmputerN.UI
{
    public class ShadowForm : Form
    {
        private Form _targetForm;

        private int _shadowSize = 10;

        private Color _shadowColor = Color.Black;

        /// <summary>
        /// Passed as the constant alpha to UpdateLayeredWindow; at 255 only the bitmap's per-pixel
        /// alpha controls opacity.
        /// </summary>
        private byte _shadowOpacity = 255;

        /// <summary>
        /// Owned by this form and replaced on each UpdateShadow call, which disposes the previous
        /// bitmap first.
        /// </summary>
        private Bitmap _shadowBitmap;

        private const int WS_EX_LAYERED = 524288;

        private const int WS_EX_TRANSPARENT = 32;

        private const int WS_EX_NOACTIVATE = 134217728;

        private const int WS_EX_TOOLWINDOW = 128;

        private const int ULW_ALPHA = 2;

        private const int SW_SHOWNOACTIVATE = 4;

        private const int SWP_NOMOVE = 2;

        private const int SWP_NOSIZE = 1;

        private const int SWP_NOACTIVATE = 16;

        private const int SWP_NOOWNERZORDER = 512;

        private const byte AC_SRC_OVER = 0;

        private const byte AC_SRC_ALPHA = 1;

        /// <summary>
        /// Mirrors the Win32 blend descriptor as four consecutive bytes; the field order must stay
        /// as declared for UpdateLayeredWindow to read it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BLENDFUNCTION
        {
            public byte BlendOp;

            public byte BlendFlags;

            public byte SourceConstantAlpha;

            public byte AlphaFormat;
        }

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern nint GetDC(nint hWnd);

        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern int ReleaseDC(nint hWnd, nint hDC);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern nint CreateCompatibleDC(nint hDC);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteDC(nint hdc);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern nint SelectObject(nint hdc, nint hgdiobj);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteObject(nint hObject);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool UpdateLayeredWindow(nint hwnd, nint hdcDst, ref Point pptDst, ref Size psize, nint hdcSrc, ref Point pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);

        public ShadowForm(Form targetForm, int shadowSize = 10)
        {
            _targetForm = targetForm;
            _shadowSize = shadowSize;
            base.FormBorderStyle = FormBorderStyle.None;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.Manual;
            base.AutoScaleMode = AutoScaleMode.None;
            base.Enabled = false;
            UpdateSizeAndLocation();
            _targetForm.Move += delegate
            {
                UpdateSizeAndLocation();
            };
            // A size change alters the shadow window's dimensions, so the bitmap must be rebuilt
            // at the new size as well as repositioned.
            _targetForm.SizeChanged += delegate
            {
                UpdateSizeAndLocation();
                UpdateShadow();
            };
            _targetForm.VisibleChanged += delegate
            {
                if (_targetForm.Visible && _targetForm.WindowState != FormWindowState.Minimized)
                {
                    if (!base.Visible)
                    {
                        ShowNoActivate();
                    }
                }
                else
                {
                    base.Visible = false;
                }
            };
            _targetForm.Resize += delegate
            {
                // Unlike the VisibleChanged handler, this one requires the Normal state, so
                // maximizing the target hides the shadow just as minimizing does.
                bool flag = _targetForm.Visible && _targetForm.WindowState == FormWindowState.Normal;
                if (flag && !base.Visible)
                {
                    ShowNoActivate();
                }
                else if (!flag && base.Visible)
                {
                    base.Visible = false;
                }
            };
            _targetForm.FormClosed += delegate
            {
                Close();
            };
        }

        private void ShowNoActivate()
        {
            // 4 is SW_SHOWNOACTIVATE, which shows the shadow without taking focus from the target.
            ShowWindow(base.Handle, 4);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                // 524288 is WS_EX_LAYERED, which UpdateLayeredWindow requires. 32 is
                // WS_EX_TRANSPARENT, so mouse input passes through to windows below. 128 is
                // WS_EX_TOOLWINDOW, which keeps the window off the Alt+Tab list. 134217728 is
                // WS_EX_NOACTIVATE, so clicking never activates it.
                createParams.ExStyle |= 524288;
                createParams.ExStyle |= 32;
                createParams.ExStyle |= 128;
                createParams.ExStyle |= 134217728;
                return createParams;
            }
        }

        public void UpdateSizeAndLocation()
        {
            if (_targetForm == null || _targetForm.IsDisposed)
            {
                return;
            }
            if (_targetForm.WindowState == FormWindowState.Normal && _targetForm.Visible)
            {
                // Example: a target at (100, 50) sized 800x600 with _shadowSize 10 gives a shadow
                // at (90, 40) sized 820x620, leaving 10 pixels on every side.
                base.Location = new Point(_targetForm.Left - _shadowSize, _targetForm.Top - _shadowSize);
                base.Size = new Size(_targetForm.Width + _shadowSize * 2, _targetForm.Height + _shadowSize * 2);
                if (!base.Visible)
                {
                    ShowNoActivate();
                }
                // Inserting after the target's handle places the shadow directly behind it in
                // z-order. The flags 2, 1, 0x10 and 0x200 are SWP_NOMOVE, SWP_NOSIZE,
                // SWP_NOACTIVATE and SWP_NOOWNERZORDER, so only the stacking changes.
                SetWindowPos(base.Handle, _targetForm.Handle, 0, 0, 0, 0, 2 | 1 | 0x10 | 0x200);
            }
            else
            {
                base.Visible = false;
            }
        }

        public void UpdateShadow()
        {
            if (base.Width <= 0 || base.Height <= 0)
            {
                return;
            }
            if (_shadowBitmap != null)
            {
                _shadowBitmap.Dispose();
            }
            // The new Bitmap uses the default 32-bit ARGB format, which keeps the alpha channel
            // the gradients need. Clearing to Transparent leaves the area over the target fully
            // see-through.
            _shadowBitmap = new Bitmap(base.Width, base.Height);
            using (Graphics graphics = Graphics.FromImage(_shadowBitmap))
            {
                graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                graphics.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
                graphics.Clear(Color.Transparent);
                DrawShadow(graphics, new Rectangle(0, 0, base.Width, base.Height), _shadowSize);
            }
            SetBitmap(_shadowBitmap);
        }

        private void DrawShadow(Graphics g, Rectangle bounds, int radius)
        {
            Rectangle rect = new Rectangle(radius, radius, _targetForm.Width, _targetForm.Height);
            // Vertical gradients run top to bottom, so the top strip fades from transparent at the
            // outer edge to alpha 150 black next to the target. The other three strips reverse or
            // rotate this so each darkens toward the target. With radius 10 and bounds 820x620,
            // the strips are (10,0,800,10), (10,610,800,10), (0,10,10,600) and (810,10,10,600).
            using (Drawing2D.LinearGradientBrush brush = new Drawing2D.LinearGradientBrush(new Rectangle(radius, 0, rect.Width, radius), Color.Transparent, Color.FromArgb(150, 0, 0, 0), Drawing2D.LinearGradientMode.Vertical))
            {
                g.FillRectangle(brush, radius, 0, rect.Width, radius);
            }
            using (Drawing2D.LinearGradientBrush brush2 = new Drawing2D.LinearGradientBrush(new Rectangle(radius, bounds.Height - radius, rect.Width, radius), Color.FromArgb(150, 0, 0, 0), Color.Transparent, Drawing2D.LinearGradientMode.Vertical))
            {
                g.FillRectangle(brush2, radius, bounds.Height - radius, rect.Width, radius);
            }
            using (Drawing2D.LinearGradientBrush brush3 = new Drawing2D.LinearGradientBrush(new Rectangle(0, radius, radius, rect.Height), Color.Transparent, Color.FromArgb(150, 0, 0, 0), Drawing2D.LinearGradientMode.Horizontal))
            {
                g.FillRectangle(brush3, 0, radius, radius, rect.Height);
            }
            using (Drawing2D.LinearGradientBrush brush4 = new Drawing2D.LinearGradientBrush(new Rectangle(bounds.Width - radius, radius, radius, rect.Height), Color.FromArgb(150, 0, 0, 0), Color.Transparent, Drawing2D.LinearGradientMode.Horizontal))
            {
                g.FillRectangle(brush4, bounds.Width - radius, radius, radius, rect.Height);
            }
            // Corner squares fill the gaps the strips leave. With the same numbers they sit at
            // (0,0), (810,0), (810,610) and (0,610), each 10x10.
            FillCornerShadow(g, new Rectangle(0, 0, radius, radius), 180f, 90f);
            FillCornerShadow(g, new Rectangle(bounds.Width - radius, 0, radius, radius), 270f, 90f);
            FillCornerShadow(g, new Rectangle(bounds.Width - radius, bounds.Height - radius, radius, radius), 0f, 90f);
            FillCornerShadow(g, new Rectangle(0, bounds.Height - radius, radius, radius), 90f, 90f);
        }

        private void FillCornerShadow(Graphics g, Rectangle rect, float startAngle, float sweepAngle)
        {
            using Drawing2D.GraphicsPath graphicsPath = new Drawing2D.GraphicsPath();
            int width = rect.Width;
            Point point2;
            // Picks the square's inner corner, the one touching the target area: bottom-right for
            // the top-left square, bottom-left for the top-right, top-left for the bottom-right
            // and top-right for the bottom-left. The squares are told apart only by whether X and
            // Y are zero.
            if (rect.X == 0 && rect.Y == 0)
            {
                point2 = new Point(width, width);
            }
            else if (rect.X > 0 && rect.Y == 0)
            {
                point2 = new Point(rect.X, width);
            }
            else if (rect.X > 0 && rect.Y > 0)
            {
                point2 = new Point(rect.X, rect.Y);
            }
            else
            {
                point2 = new Point(width, rect.Y);
            }
            // This is a circle of radius width centred on that inner corner. For the square at
            // (810,610) with width 10, it spans (800,600) to (820,620).
            graphicsPath.AddEllipse(point2.X - width, point2.Y - width, width * 2, width * 2);
            using Drawing2D.PathGradientBrush pathGradientBrush = new Drawing2D.PathGradientBrush(graphicsPath);
            // Darkest at the inner corner and transparent at the rim, matching the strips' alpha
            // 150 where they meet; the clip below keeps only the quarter inside the square.
            pathGradientBrush.CenterPoint = point2;
            pathGradientBrush.CenterColor = Color.FromArgb(150, 0, 0, 0);
            pathGradientBrush.SurroundColors = new Color[1] { Color.Transparent };
            g.SetClip(rect);
            g.FillRectangle(pathGradientBrush, rect);
            g.ResetClip();
        }

        private void SetBitmap(Bitmap bitmap)
        {
            // Reading Handle forces the window handle to exist before UpdateLayeredWindow uses it.
            _ = base.Handle;
            nint dC = GetDC(IntPtr.Zero);
            nint num = CreateCompatibleDC(dC);
            nint num2 = IntPtr.Zero;
            nint num3 = IntPtr.Zero;
            try
            {
                // GetHbitmap creates a GDI bitmap that this method must delete; its argument is
                // the background colour.
                num2 = bitmap.GetHbitmap(Color.FromArgb(0));
                num3 = SelectObject(num, num2);
                Size psize = new Size(bitmap.Width, bitmap.Height);
                Point pptSrc = new Point(0, 0);
                Point pptDst = new Point(base.Left, base.Top);
                // BlendOp 0 and AlphaFormat 1 are AC_SRC_OVER and AC_SRC_ALPHA, so the bitmap's
                // own alpha channel is applied per pixel.
                BLENDFUNCTION pblend = new BLENDFUNCTION
                {
                    BlendOp = 0,
                    BlendFlags = 0,
                    SourceConstantAlpha = _shadowOpacity,
                    AlphaFormat = 1
                };
                // The final 2 is ULW_ALPHA, so the colour key 0 is ignored. pptDst also moves the
                // window to its current Left and Top.
                UpdateLayeredWindow(base.Handle, dC, ref pptDst, ref psize, num, ref pptSrc, 0, ref pblend, 2);
            }
            finally
            {
                // The original object is reselected before the bitmap is deleted, because a GDI
                // object should not be deleted while it is selected. The memory context is deleted
                // last.
                ReleaseDC(IntPtr.Zero, dC);
                if (num2 != IntPtr.Zero)
                {
                    SelectObject(num, num3);
                    DeleteObject(num2);
                }
                DeleteDC(num);
            }
        }
    }
}
