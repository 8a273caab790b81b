using System; using System.IO;
using System.Windows; using System.Windows.Media.Imaging;

namespace VallaVo.Manager;

public static class Snap
{
    public static void Save(Window w, string path)
    {
        // At 96 DPI one pixel equals one device-independent unit; the casts drop fractional sizes.
        var rtb = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(w);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var f = File.Create(path);
        enc.Save(f);
    }
}
