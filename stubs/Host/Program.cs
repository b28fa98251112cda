// Stands in for the phone (the app's host), which cannot run here: a console shell a person uses
// instead of the phone's screen. It starts the app on a Phone, prints the screen whenever it
// changes (once the app's work has settled), and reads what the person does from standard input:
//
//   dotnet run --project stubs/Host -- http://127.0.0.1:5080/      (or set ELDANEX_API)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lottie.Forms;
using Plugin.FilePicker;
using Xamarin.Forms;

namespace EldaNex.Host
{
    /// <summary>
    /// Main takes the service address from the first non-blank argument or the environment, and
    /// gives exit code 2 unless it is an absolute http or https address. It adds a trailing slash
    /// and hands the address to the app's services before starting a Phone. The Shell loop polls
    /// Input, whose background thread queues typed lines, every 200 ms. Between lines it settles
    /// the app briefly and reprints the screen only when its text changed. Each command is settled
    /// for up to 60 seconds before the screen is shown. The screen is rendered from an open alert
    /// or action sheet first, then an open file picker, else the phone's description.
    /// </summary>
    public static class Program
    {
        private const string Help = @"Commands:
  N              tap control N (a button, link, row, toolbar item, animation), or toggle a switch/check box
  N TEXT         type TEXT into entry N, set date N (yyyy-MM-dd), or choose TEXT (or its number) in picker N
  back           the phone's back button
  nfc 04-A1-B2   an NFC tag with this identifier touches the phone (hex bytes; - : or space between)
  pick PATH      answer the open file picker with a file of this machine; 'pick' alone cancels
  yes / no / ok  answer the alert on the screen (or type its button's text)
  wait [S]       wait until the screen changes, S seconds at most (60)
  show           print the screen again;  help;  quit";

        private static readonly TimeSpan SettleLimit = TimeSpan.FromSeconds(60);

        public static int Main(string[] args)
        {
            var address = args.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a))
                ?? Environment.GetEnvironmentVariable("ELDANEX_API");
            if (string.IsNullOrWhiteSpace(address))
            {
                Console.Error.WriteLine("Usage: dotnet run --project stubs/Host -- <web service address>  (or set ELDANEX_API)");
                return 2;
            }
            if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            {
                Console.Error.WriteLine($"Not a web address: {address}");
                return 2;
            }
            address = uri.AbsoluteUri.EndsWith("/") ? uri.AbsoluteUri : uri.AbsoluteUri + "/";
            EldaNex.Services.ApiServices.BaseAddress = address;

            // Long enough to type `nfc …` while a scan page plays; a scan gives up after two plays.
            AnimationView.PlaybackTime = TimeSpan.FromSeconds(15);

            Console.WriteLine($"EldaNex on a stand-in phone; web service {address}");
            Console.WriteLine(Help);
            Console.WriteLine();

            var input = new Input();
            using (var phone = Phone.Start())
            {
                new Shell(phone, input).Run();
            }
            return 0;
        }

        /// <summary>Standard input read on its own thread, so the screen can change while nothing is typed.</summary>
        private sealed class Input
        {
            private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

