using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace FlashMe
{
    // The program's icons: the window icon from the resources, and the
    // notification icon drawn at the size asked for.
    internal static class AppIcons
    {
        public static Icon Window()
        {
            using (Stream stream = typeof(AppIcons).Assembly.GetManifestResourceStream("FlashMe.flashme.ico"))
                return new Icon(stream);
        }

        // Draws the notification icon: a dark rounded square with a disc,
        // bright when online and dim when offline.
        public static Icon Tray(int size, bool online)
        {
            using (Bitmap bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                    float corner = size * 0.48f;
                    using (GraphicsPath bubble = new GraphicsPath())
                    {
                        bubble.AddArc(0f, 0f, corner, corner, 180f, 90f);
                        bubble.AddArc(size - corner, 0f, corner, corner, 270f, 90f);
                        bubble.AddArc(size - corner, size - corner, corner, corner, 0f, 90f);
                        bubble.AddArc(0f, size - corner, corner, corner, 90f, 90f);
                        bubble.CloseFigure();
                        using (SolidBrush brush = new SolidBrush(Gfx.Grey(22)))
                            g.FillPath(brush, bubble);
                    }

                    float d = size * 0.50f;
                    using (SolidBrush brush = new SolidBrush(online ? Gfx.Grey(244) : Gfx.Grey(96)))
                        g.FillEllipse(brush, (size - d) / 2, (size - d) / 2, d, d);
                }
                IntPtr hicon = bitmap.GetHicon();
                try
                {
                    return (Icon)Icon.FromHandle(hicon).Clone();
                }
                finally
                {
                    Native.DestroyIcon(hicon);
                }
            }
        }
    }
}
