// Stand-in for the library WpfAnimatedGif (not served here): only what Bridelor calls. Own code:
// the image shows the source it is given, as WPF decodes it (for a GIF, its first frame); the
// stand-in does not animate.
using System.Windows.Controls;
using System.Windows.Media;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static void SetAnimatedSource(Image image, ImageSource value)
        {
            image.Source = value;
        }
    }
}
