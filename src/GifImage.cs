/*
 * Plays a folder of image files as an animation inside a WPF Image. Setting Path lists the
 * folder's files and builds an Int32Animation over their indexes, and IsPlay starts or removes
 * that animation on the private PicIndex property. Each PicIndex change reads the file at that
 * index and sets it as Source, so frames are decoded from disk as they show. Duration and
 * RepeatCount are read only when Path changes, so they must be set before Path, or Path set again,
 * to take effect.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DriverDownloader
{
    public class GifImage : System.Windows.Controls.Image
    {
        /// <summary>
        /// One converter is shared by every instance to turn each frame's bytes into an
        /// ImageSource.
        /// </summary>
        private static ImageSourceConverter SourceConverter { get; } = new ImageSourceConverter();
        private Int32Animation MyAnimation { get; set; }
        private string[] PicPathList { get; set; }

        /// <summary>
        /// Its change callback does nothing; Automatic, the default, makes LoadAnimation skip
        /// loading, so a TimeSpan value is needed before Path is set.
        /// </summary>
        public static readonly System.Windows.DependencyProperty DurationProperty = System.Windows.DependencyProperty.Register("Duration", typeof(System.Windows.Duration), typeof(GifImage), new System.Windows.PropertyMetadata(System.Windows.Duration.Automatic, delegate (System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {

        }));

        public System.Windows.Duration Duration
        {
            get => (System.Windows.Duration)GetValue(DurationProperty);
            set => SetValue(DurationProperty, value);
        }

        /// <summary>
        /// The default of 1 plays the frames once, and any value of 0 or less makes LoadAnimation
        /// repeat forever.
        /// </summary>
        public static readonly System.Windows.DependencyProperty RepeatCountProperty = System.Windows.DependencyProperty.Register("RepeatCount", typeof(double), typeof(GifImage), new System.Windows.PropertyMetadata(1d, delegate (System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {

        }));

        public double RepeatCount
        {
            get => (double)GetValue(RepeatCountProperty);
            set => SetValue(RepeatCountProperty, value);
        }

        public static readonly System.Windows.DependencyProperty PathProperty = System.Windows.DependencyProperty.Register("Path", typeof(string), typeof(GifImage), new System.Windows.PropertyMetadata(string.Empty, delegate (System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            (d as GifImage).LoadAnimation();
        }));

        public string Path
        {
            get => (string)GetValue(PathProperty);
            set => SetValue(PathProperty, value);
        }

        /// <summary>
        /// True begins the animation and false removes it; if it is set before Path, the later
        /// LoadAnimation starts playback itself.
        /// </summary>
        public static readonly System.Windows.DependencyProperty IsPlayProperty = System.Windows.DependencyProperty.Register("IsPlay", typeof(bool), typeof(GifImage), new System.Windows.PropertyMetadata(false, delegate (System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var image = d as GifImage;
            if (e.NewValue.Equals(true))
                image.Play();
            else
                image.Stop();
        }));

        public bool IsPlay
        {
            get => (bool)GetValue(IsPlayProperty);
            set => SetValue(IsPlayProperty, value);
        }

        private static readonly System.Windows.DependencyProperty PicIndexProperty = System.Windows.DependencyProperty.Register("PicIndex", typeof(int), typeof(GifImage), new System.Windows.UIPropertyMetadata(0, delegate (System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var image = d as GifImage;
            // The new value is the frame index; the bytes are read whole into a MemoryStream, so
            // the converter decodes from memory, not from the file.
            MemoryStream memory = new MemoryStream(File.ReadAllBytes(image.PicPathList[(int)e.NewValue]));
            image.Source = GifImage.SourceConverter.ConvertFrom(memory) as ImageSource;
        }));

        private int PicIndex
        {
            get => (int)GetValue(PicIndexProperty);
            set => SetValue(PicIndexProperty, value);
        }

        private void LoadAnimation()
        {
            // Duration.Automatic has no TimeSpan. In that case, or when the directory is missing
            // or empty, nothing loads and the previous frames and animation stay.
            if (!Directory.Exists(Path) || Directory.GetFiles(Path).Length == 0 || !Duration.HasTimeSpan) return;
            PicPathList = Directory.GetFiles(Path);
            // Steps through indexes 0 to N-1 over Duration, e.g. 10 files give indexes 0..9.
            MyAnimation = new Int32Animation(0, PicPathList.Length - 1, Duration)
            {
                RepeatBehavior = RepeatCount <= 0 ? RepeatBehavior.Forever : new RepeatBehavior(RepeatCount),
                FillBehavior = FillBehavior.HoldEnd
            };
            // A playing animation is replaced, so that its range fits the new files.
            if (IsPlay) Play();
        }

        /// <summary>
        /// With no animation built yet, this passes null and so acts like Stop.
        /// </summary>
        private void Play() => BeginAnimation(PicIndexProperty, MyAnimation);

        /// <summary>
        /// Removing the animation returns PicIndex to its base value of 0, so the first frame shows
        /// again if the index was elsewhere.
        /// </summary>
        private void Stop() => BeginAnimation(PicIndexProperty, null);
    }
}
