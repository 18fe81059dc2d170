using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Media.Imaging;

namespace LiveTranslate.App.ViewModels;

/// <summary>
/// Reads the large icon of an application's executable (Windows only) into a Bitmap owned by the
/// caller. Any path without a readable icon, or any other platform, gives null.
/// </summary>
internal static class ApplicationSourceIcon
{
    public static Bitmap? Load(string? executablePath)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            return null;
        var large = new IntPtr[1];
        if (ExtractIconExW(executablePath, 0, large, null, 1) == 0 || large[0] == IntPtr.Zero)
            return null;
        try
        {
            if (!GetIconInfo(large[0], out var info)) return null;
            try
            {
                if (info.hbmColor == IntPtr.Zero || GetObjectW(info.hbmColor, Marshal.SizeOf<BITMAP>(), out var bitmap) == 0)
                    return null;
                int width = bitmap.bmWidth, height = bitmap.bmHeight;
                var header = new BITMAPINFOHEADER
                {
                    biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                    biWidth = width,
                    biHeight = -height, // negative: rows top-down
                    biPlanes = 1,
                    biBitCount = 32
                };
                var pixels = new byte[width * height * 4];
                var screen = GetDC(IntPtr.Zero);
                try
                {
                    if (GetDIBits(screen, info.hbmColor, 0, (uint)height, pixels, ref header, 0) == 0) return null;
                }
                finally { ReleaseDC(IntPtr.Zero, screen); }
                // Icons without an alpha channel come back fully transparent; they are opaque.
                bool hasAlpha = false;
                for (int i = 3; i < pixels.Length && !hasAlpha; i += 4) hasAlpha = pixels[i] != 0;
                if (!hasAlpha)
                    for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
                var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Unpremul, handle.AddrOfPinnedObject(),
                        new PixelSize(width, height), new Vector(96, 96), width * 4);
                }
                finally { handle.Free(); }
            }
            finally
            {
                if (info.hbmColor != IntPtr.Zero) DeleteObject(info.hbmColor);
                if (info.hbmMask != IntPtr.Zero) DeleteObject(info.hbmMask);
            }
        }
        finally { DestroyIcon(large[0]); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO { public bool fIcon; public int xHotspot; public int yHotspot; public IntPtr hbmMask; public IntPtr hbmColor; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP { public int bmType; public int bmWidth; public int bmHeight; public int bmWidthBytes; public ushort bmPlanes; public ushort bmBitsPixel; public IntPtr bmBits; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize; public int biWidth; public int biHeight; public short biPlanes; public short biBitCount;
        public int biCompression; public int biSizeImage; public int biXPelsPerMeter; public int biYPelsPerMeter;
        public int biClrUsed; public int biClrImportant;
        // GetDIBits writes a colour table after the header for some formats; none for 32-bit BI_RGB.
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconExW(string file, int index, IntPtr[]? large, IntPtr[]? small, uint count);
    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(IntPtr icon, out ICONINFO info);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);
    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("gdi32.dll")]
    private static extern int GetObjectW(IntPtr handle, int size, out BITMAP bitmap);
    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER info, uint usage);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);
}
