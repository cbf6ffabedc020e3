using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelsaRa.AppBuster.WinApp.UI.Support;

namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for VideoControl.xaml
    /// </summary>
    public partial class VideoControl : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// Phases run None → Intro → Running → Outro → None. Running repeats until Stop is called.
        /// </summary>
        private enum AnimationPhase
        {
            None,
            Intro,
            Running,
            Outro
        }

        // ========================= Properties ========================= //

        public static readonly DependencyProperty AnimationResourceProperty =
            DependencyProperty.Register("AnimationResource", typeof(string), typeof(VideoControl));

        /// <summary>
        /// The same frames also serve as the intro, played in reverse. Leaving this empty skips
        /// loading them.
        /// </summary>
        public static readonly DependencyProperty OutroResourceProperty =
            DependencyProperty.Register("OutroResource", typeof(string), typeof(VideoControl));

        /// <summary>
        /// The timer interval is 1/FramesPerSecond seconds, so this must be positive before Start;
        /// for example, 25 gives 40 ms per frame.
        /// </summary>
        public static readonly DependencyProperty FramesPerSecondProperty =
            DependencyProperty.Register("FramesPerSecond", typeof(int), typeof(VideoControl));

        // The decorative animation participates in no semantic action, so it is kept
        // out of the accessibility tree.
        protected override AutomationPeer OnCreateAutomationPeer() =>
            new DecorativeAutomationPeer(this);

        /// <summary>
        /// Base name of the resources for creating the animation, e.g. VidRsx/Runner_{0}.png
        /// {0} = frame index
        /// </summary>
        public string AnimationResource
        {
            get => (string)GetValue(AnimationResourceProperty);
            set => SetValue(AnimationResourceProperty, value);
        }

        /// <summary>
        /// Base name of the resources for an outro animation, e.g. VidRsx/Finished_{0}.png
        /// </summary>
        public string OutroResource
        {
            get => (string)GetValue(OutroResourceProperty);
            set => SetValue(OutroResourceProperty, value);
        }

        /// <summary>
        /// Overall number of frames per second
        /// </summary>
        public int FramesPerSecond
        {
            get => (int)GetValue(FramesPerSecondProperty);
            set => SetValue(FramesPerSecondProperty, value);
        }

        // =============================== Fields ========================= //

        private DispatcherTimer Timer;
        /// <summary>
        /// Start out empty so the frame logic has lists to read before Loaded fills them.
        /// </summary>
        private List<ImageSource> AnimationImages = new List<ImageSource>();
        private List<ImageSource> OutroImages = new List<ImageSource>();
        private AnimationPhase AnimationState = AnimationPhase.None;
        /// <summary>
        /// Set by Stop and read only when the loop wraps around. Start clears it.
        /// </summary>
        private bool AnimationStopped = false;
        private ImageSource Image = null;
        /// <summary>
        /// Shared by all phases and reset to 0 at each phase change.
        /// </summary>
        private int CurrentImageIndex = 0;

        public VideoControl()
        {

            // Usual init of a WPF control
            InitializeComponent();

            // We set the DataContext to ourselves so that the Binding to ImageSource works
            DataContext = this;
        }


        /// <summary>
        /// Raises PropertyChanged on every set, so the Image binding repaints each frame.
        /// </summary>
        public ImageSource ImageSource
        {
            get => Image;
            set
            {
                Image = value;
                OnPropertyChanged("ImageSource");
            }
        }



        /// <summary>
        /// Called every tick by the timer, FramesPerSecond times per second. Prepares the next animation frame by
        /// setting it in the "Imagesource" property, which causes a Binding event to be triggered
        /// by WPF, which in turn renders it.
        /// </summary>
        private void NextFrame()
        {
            // Each tick increments before reading, so with 5 outro frames the intro shows
            // outro[3], [2], [1], [0]. One further tick switches to Running without changing the
            // frame. With no outro frames, the first tick goes straight to Running.
            if (AnimationState == AnimationPhase.Intro)
            {
                // Show the images "in reverse", so that the outro animation is played in reverse
                if (CurrentImageIndex < OutroImages.Count - 1)
                {
                    CurrentImageIndex++;
                    ImageSource = OutroImages[OutroImages.Count - 1 - CurrentImageIndex];
                }
                else
                {
                    CurrentImageIndex = 0;
                    AnimationState = AnimationPhase.Running;
                }
            }
            else if (AnimationState == AnimationPhase.Running)
            {
                // With N frames a pass shows frames 1..N-1, then the wrap tick shows frame 0
                // again.
                if (CurrentImageIndex < AnimationImages.Count - 1)
                {
                    // Standard: Next frame
                    CurrentImageIndex++;
                    ImageSource = AnimationImages[CurrentImageIndex];
                }
                else
                {
                    CurrentImageIndex = 0;
                    // Stop takes effect only here, so the current loop pass always finishes before
                    // the outro.
                    if (AnimationStopped)
                    {
                        AnimationState = AnimationPhase.Outro;
                    }
                    else if (AnimationImages.Count > 0)
                    {
                        // Repeat the animation
                        ImageSource = AnimationImages[CurrentImageIndex];
                    }
                }
            }
            else if(AnimationState == AnimationPhase.Outro) {
                // Still playing here
                if (CurrentImageIndex < OutroImages.Count - 1)
                {
                    CurrentImageIndex++;
                    // Entered with index 0, so the outro shows frames 1..Count-1. The tick after
                    // the last frame ends the animation.
                    ImageSource = OutroImages[CurrentImageIndex];
                }
                else
                {
                    AnimationState = AnimationPhase.None;
                    // This is the only place the timer is stopped.
                    Timer?.Stop();
                }
            }
        }

        /// <summary>
        /// Called to stop the looping animation
        /// </summary>
        public void Stop()
        {
            // Only sets a flag. The loop keeps running until its current pass ends.
            AnimationStopped = true;
        }

        /// <summary>
        /// Raises PropertyChanged for the given property
        /// </summary>
        /// <param name="name">Name of the changed property</param>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Event handler of the show, initializes the animation
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Frames are loaded here rather than in the constructor, because the resource
            // properties are set only after construction.
            InitAnimation();
        }

        /// <summary>
        /// Starts the animation: the outro images played in reverse as intro, then the looping
        /// animation until Stop is called.
        /// </summary>
        public void Start()
        {
            // A timer of an earlier start is stopped, and the intro begins again at its first frame.
            Timer?.Stop();
            CurrentImageIndex = 0;
            AnimationStopped = false;
            AnimationState = AnimationPhase.Intro;
            Timer = new System.Windows.Threading.DispatcherTimer();
            // For example, FramesPerSecond = 25 gives 1/25 s = 40 ms per tick.
            Timer.Interval = System.TimeSpan.FromSeconds(1f / FramesPerSecond);
            Timer.Tick += TimerTick;
            Timer.Start();
        }

        // fps elapsed, display the next frame
        private void TimerTick(object sender, System.EventArgs e)
        {
            NextFrame();
        }

        /// <summary>
        /// Loads the series of images of the animation and the outro (optional). In case no
        /// outro series of images was found the outro list stays empty
        /// </summary>
        private void InitAnimation()
        {
            AnimationImages = LoadAnimation(AnimationResource);
            if (!string.IsNullOrEmpty(OutroResource))
            {
                // Without an OutroResource, OutroImages keeps its current contents and is not
                // reloaded.
                OutroImages = LoadAnimation(OutroResource);
            }
        }

        /// <summary>
        /// Loads the series of images until the next frame resource is missing or unreadable
        /// </summary>
        private static List<ImageSource> LoadAnimation(string resourceName)
        {
            List<ImageSource> images = new List<ImageSource>();
            int index = 0;
            while (true)
            {
                // Frames must be numbered contiguously from 0; for example,
                // "VidRsx/Runner_{0}.png" with index 2 gives "VidRsx/Runner_2.png". The first
                // missing number ends the sequence.
                var resource = string.Format(resourceName, index);

                try
                {
                    // Resources are looked up in the entry assembly. A null assembly or a missing
                    // name yields a null stream and ends loading.
                    using (Stream stream = Assembly.GetEntryAssembly()?.GetManifestResourceStream(resource))
                    {
                        if (stream == null)
                        {
                            break;
                        }
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.StreamSource = stream;
                        // We must use the CacheOption OnLoad, since the resource stream is closed
                        // right after loading the image.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        images.Add(bitmap);
                        // Freezing makes the bitmap immutable, so WPF can share it without change
                        // tracking.
                        bitmap.Freeze();
                    }
                }
                catch
                {
                    // Any load or decode failure silently ends the sequence, keeping the frames
                    // read so far.
                    break;
                }
                index++;
            }

            return images;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
