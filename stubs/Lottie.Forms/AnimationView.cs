// Stand-in for the Lottie.Forms package (Com.Airbnb.Xamarin.Forms.Lottie), which is not served
// here and whose renderer needs a phone. It draws nothing: Play runs a timer for the playback
// time, then runs PlaybackFinishedCommand (or starts again when Loop is set); AutoPlay plays once
// the page showing the view appears.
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
            if (_page != null)
            {
                _page.Appearing -= OnPageAppearing;
            }
            _page = null;
            for (Element element = Parent; element != null; element = element.Parent)
            {
                if (element is Page page)
                {
                    _page = page;
                    _page.Appearing += OnPageAppearing;
                    break;
                }
            }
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