            public Input()
            {
                var reader = new Thread(() =>
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        _lines.Add(line);
                    }
                    _lines.CompleteAdding();
                }) { IsBackground = true, Name = "Shell input" };
                reader.Start();
            }

            /// <summary>The next line; null at the end of input; false when none came in time.</summary>
            public bool TryRead(TimeSpan wait, out string line)
            {
                line = null;
                if (_lines.IsCompleted)
                {
                    return true;
                }
                try
                {
                    return _lines.TryTake(out line, wait);
                }
                catch (InvalidOperationException)
                {
                    // Completed while waiting: the end of input.
                    return true;
                }
            }
        }

        private sealed class Shell
        {
            private readonly Phone _phone;
            private readonly Input _input;
            private readonly bool _echo = Console.IsInputRedirected;
            private string _shown;

            public Shell(Phone phone, Input input)
            {
                _phone = phone;
                _input = input;
            }

            public void Run()
            {
                Settle();
                Show(force: true);
                while (true)
                {
                    string line;
                    while (!_input.TryRead(TimeSpan.FromMilliseconds(200), out line))
                    {
                        // Nothing typed yet: show what the app did by itself (a timer, a finished call).
                        if (TrySettle())
                        {
                            Show(force: false);
                        }
                    }
                    if (line == null)
                    {
                        Console.WriteLine("(end of input)");
                        return;
                    }
                    if (_echo)
                    {
                        Console.WriteLine("> " + line);
                    }
                    line = line.Trim();
                    if (line == "quit" || line == "exit")
                    {
                        return;
                    }
                    try
                    {
                        Do(line);
                    }
                    catch (Exception error) when (error is InvalidOperationException || error is ArgumentException
                                                  || error is FormatException || error is System.IO.IOException
                                                  || error is UnauthorizedAccessException)
                    {
                        Console.WriteLine("! " + error.Message);
                    }
                    Settle();
                    Show(force: line.Length == 0 || line == "show", same: "(same screen; `show` prints it again)");
                }
            }

            private void Do(string line)
            {
                var word = line.Split(' ')[0].ToLowerInvariant();
                var rest = line.Length > word.Length ? line.Substring(word.Length).Trim() : "";
                var alert = _phone.Alert;
                switch (word)
                {
                    case "":
                    case "show":
                        return;
                    case "help":
                    case "?":
                        Console.WriteLine(Help);
                        return;
                    case "back":
                        _phone.Back();
                        return;
                    case "nfc":
                        _phone.Nfc(ParseIdentifier(rest));
                        return;
                    case "pick":
                        _phone.Pick(rest.Length == 0 ? null : rest.Trim('"'));
                        return;
                    case "wait":
                        Wait(rest);
                        return;
                }
                if (alert != null)
                {
                    AnswerAlert(alert, line);
                    return;
                }
                if (CrossFilePicker.Current.IsWaiting)
                {
                    throw new InvalidOperationException("The file picker is open: pick PATH, or pick to cancel.");
                }
                var match = Regex.Match(line, @"^(\d+)(?:\s+(.*))?$");
                if (!match.Success)
                {
                    throw new InvalidOperationException($"Unknown command \"{line}\" (help lists them).");
                }
                var number = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                var control = _phone.Screen().FirstOrDefault(c => c.Number == number)
                    ?? throw new InvalidOperationException($"No control numbered {number} on the screen.");
                var text = match.Groups[2].Success ? match.Groups[2].Value : null;
                switch (control.Kind)
                {
                    case "entry":
                    case "password":
                    case "editor":
                        if (text == null)
                        {
                            throw new InvalidOperationException($"Type into it with: {number} TEXT");
                        }
                        _phone.Enter(control, text);
                        return;
                    case "date":
                        if (text == null)
                        {
                            throw new InvalidOperationException($"Set it with: {number} yyyy-MM-dd");
                        }
                        _phone.SetDate(control, DateTime.ParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture));
                        return;
                    case "picker":
                        var choices = control.Choices ?? Array.Empty<string>();
                        if (text == null)
                        {
                            throw new InvalidOperationException($"Choose with: {number} CHOICE, one of: "
                                + string.Join("  ", choices.Select((c, i) => $"{i + 1}={c}")));
                        }
                        var choice = choices.FirstOrDefault(c => string.Equals(c, text.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (choice == null && int.TryParse(text.Trim(), out var index) && index >= 1 && index <= choices.Count)
                        {
                            choice = choices[index - 1];
                        }
                        _phone.Choose(control, choice ?? text.Trim());
                        return;
                    default:
                        if (text != null)
                        {
                            throw new InvalidOperationException($"{number} is a {control.Kind}: give its number alone to tap it.");
                        }
                        _phone.Tap(control);
                        return;
                }
            }

            private void AnswerAlert(Alert alert, string line)
            {
                var answer = line.Trim();
                if (alert.IsActionSheet)
                {
                    var buttons = alert.Buttons.Concat(new[] { alert.Accept, alert.Cancel }).Where(b => b != null).ToList();
                    var chosen = buttons.FirstOrDefault(b => string.Equals(b, answer, StringComparison.OrdinalIgnoreCase));
                    if (chosen == null && int.TryParse(answer, out var index) && index >= 1 && index <= buttons.Count)
                    {
                        chosen = buttons[index - 1];
                    }
                    if (chosen == null)
                    {
                        throw new InvalidOperationException("Answer with one of the buttons (its text or number).");
                    }
                    alert.Answer(chosen);
                    return;
                }
                switch (answer.ToLowerInvariant())
                {
                    case "yes":
                    case "y":
                        alert.Answer(true);
                        return;
                    case "no":
                    case "n":
                        alert.Answer(false);
                        return;
                    case "ok":
                        alert.Answer(alert.Accept != null && !string.Equals(alert.Cancel, "ok", StringComparison.OrdinalIgnoreCase));
                        return;
                }
                if (string.Equals(answer, alert.Accept, StringComparison.OrdinalIgnoreCase))
                {
                    alert.Answer(true);
                }
                else if (string.Equals(answer, alert.Cancel, StringComparison.OrdinalIgnoreCase))
                {
                    alert.Answer(false);
                }
                else
                {
                    throw new InvalidOperationException("An alert is showing: answer it first (yes / no / ok).");
                }
            }

            private void Wait(string seconds)
            {
                var limit = TimeSpan.FromSeconds(double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 60);
                var until = DateTime.UtcNow + limit;
                while (DateTime.UtcNow < until)
                {
                    Thread.Sleep(100);
                    if (TrySettle() && Render() != _shown)
                    {
                        return;
                    }
                }
                Console.WriteLine("(no change)");
            }

            private static byte[] ParseIdentifier(string text)
            {
                var parts = Regex.Split(text.Trim(), @"[\s:\-]+").Where(p => p.Length > 0).ToList();
                if (parts.Count == 1 && parts[0].Length > 2)
                {
                    var whole = parts[0];
                    if (whole.Length % 2 != 0)
                    {
                        throw new FormatException("Give the identifier as hex bytes, e.g. nfc 04-A1-B2-C3");
                    }
                    parts = Enumerable.Range(0, whole.Length / 2).Select(i => whole.Substring(i * 2, 2)).ToList();
                }
                if (parts.Count == 0 || parts.Any(p => p.Length > 2 || !Regex.IsMatch(p, "^[0-9A-Fa-f]+$")))
                {
                    throw new FormatException("Give the identifier as hex bytes, e.g. nfc 04-A1-B2-C3");
                }
                return parts.Select(p => byte.Parse(p, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
            }

            private void Settle()
            {
                try
                {
                    _phone.SettleAsync(SettleLimit).GetAwaiter().GetResult();
                }
                catch (TimeoutException error)
                {
                    Console.WriteLine("(the app is still working) " + error.Message);
                }
                catch (InvalidOperationException error)
                {
                    Console.WriteLine("! " + error.Message);
                    Console.WriteLine("  " + error.InnerException?.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
                }
            }

            private bool TrySettle()
            {
                try
                {
                    _phone.SettleAsync(TimeSpan.FromMilliseconds(30)).GetAwaiter().GetResult();
                    return true;
                }
                catch (TimeoutException)
                {
                    return false;
                }
                catch (InvalidOperationException error)
                {
                    Console.WriteLine("! " + error.Message);
                    return false;
                }
            }

            private void Show(bool force, string same = null)
            {
                var screen = Render();
                if (force || screen != _shown)
                {
                    Console.WriteLine();
                    Console.Write(screen);
                    _shown = screen;
                }
                else if (same != null)
                {
                    Console.WriteLine(same);
                }
            }

            private string Render()
            {
                var alert = _phone.Alert;
                if (alert != null)
                {
                    if (alert.IsActionSheet)
                    {
                        var buttons = alert.Buttons.Concat(new[] { alert.Accept, alert.Cancel }).Where(b => b != null);
                        return $"--- {alert.Title}\n" + string.Concat(buttons.Select((b, i) => $"[{i + 1}] {b}\n"))
                            + "Answer with a button's number or text.\n";
                    }
                    var answers = alert.Accept != null
                        ? $"yes = {alert.Accept}, no = {alert.Cancel}"
                        : $"ok = {alert.Cancel}";
                    return $"--- Alert: {alert.Title}\n{alert.Message}\n[{string.Join("] [", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))}]  ({answers})\n";
                }
                if (CrossFilePicker.Current.IsWaiting)
                {
                    return "--- The file picker is open: pick PATH (a file of this machine), or pick to cancel.\n";
                }
                return _phone.Describe();
            }
        }
    }
}
