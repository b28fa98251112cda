/*
 * Base for NFC scan pages, driven by the page's Appearing and Disappearing events. On appearing it
 * checks NFC support, availability and enablement, and shows an alert and pops the page for the
 * first one that fails. Otherwise it plays the scan animation, subscribes to the plugin's tag-read
 * and iOS cancel events and starts listening. Subclasses handle tags in OnMessageReceived. Each
 * finished animation run raises AnimationFinishedCommand, and the second one ends the scan with a
 * not-found alert. On disappearing the handlers are removed and listening stops if active.
 */
using System;
using Lottie.Forms;
using EldaNex.Interfaces;
using EldaNex.Services;
using Plugin.NFC;
using Xamarin.Forms;

namespace EldaNex.ViewModels
{
    public abstract class ScanBaseViewModel : BindableObject, INFCReader
    {
        protected Page _page;

        protected AnimationView _animation;
        protected Label _label;

        /// <summary>
        /// Counts finished animation runs from 0, so the animation plays at most twice before the
        /// scan times out.
        /// </summary>
        protected int _animationCounter;

        private bool _isListening;

        private bool _isBusy;

        private string _infoText;

        public bool IsListening
        {
            get { return _isListening; }
            set
            {
                _isListening = value;
                OnPropertyChanged("IsListening");
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        public string InfoText
        {
            get { return _infoText; }
            set
            {
                _infoText = value;
                OnPropertyChanged("InfoText");
            }
        }

        public Command AnimationFinishedCommand
        {
            get
            {
                return new Command(async () =>
                {
                    _animationCounter++;

                    // Example: the first finish makes the counter 1 and replays the animation; the
                    // second makes it 2, stops listening and pops with a not-found alert.
                    if(_animationCounter >= 2)
                    {
                        StopListening();

                        await _page.DisplayAlert("Not found", "No NFC implant found. Please try again.", "Ok");
                        await _page.Navigation.PopAsync();
                    }
                    else
                    {
                        _animation.Play();
                    }
                });
            }
        }

        public ScanBaseViewModel(Page page, AnimationView animation, Label label)
        {
            _animation = animation;
            _animationCounter = 0;

            _label = label;
            InfoText = "";

            _page = page;
            // Subscribing here lets page lifecycle drive scanning: each appearing subscribes to
            // the NFC events again, and each disappearing removes them.
            _page.Appearing += OnPageAppearing;
            _page.Disappearing += OnPageDisappearing;
        }

        async void OnPageAppearing(object sender, EventArgs args)
        {
            NFCStatusCode statusCode = CheckNFC();

            // Any status other than the three failures, READY included, starts the scan.
            switch (statusCode)
            {
                case NFCStatusCode.NOT_SUPPORTED:
                    await _page.DisplayAlert("NFC unsupported", "Your device doesn't support NFC.", "Ok");
                    await _page.Navigation.PopAsync();
                    break;
                case NFCStatusCode.NOT_AVAILABLE:
                    await _page.DisplayAlert("NFC unavailable", "NFC is not available at this moment.", "Ok");
                    await _page.Navigation.PopAsync();
                    break;
                case NFCStatusCode.NOT_ENABLED:
                    await _page.DisplayAlert("NFC disabled", "Please, turn on NFC.", "Ok");
                    await _page.Navigation.PopAsync();
                    break;
                default:

                    // Play scan animation
                    _animation.Play();

                    // Start listening
                    SubscribeEvents();
                    StartListening();
                    break;
            }
        }

        void OnPageDisappearing(object sender, EventArgs args)
        {
            // Removing a handler that was never added has no effect on a .NET event, so this is
            // fine even when OnPageAppearing returned before subscribing.
            CrossNFC.Current.OnMessageReceived -= OnMessageReceived;
            CrossNFC.Current.OniOSReadingSessionCancelled -= OniOSReadingSessionCancelled;
            if (IsListening)
            {
                StopListening();
            }
        }

        // NFC Methods
        void SubscribeEvents()
        {
            CrossNFC.Current.OnMessageReceived += OnMessageReceived;
            // The cancel event is subscribed only on iOS; when a reading session there is
            // cancelled, OniOSReadingSessionCancelled stops listening and pops the page.
            if (Device.RuntimePlatform == Device.iOS) CrossNFC.Current.OniOSReadingSessionCancelled += OniOSReadingSessionCancelled;
        }

        /// <summary>
        /// Tests support, then availability, then enablement, so only the first failing condition
        /// is reported; READY comes back only when all three pass.
        /// </summary>
        NFCStatusCode CheckNFC()
        {
            // Check NFC
            if (!CrossNFC.IsSupported)
            {
                return NFCStatusCode.NOT_SUPPORTED;
            }
            if (!CrossNFC.Current.IsAvailable)
            {
                return NFCStatusCode.NOT_AVAILABLE;
            }
            if (!CrossNFC.Current.IsEnabled)
            {
                return NFCStatusCode.NOT_ENABLED;
            }

            return NFCStatusCode.READY;
        }

        public abstract void OnMessageReceived(Plugin.NFC.ITagInfo tagInfo);

        /// <summary>
        /// Empty members that fill out INFCReader; only OnMessageReceived does work.
        /// </summary>
        public void OnTagDiscovered(Plugin.NFC.ITagInfo tagInfo, bool format)
        {
        }

        public void OnTagConnected(object sender, EventArgs e)
        {
        }

        public void OnTagDisconnected(object sender, EventArgs e)
        {
        }

        public void StartListening()
        {
            try
            {
                CrossNFC.Current.StartListening();
                // IsListening becomes true only after StartListening returns without throwing, so
                // after a failed start it stays false and OnPageDisappearing skips StopListening.
                IsListening = true;
            }
            catch (Exception)
            {
                _page.DisplayAlert("Error", "Something went wrong trying to start scanning tags.", "Ok");
            }
        }

        public void StopListening()
        {
            CrossNFC.Current.StopListening();
            IsListening = false;
        }

        public async void OniOSReadingSessionCancelled(object sender, EventArgs e)
        {
            StopListening();

            // Return to previous page
            await _page.Navigation.PopAsync();
        }

        /// <summary>
        /// Result of CheckNFC; OnPageAppearing handles the three failure values and treats any
        /// other value as ready.
        /// </summary>
        protected enum NFCStatusCode
        {
            NOT_SUPPORTED,
            NOT_AVAILABLE,
            NOT_ENABLED,
            READY,
            UNKNOWN
        }
    }
}
