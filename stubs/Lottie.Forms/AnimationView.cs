// Stand-in for the Lottie.Forms package (Com.Airbnb.Xamarin.Forms.Lottie), which is not served
// here and whose renderer needs a phone. It draws nothing: Play runs a timer for the playback
// time, then runs PlaybackFinishedCommand (or starts again when Loop is set); AutoPlay plays once
// the page showing the view appears, and playback stops when that page disappears.
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace Lottie.Forms
{
    public class AnimationView : View
    {
        public static readonly BindableProperty AnimationProperty =
            BindableProperty.Create(nameof(Animation), typeof(object), typeof(AnimationView));

        public static readonly BindableProperty LoopProperty =
            BindableProperty.Create(nameof(Loop), typeof(bool), typeof(AnimationView), false);

        public static readonly BindableProperty AutoPlayProperty =
            BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(AnimationView), true);

        public static readonly BindableProperty PlaybackFinishedCommandProperty =
            BindableProperty.Create(nameof(PlaybackFinishedCommand), typeof(ICommand), typeof(AnimationView));

        public static readonly BindableProperty ClickedCommandProperty =
            BindableProperty.Create(nameof(ClickedCommand), typeof(ICommand), typeof(AnimationView));

        /// <summary>How long one play lasts; the host sets it.</summary>
        public static TimeSpan PlaybackTime { get; set; } = TimeSpan.FromSeconds(3);

        private int _playback;
        private Page _page;

        public object Animation
        {
            get => GetValue(AnimationProperty);
            set => SetValue(AnimationProperty, value);
        }

        public bool Loop
        {
            get => (bool)GetValue(LoopProperty);
            set => SetValue(LoopProperty, value);
        }

        public bool AutoPlay
        {
            get => (bool)GetValue(AutoPlayProperty);
            set => SetValue(AutoPlayProperty, value);
        }

        public ICommand PlaybackFinishedCommand
        {
            get => (ICommand)GetValue(PlaybackFinishedCommandProperty);
            set => SetValue(PlaybackFinishedCommandProperty, value);
        }

        public ICommand ClickedCommand
        {
            get => (ICommand)GetValue(ClickedCommandProperty);
            set => SetValue(ClickedCommandProperty, value);
        }

        public bool IsPlaying { get; private set; }

        public void Play()
        {
            FindPage();
            var playback = ++_playback;
            IsPlaying = true;
            Device.StartTimer(PlaybackTime, () =>
            {
                if (playback != _playback)
                {
                    return false;
                }
                if (Loop)
                {
                    return true;
                }
                IsPlaying = false;
                PlaybackFinishedCommand?.Execute(null);
                return false;
            });
        }

        public void Pause()
        {
            _playback++;
            IsPlaying = false;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            FindPage();
        }

        /// <summary>Follows the page that shows the view; a view inside a layout finds it only
        /// once the layout has a parent, so playing looks again.</summary>
        private void FindPage()
        {
            Element element = Parent;
            while (element != null && !(element is Page))
            {
                element = element.Parent;
            }
            if (element == _page)
            {
                return;
            }
            if (_page != null)
            {
                _page.Appearing -= OnPageAppearing;
                _page.Disappearing -= OnPageDisappearing;
            }
            _page = (Page)element;
            if (_page != null)
            {
                _page.Appearing += OnPageAppearing;
                _page.Disappearing += OnPageDisappearing;
            }
        }

        private void OnPageDisappearing(object sender, EventArgs e)
        {
            Pause();
        }

        private void OnPageAppearing(object sender, EventArgs e)
        {
            if (AutoPlay)
            {
                Play();
            }
        }
    }
}
