// Stands in for the phone platform (the app's host), which cannot run here: the phone's alert
// dialog. Page.DisplayAlert (and DisplayActionSheet) reach the platform as a MessagingCenter
// message; the dialog stays until a person answers it.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms.Internals;

namespace EldaNex.Host
{
    /// <summary>An alert on the screen, waiting for an answer.</summary>
    public sealed class Alert
    {
        private readonly Phone _phone;
        private readonly AlertArguments _alert;
        private readonly ActionSheetArguments _sheet;
        private bool _answered;

        internal Alert(Phone phone, AlertArguments alert)
        {
            _phone = phone;
            _alert = alert;
            Title = alert.Title;
            Message = alert.Message;
            Accept = alert.Accept;
            Cancel = alert.Cancel;
            Buttons = Array.Empty<string>();
        }

        internal Alert(Phone phone, ActionSheetArguments sheet)
        {
            _phone = phone;
            _sheet = sheet;
            Title = sheet.Title;
            Accept = sheet.Destruction;
            Cancel = sheet.Cancel;
            Buttons = (sheet.Buttons ?? Enumerable.Empty<string>()).Where(b => b != null).ToList();
        }

        public string Title { get; }

        public string Message { get; }

        /// <summary>The accepting button ("Yes"), or null when the alert has one button.</summary>
        public string Accept { get; }

        /// <summary>The cancelling (or only) button ("No", "Ok").</summary>
        public string Cancel { get; }

        /// <summary>An action sheet's other buttons; empty for an alert.</summary>
        public IReadOnlyList<string> Buttons { get; }

        public bool IsActionSheet => _sheet != null;

        /// <summary>
        /// Presses Accept (true) or Cancel (false). An alert with one button is dismissed either way;
        /// for an action sheet true presses its destruction button, else its first button.
        /// </summary>
        public void Answer(bool accept)
        {
            if (_sheet != null)
            {
                Answer(accept ? Accept ?? Buttons.FirstOrDefault() : Cancel);
                return;
            }
            Close(() => _alert.SetResult(accept && Accept != null));
        }

        /// <summary>Presses the button with this text (an action sheet's, or Accept/Cancel).</summary>
        public void Answer(string button)
        {
            if (_sheet == null)
            {
                if (button != null && button == Accept)
                {
                    Answer(true);
                }
                else if (button != null && button == Cancel)
                {
                    Answer(false);
                }
                else
                {
                    throw new ArgumentException($"The alert has no button \"{button}\".", nameof(button));
                }
                return;
            }
            if (button != null && button != Accept && button != Cancel && !Buttons.Contains(button))
            {
                throw new ArgumentException($"The action sheet has no button \"{button}\".", nameof(button));
            }
            Close(() => _sheet.SetResult(button));
        }

        private void Close(Action answer)
        {
            _phone.RunOnUi(() =>
            {
                if (_answered)
                {
                    throw new InvalidOperationException("This alert has been answered already.");
                }
                _answered = true;
                _phone.RemoveAlert(this);
                answer();
            });
        }

        public override string ToString()
        {
            var buttons = Buttons.Concat(new[] { Accept, Cancel }).Where(b => b != null);
            return $"Alert \"{Title}\": {Message} [{string.Join("] [", buttons)}]";
        }
    }
}
