// Stand-in for the WpfAnimatedGif package (not served): ImageBehavior.SetAnimatedSource shows the
// image's frames in turn, each for its GIF frame delay (100 ms when none is given).
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static void SetAnimatedSource(Image image, ImageSource value)
        {
            image.Source = value;
            if (!(value is BitmapImage bitmap) || bitmap.UriSource == null)
            {
                return;
            }

            var decoder = BitmapDecoder.Create(bitmap.UriSource, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count < 2)
            {
                return;
            }

            // Repeats forever, whereas the library by default keeps the GIF's own loop count;
            // frames are also shown raw, without the library's compositing.
            var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            var time = TimeSpan.Zero;
            foreach (var frame in decoder.Frames)
            {
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(time)));
                var delay = (frame.Metadata as BitmapMetadata)?.GetQuery("/grctlext/Delay") is ushort hundredths && hundredths > 0 ? hundredths * 10 : 100;
                time += TimeSpan.FromMilliseconds(delay);
            }
            animation.Duration = time;
            image.BeginAnimation(Image.SourceProperty, animation);
        }
    }
}
