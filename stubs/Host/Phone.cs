// Stands in for the phone platform (the app's host), which cannot run here. A Phone starts the app
// on the phone's UI thread and does what the platform would: it enables the pages it holds (so
// their alerts show), sends Appearing and Disappearing as pages come and go from the screen, shows
// alerts until they are answered, and lets a person (the shell) or a test look at the screen, tap,
// type, choose, go back, touch an NFC tag to the phone and answer the file picker.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Plugin.FilePicker;
using Plugin.NFC;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace EldaNex.Host
{
    public sealed class Phone : IDisposable
    {
        private static readonly SemaphoreSlim OneAtATime = new SemaphoreSlim(1, 1);
        private static volatile Phone _running;

        private readonly List<Alert> _alerts = new List<Alert>();
        private readonly HashSet<Page> _held = new HashSet<Page>();
        private readonly List<Page> _shown = new List<Page>();
        private readonly List<WeakReference<Page>> _released = new List<WeakReference<Page>>();
        private int _syncScheduled;
        private volatile bool _disposed;

        private Phone()
        {
            Context = new UiContext();
        }

        /// <summary>How long the waits wait when no timeout is given (30 s unless set).</summary>
        public static TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(30);

        internal static Phone Running => _running;

        internal UiContext Context { get; }

        public Application App { get; private set; }

        /// <summary>
        /// What the screen shows: the top modal page, else the main page, and inside a navigation
        /// page its current page.
        /// </summary>
        public Page CurrentPage => RunOnUi(() => VisibleChain().LastOrDefault());

        /// <summary>The alert on the screen now, or null.</summary>
        public Alert Alert
        {
            get
            {
                lock (_alerts)
                {
                    return _alerts.FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Starts the app as a phone does: sets up the platform once per process, then creates the
        /// app (by default <c>new EldaNex.App()</c>) on the phone's UI thread and shows its main page.
        /// One Phone runs at a time: a Start while another runs waits for its Dispose (2 minutes
        /// at most).
        /// </summary>
        public static Phone Start(Func<Application> createApp = null)
        {
            Platform.Init();
            if (UiThread.IsCurrent)
            {
                throw new InvalidOperationException("Start a Phone from outside the phone's UI thread.");
            }
            if (!OneAtATime.Wait(TimeSpan.FromMinutes(2)))
            {
                throw new InvalidOperationException("Another Phone is still running: Dispose it before starting the next.");
            }
            var phone = new Phone();
            _running = phone;
            try
            {
                phone.RunOnUi(() => phone.Launch(createApp ?? (() => new EldaNex.App())));
            }
            catch
            {
                phone.Dispose();
                throw;
            }
            return phone;
        }

        /// <summary>Runs an action on the UI thread.</summary>
        public Task Run(Action action) => Run<object>(() =>
        {
            action();
            return null;
        });

        /// <summary>Runs a function on the UI thread.</summary>
        public Task<T> Run<T>(Func<T> func)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var queued = Context.Enqueue(() =>
            {
                try
                {
                    done.TrySetResult(func());
                }
                catch (Exception error)
                {
                    done.TrySetException(error);
                }
            }, evenAfterClose: true);
            if (!queued)
            {
                done.TrySetException(new ObjectDisposedException(nameof(Phone), "The app has ended."));
            }
            return done.Task;
        }

        /// <summary>Runs asynchronous work on the UI thread; its awaits come back to that thread.</summary>
        public Task Run(Func<Task> func)
        {
            var done = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            var queued = Context.Enqueue(() =>
            {
                Task task;
                try
                {
                    task = func() ?? Task.CompletedTask;
                }
                catch (Exception error)
                {
                    done.TrySetException(error);
                    return;
                }
                task.ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        done.TrySetException(t.Exception.InnerExceptions);
                    }
                    else if (t.IsCanceled)
                    {
                        done.TrySetCanceled();
                    }
                    else
                    {
                        done.TrySetResult(null);
                    }
                }, TaskScheduler.Default);
            }, evenAfterClose: true);
            if (!queued)
            {
                done.TrySetException(new ObjectDisposedException(nameof(Phone), "The app has ended."));
            }
            return done.Task;
        }

        /// <summary>
        /// Waits until the app's work has settled: nothing is queued for the UI thread, and either
        /// no async void operation (the commands' work, with their network calls) is still running,
        /// or what runs waits for a person (an alert is showing, or the file picker is open).
        /// Running timers (animations) do not count. Throws what the app threw meanwhile, and
        /// TimeoutException when it does not settle in time.
        /// </summary>
        public async Task SettleAsync(TimeSpan? timeout = null)
        {
            ThrowIfOnUiThread();
            var limit = timeout ?? DefaultTimeout;
            var deadline = DateTime.UtcNow + limit;
            var calm = 0;
            while (true)
            {
                ThrowIfAppFailed();
                if (IsSettled)
                {
                    // Twice in a row a few milliseconds apart, so that work handed back from
                    // another thread in between is seen.
                    if (++calm >= 2)
                    {
                        return;
                    }
                }
                else
                {
                    calm = 0;
                }
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException($"The app did not settle within {limit.TotalSeconds:0.#} s: {State()}");
                }
                await Task.Delay(5).ConfigureAwait(false);
            }
        }

        /// <summary>Waits until the screen shows a TPage, then until the app settles; returns that page.</summary>
        public async Task<TPage> WaitForPageAsync<TPage>(TimeSpan? timeout = null) where TPage : Page
        {
            var limit = timeout ?? DefaultTimeout;
            var deadline = DateTime.UtcNow + limit;
            while (true)
            {
                await WaitUntilAsync(() => VisibleChain().LastOrDefault() is TPage, Left(deadline), typeof(TPage).Name).ConfigureAwait(false);
                await SettleAsync(Left(deadline)).ConfigureAwait(false);
                var page = await Run(() => VisibleChain().LastOrDefault() as TPage).ConfigureAwait(false);
                if (page != null)
                {
                    return page;
                }
            }
        }

        /// <summary>Waits until the condition, evaluated on the UI thread, is true.</summary>
        public Task WaitUntilAsync(Func<bool> condition, TimeSpan? timeout = null) =>
            WaitUntilAsync(condition, timeout ?? DefaultTimeout, "the condition");

        /// <summary>Waits until an alert shows, and returns it.</summary>
        public async Task<Alert> WaitForAlertAsync(TimeSpan? timeout = null)
        {
            ThrowIfOnUiThread();
            var limit = timeout ?? DefaultTimeout;
            var deadline = DateTime.UtcNow + limit;
            while (true)
            {
                ThrowIfAppFailed();
                var alert = Alert;
                if (alert != null)
                {
                    return alert;
                }
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException($"No alert showed within {limit.TotalSeconds:0.#} s: {State()}\n{SafeDescribe()}");
                }
                await Task.Delay(10).ConfigureAwait(false);
            }
        }

        /// <summary>The current page's visible controls in order.</summary>
        public IReadOnlyList<Control> Screen() => RunOnUi(() => ScreenReader.Read(VisibleChain().LastOrDefault()));

        /// <summary>The current page and its controls as the shell prints them.</summary>
        public string Describe() => RunOnUi(() =>
        {
            var page = VisibleChain().LastOrDefault();
            return ScreenReader.Describe(page, ScreenReader.Read(page));
        });

        /// <summary>
        /// Taps the visible control whose text (or caption) is this: a button, an image button by
        /// its file name, a toolbar item by its text or icon name, a link, a list row, a switch or
        /// check box by its caption. Throws, with the screen's listing, when there is none.
        /// </summary>
        public void Tap(string text) => RunOnUi(() =>
        {
            var controls = ReadForTouch();
            var control = Find(controls, c => c.IsTappable, c => c.Text, text)
                ?? Find(controls, c => c.IsTappable, c => c.Caption, text)
                ?? Find(controls, c => c.IsTappable && c.Kind == "row", c => c.Text, text, rowPart: true);
            if (control == null)
            {
                throw NotOnScreen($"Nothing to tap named \"{text}\"", controls);
            }
            ScreenReader.Tap(control);
        });

        /// <summary>Taps a control from <see cref="Screen"/>.</summary>
        public void Tap(Control control) => RunOnUi(() =>
        {
            ReadForTouch();
            ScreenReader.Tap(control ?? throw new ArgumentNullException(nameof(control)));
        });

        /// <summary>Types the text into the entry or editor with this caption (replacing its text).</summary>
        public void Enter(string caption, string text) => RunOnUi(() =>
        {
            ScreenReader.Type(Captioned(c => c.IsTypable, caption, "entry"), text);
        });

        /// <summary>Types the text into an entry or editor from <see cref="Screen"/>.</summary>
        public void Enter(Control control, string text) => RunOnUi(() =>
        {
            ReadForTouch();
            ScreenReader.Type(control ?? throw new ArgumentNullException(nameof(control)), text);
        });

        /// <summary>Chooses the item with this text in the picker with this caption.</summary>
        public void Choose(string caption, string choice) => RunOnUi(() =>
        {
            ScreenReader.Choose(Captioned(c => c.Kind == "picker", caption, "picker"), choice);
        });

        /// <summary>Chooses the item with this text in a picker from <see cref="Screen"/>.</summary>
        public void Choose(Control control, string choice) => RunOnUi(() =>
        {
            ReadForTouch();
            ScreenReader.Choose(control ?? throw new ArgumentNullException(nameof(control)), choice);
        });

        /// <summary>Sets the date of the date picker with this caption.</summary>
        public void SetDate(string caption, DateTime date) => RunOnUi(() =>
        {
            ScreenReader.SetDate(Captioned(c => c.Kind == "date", caption, "date"), date);
        });

        /// <summary>Sets the date of a date picker from <see cref="Screen"/>.</summary>
        public void SetDate(Control control, DateTime date) => RunOnUi(() =>
        {
            ReadForTouch();
            ScreenReader.SetDate(control ?? throw new ArgumentNullException(nameof(control)), date);
        });

        /// <summary>
        /// The hardware back button: dismisses a showing alert (as its cancel button) or the open
        /// file picker; otherwise the top page decides (OnBackButtonPressed): a navigation page
        /// with more than one page pops, a modal page closes, a main page alone does nothing.
        /// </summary>
        public void Back() => RunOnUi(() =>
        {
            var alert = Alert;
            if (alert != null)
            {
                if (alert.IsActionSheet)
                {
                    alert.Answer(alert.Cancel);
                }
                else
                {
                    alert.Answer(false);
                }
                return;
            }
            if (CrossFilePicker.Current.IsWaiting)
            {
                CrossFilePicker.Current.Answer(null);
                return;
            }
            var modals = App?.NavigationProxy?.ModalStack;
            var top = modals != null && modals.Count > 0 ? modals[modals.Count - 1] : App?.MainPage;
            top?.SendBackButtonPressed();
        });

        /// <summary>An NFC tag with this identifier touches the phone (reaches the app only while it listens).</summary>
        public void Nfc(byte[] identifier) => RunOnUi(() => CrossNFC.Current.Touch(identifier));

        /// <summary>Answers the open file picker with a file of this machine; null cancels.</summary>
        public void Pick(string path) => RunOnUi(() =>
        {
            if (!CrossFilePicker.Current.IsWaiting)
            {
                throw new InvalidOperationException("The file picker is not open.");
            }
            CrossFilePicker.Current.Answer(path);
        });

        /// <summary>
        /// Ends the app: its pages disappear, the NFC reader and file picker forget it, its queued
        /// work and timers stop, and Application.Current is cleared, so the next Start is clean.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            try
            {
                if (UiThread.IsCurrent)
                {
                    Shutdown();
                }
                else if (!Run(Shutdown).Wait(TimeSpan.FromSeconds(10)))
                {
                    Console.Error.WriteLine("Ending the app: the UI thread stayed busy; the app's work is dropped.");
                }
            }
            catch (Exception error) when (!(error is OutOfMemoryException))
            {
                Console.Error.WriteLine("Ending the app: " + error.Message);
            }
            finally
            {
                Context.Close();
                if (_running == this)
                {
                    _running = null;
                }
                OneAtATime.Release();
            }
        }

        // ---- The platform's side ----

        private void Launch(Func<Application> createApp)
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, OnAlert);
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, OnActionSheet);
            var app = createApp() ?? throw new InvalidOperationException("createApp returned no app.");
            Application.Current = app;
            App = app;
            app.PropertyChanged += OnAppChanged;
            app.ModalPushed += OnModalChanged;
            app.ModalPopped += OnModalChanged;
            app.SendStart();
            Sync();
        }

        private void Shutdown()
        {
            for (var i = _shown.Count - 1; i >= 0; i--)
            {
                try
                {
                    _shown[i].SendDisappearing();
                }
                catch (Exception error)
                {
                    // The app is ending anyway; the rest of the clean-up must still happen.
                    Console.Error.WriteLine($"Ending the app: {_shown[i].GetType().Name} threw on Disappearing: {error.Message}");
                }
            }
            _shown.Clear();
            foreach (var page in _held)
            {
                Unwatch(page);
                page.IsPlatformEnabled = false;
            }
            _held.Clear();
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            lock (_alerts)
            {
                _alerts.Clear();
            }
            if (CrossFilePicker.Current.IsWaiting)
            {
                CrossFilePicker.Current.Answer(null);
            }
            // The app's process ends on a phone, and with it what it had handed to the NFC service.
            CrossNFC.Current.StopListening();
            foreach (var field in CrossNFC.Current.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                         .Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
            {
                field.SetValue(CrossNFC.Current, null);
            }
            if (App != null)
            {
                App.PropertyChanged -= OnAppChanged;
                App.ModalPushed -= OnModalChanged;
                App.ModalPopped -= OnModalChanged;
                typeof(Application).GetMethod("CleanUp", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(App, null);
                if (Application.Current == App)
                {
                    Application.ClearCurrent();
                }
            }
        }

        private void OnAppChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage))
            {
                ScheduleSync();
            }
        }

        private void OnModalChanged(object sender, EventArgs e) => ScheduleSync();

        private void OnContainerChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NavigationPage.CurrentPage) || e.PropertyName == nameof(FlyoutPage.Detail))
            {
                ScheduleSync();
            }
        }

        private void OnContainerChildren(object sender, ElementEventArgs e) => ScheduleSync();

        private void OnAlert(Page page, AlertArguments arguments)
        {
            if (!_disposed && _held.Contains(page))
            {
                lock (_alerts)
                {
                    _alerts.Add(new Alert(this, arguments));
                }
            }
        }

        private void OnActionSheet(Page page, ActionSheetArguments arguments)
        {
            if (!_disposed && _held.Contains(page))
            {
                lock (_alerts)
                {
                    _alerts.Add(new Alert(this, arguments));
                }
            }
        }

        internal void RemoveAlert(Alert alert)
        {
            lock (_alerts)
            {
                _alerts.Remove(alert);
            }
        }

        /// <summary>Brings the screen up to date after the app changed pages (on the UI thread, queued like a phone's redraw).</summary>
        private void ScheduleSync()
        {
            if (Interlocked.Exchange(ref _syncScheduled, 1) == 0 && !Context.Enqueue(Sync))
            {
                _syncScheduled = 0;
            }
        }

        /// <summary>
        /// The pages the platform holds (the main page and the modal pages with the pages they
        /// contain) are enabled, so their alerts show; pages it no longer holds are not. The
        /// pages that left the screen get Disappearing, deepest first, then the ones now on it
        /// get Appearing, outermost first (a navigation page passes it to its current page).
        /// </summary>
        private void Sync()
        {
            Interlocked.Exchange(ref _syncScheduled, 0);
            if (_disposed || App == null)
            {
                return;
            }
            var held = new HashSet<Page>();
            Hold(App.MainPage, held);
            foreach (var modal in App.NavigationProxy.ModalStack)
            {
                Hold(modal, held);
            }
            foreach (var page in held)
            {
                if (_held.Add(page))
                {
                    page.IsPlatformEnabled = true;
                    Watch(page);
                }
            }
            var chain = VisibleChain();
            for (var i = _shown.Count - 1; i >= 0; i--)
            {
                if (!chain.Contains(_shown[i]))
                {
                    var leaving = _shown[i];
                    _shown.RemoveAt(i);
                    leaving.SendDisappearing();
                }
            }
            foreach (var page in chain)
            {
                if (!_shown.Contains(page))
                {
                    _shown.Add(page);
                    page.SendAppearing();
                }
            }
            foreach (var page in _held.Where(p => !held.Contains(p)).ToList())
            {
                _held.Remove(page);
                Unwatch(page);
                page.IsPlatformEnabled = false;
                lock (_released)
                {
                    _released.RemoveAll(r => !r.TryGetTarget(out _));
                    _released.Add(new WeakReference<Page>(page));
                }
            }
        }

        private static void Hold(Page page, HashSet<Page> held)
        {
            if (page == null || !held.Add(page))
            {
                return;
            }
            foreach (var child in ((IElementController)page).LogicalChildren.OfType<Page>())
            {
                Hold(child, held);
            }
        }

        private void Watch(Page page)
        {
            if (page is IPageContainer<Page> || page is FlyoutPage)
            {
                page.PropertyChanged += OnContainerChanged;
                page.ChildAdded += OnContainerChildren;
                page.ChildRemoved += OnContainerChildren;
            }
        }

        private void Unwatch(Page page)
        {
            page.PropertyChanged -= OnContainerChanged;
            page.ChildAdded -= OnContainerChildren;
            page.ChildRemoved -= OnContainerChildren;
        }

        /// <summary>From the top modal page (else the main page) down through current pages.</summary>
        private List<Page> VisibleChain()
        {
            var chain = new List<Page>();
            var modals = App?.NavigationProxy?.ModalStack;
            var page = modals != null && modals.Count > 0 ? modals[modals.Count - 1] : App?.MainPage;
            while (page != null && !chain.Contains(page))
            {
                chain.Add(page);
                page = page is IPageContainer<Page> container ? container.CurrentPage
                    : page is FlyoutPage flyout ? flyout.Detail
                    : null;
            }
            return chain;
        }

        // ---- Helpers ----

        private bool IsSettled =>
            Context.Pending == 0
            && (Context.Operations <= 0 || Alert != null || CrossFilePicker.Current.IsWaiting);

        private async Task WaitUntilAsync(Func<bool> condition, TimeSpan limit, string what)
        {
            ThrowIfOnUiThread();
            var deadline = DateTime.UtcNow + limit;
            while (true)
            {
                ThrowIfAppFailed();
                if (await Run(condition).ConfigureAwait(false))
                {
                    return;
                }
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException($"Waited {limit.TotalSeconds:0.#} s for {what}: {State()}\n{SafeDescribe()}");
                }
                await Task.Delay(10).ConfigureAwait(false);
            }
        }

        private static TimeSpan Left(DateTime deadline)
        {
            var left = deadline - DateTime.UtcNow;
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }

        /// <summary>Runs on the UI thread and waits for it; inline when already there.</summary>
        internal void RunOnUi(Action action)
        {
            if (UiThread.IsCurrent)
            {
                action();
            }
            else
            {
                Run(action).GetAwaiter().GetResult();
            }
        }

        internal T RunOnUi<T>(Func<T> func) => UiThread.IsCurrent ? func() : Run(func).GetAwaiter().GetResult();

        /// <summary>The screen for a finger: refused while an alert or the file picker covers it.</summary>
        private List<Control> ReadForTouch()
        {
            var alert = Alert;
            if (alert != null)
            {
                throw new InvalidOperationException($"An alert covers the screen; answer it first. {alert}");
            }
            if (CrossFilePicker.Current.IsWaiting)
            {
                throw new InvalidOperationException("The file picker covers the screen; answer it first (Pick).");
            }
            return ScreenReader.Read(VisibleChain().LastOrDefault());
        }

        private static Control Find(IReadOnlyList<Control> controls, Func<Control, bool> kind, Func<Control, string> name,
            string wanted, bool rowPart = false)
        {
            foreach (var loose in new[] { false, true })
            {
                foreach (var control in controls.Where(kind))
                {
                    var names = rowPart ? (name(control) ?? "").Split(new[] { " | " }, StringSplitOptions.None) : new[] { name(control) };
                    if (names.Any(n => ScreenReader.Same(n, wanted, loose)))
                    {
                        return control;
                    }
                }
            }
            return null;
        }

        /// <summary>The control of this kind with this caption on the screen; throws with the screen listing if none.</summary>
        private Control Captioned(Func<Control, bool> kind, string caption, string what)
        {
            var controls = ReadForTouch();
            return Find(controls, kind, c => c.Caption, caption) ?? throw NotOnScreen($"No {what} captioned \"{caption}\"", controls);
        }

        private Exception NotOnScreen(string what, IReadOnlyList<Control> controls)
        {
            var page = VisibleChain().LastOrDefault();
            return new InvalidOperationException($"{what} on the screen.\n{ScreenReader.Describe(page, controls)}");
        }

        private void ThrowIfAppFailed()
        {
            if (Context.TryTakeError(out var error))
            {
                throw new InvalidOperationException($"The app threw {error.GetType().Name}: {error.Message}", error);
            }
        }

        private static void ThrowIfOnUiThread()
        {
            if (UiThread.IsCurrent)
            {
                throw new InvalidOperationException("Wait from outside the phone's UI thread: it is what does the work.");
            }
        }

        private string SafeDescribe()
        {
            var text = Run(() =>
            {
                var page = VisibleChain().LastOrDefault();
                return ScreenReader.Describe(page, ScreenReader.Read(page));
            });
            return text.Wait(TimeSpan.FromSeconds(1)) ? text.Result : "(the UI thread is busy)";
        }

        private string State()
        {
            var page = Run(() => VisibleChain().LastOrDefault()?.GetType().Name);
            var pageName = page.Wait(TimeSpan.FromSeconds(1)) ? page.Result ?? "(no page)" : "(the UI thread is busy)";
            var alert = Alert;
            return $"page {pageName}, {Context.Pending} queued for the UI thread, {Context.Operations} async operation(s) running, "
                + $"{Context.RunningTimers} timer(s), alert: {(alert == null ? "none" : alert.ToString())}, "
                + $"file picker: {(CrossFilePicker.Current.IsWaiting ? "open" : "closed")}{Stranded()}";
        }

        /// <summary>
        /// Pages the phone no longer holds whose alerts wait (as on a phone, they never show): the
        /// usual reason why an operation never ends.
        /// </summary>
        private string Stranded()
        {
            var pending = typeof(Page).GetField("_pendingActions", BindingFlags.Instance | BindingFlags.NonPublic);
            var names = new List<string>();
            lock (_released)
            {
                foreach (var reference in _released)
                {
                    if (reference.TryGetTarget(out var page) && pending?.GetValue(page) is System.Collections.ICollection actions
                        && actions.Count > 0)
                    {
                        names.Add(page.GetType().Name);
                    }
                }
            }
            return names.Count == 0 ? ""
                : $"; an alert waits on a page no longer on the screen, which a phone never shows: {string.Join(", ", names)}";
        }
    }
}
