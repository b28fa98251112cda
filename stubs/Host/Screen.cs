// Stands in for the phone platform (the app's host), which cannot run here: what the phone's screen
// shows of a page. It reads the page's visual tree (hidden elements and their children left out)
// into a list of controls in order, numbering the ones a person can tap, type into or choose from,
// and does what a finger would do to each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lottie.Forms;
using Xamarin.Forms;

namespace EldaNex.Host
{
    /// <summary>One thing the screen shows.</summary>
    public sealed class Control
    {
        /// <summary>1, 2, … for what can be tapped, typed into or chosen; 0 for what is only read.</summary>
        public int Number { get; internal set; }

        /// <summary>
        /// label, entry, password, editor, button, imagebutton, toolbar, picker, date, switch,
        /// checkbox, link (a tappable label or span), row (another tappable view), animation, busy.
        /// </summary>
        public string Kind { get; internal set; }

        /// <summary>What names an input: Placeholder/Title or the label beside it.</summary>
        public string Caption { get; internal set; }

        /// <summary>
        /// Its text: a label's or button's text, an image button's file name, an entry's text, the
        /// chosen item, the date as yyyy-MM-dd, on/off for a switch or check box.
        /// </summary>
        public string Text { get; internal set; }

        public Element Element { get; internal set; }

        /// <summary>For a link, the span that carries the tap (Element is then its label).</summary>
        internal Span Span { get; set; }

        public bool IsEnabled { get; internal set; } = true;

        /// <summary>A picker's choices (null for others).</summary>
        public IReadOnlyList<string> Choices { get; internal set; }

        /// <summary>Whether a person can do something with it (then it has a Number).</summary>
        internal bool Interactive { get; set; }

        internal bool IsTappable => Interactive && (Kind == "button" || Kind == "imagebutton" || Kind == "toolbar"
            || Kind == "link" || Kind == "row" || Kind == "animation" || Kind == "switch" || Kind == "checkbox");

        internal bool IsTypable => Kind == "entry" || Kind == "password" || Kind == "editor";

        /// <summary>One line as a person sees it; a password shows as ****.</summary>
        public override string ToString()
        {
            var line = new StringBuilder();
            line.Append(Number > 0 ? $"[{Number}] " : "    ");
            line.Append(Kind);
            if (!string.IsNullOrEmpty(Caption))
            {
                line.Append(" \"").Append(Caption).Append('"');
            }
            var text = Kind == "password" ? (string.IsNullOrEmpty(Text) ? "" : "****") : Text;
            if (Kind == "picker" && Choices != null)
            {
                line.Append(": ").Append(string.IsNullOrEmpty(text) ? "(none)" : text);
                line.Append("  {").Append(string.Join(" | ", Choices)).Append('}');
            }
            else if (text != null)
            {
                line.Append(": ").Append(text);
            }
            if (Element is AnimationView animation && animation.IsPlaying)
            {
                line.Append("  (playing)");
            }
            if (!IsEnabled)
            {
                line.Append("  (disabled)");
            }
            return line.ToString();
        }
    }

    internal static class ScreenReader
    {
        public static List<Control> Read(Page page)
        {
            var controls = new List<Control>();
            if (page == null)
            {
                return controls;
            }
            foreach (var item in page.ToolbarItems)
            {
                // Named by its text, else its icon's file name; with both, the icon is its caption.
                var icon = FileName(item.IconImageSource);
                var hasText = !string.IsNullOrEmpty(item.Text);
                controls.Add(new Control
                {
                    Kind = "toolbar",
                    Text = hasText ? item.Text : icon,
                    Caption = hasText ? icon : null,
                    Element = item,
                    IsEnabled = item.IsEnabled,
                    Interactive = true,
                });
            }
            var reader = new Walker(controls);
            reader.Walk(page, inRow: false);
            var number = 0;
            foreach (var control in controls)
            {
                if (control.Interactive)
                {
                    control.Number = ++number;
                }
            }
            return controls;
        }

        public static string Describe(Page page, IReadOnlyList<Control> controls)
        {
            var text = new StringBuilder();
            text.Append("=== ").Append(page?.GetType().Name ?? "(no page)");
            if (!string.IsNullOrEmpty(page?.Title))
            {
                text.Append(" \"").Append(page.Title).Append('"');
            }
            text.AppendLine(" ===");
            foreach (var control in controls)
            {
                text.AppendLine(control.ToString());
            }
            return text.ToString();
        }

        public static string LabelText(Label label)
        {
            if (label.FormattedText != null && label.FormattedText.Spans.Count > 0)
            {
                return string.Concat(label.FormattedText.Spans.Select(s => s.Text));
            }
            return label.Text;
        }

        public static string FileName(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file: return file.File;
                case UriImageSource uri: return uri.Uri?.ToString();
                case null: return null;
                default: return source.GetType().Name;
            }
        }

        private static bool HasTap(IGestureRecognizers element) =>
            element.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        private sealed class Walker
        {
            private readonly List<Control> _controls;
            private string _lastLabel;

            public Walker(List<Control> controls)
            {
                _controls = controls;
            }

            public void Walk(Element element, bool inRow)
            {
                if (element is VisualElement visual && !visual.IsVisible)
                {
                    return;
                }
                switch (element)
                {
                    case Label label:
                        AddLabel(label, inRow);
                        return;
                    case Entry entry:
                        Add(entry.IsPassword ? "password" : "entry", Caption(entry, entry.Placeholder), entry.Text ?? "", entry);
                        return;
                    case Editor editor:
                        Add("editor", Caption(editor, editor.Placeholder), editor.Text ?? "", editor);
                        return;
                    case Button button:
                        Add("button", null, button.Text ?? "", button);
                        return;
                    case ImageButton imageButton:
                        Add("imagebutton", null, FileName(imageButton.Source), imageButton);
                        return;
                    case Picker picker:
                        var choice = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count
                            ? picker.Items[picker.SelectedIndex] : "";
                        Add("picker", Caption(picker, picker.Title), choice, picker).Choices = picker.Items.ToList();
                        return;
                    case DatePicker date:
                        Add("date", Caption(date, null), date.Date.ToString("yyyy-MM-dd"), date);
                        return;
                    case Switch toggle:
                        Add("switch", SideCaption(toggle), toggle.IsToggled ? "on" : "off", toggle);
                        return;
                    case CheckBox check:
                        Add("checkbox", SideCaption(check), check.IsChecked ? "on" : "off", check);
                        return;
                    case AnimationView animation:
                        Add("animation", null, animation.Animation?.ToString() ?? "", animation)
                            .Interactive = animation.ClickedCommand != null;
                        return;
                    case ActivityIndicator busy:
                        if (busy.IsRunning)
                        {
                            Add("busy", null, "working…", busy);
                        }
                        return;
                }
                if (element is View view && HasTap(view))
                {
                    Add("row", null, RowText(view), view);
                    inRow = true;
                }
                foreach (var child in ((IElementController)element).LogicalChildren)
                {
                    Walk(child, inRow);
                }
            }

            private Control Add(string kind, string caption, string text, Element element)
            {
                var control = new Control
                {
                    Kind = kind,
                    Caption = caption,
                    Text = text,
                    Element = element,
                    IsEnabled = !(element is VisualElement visual) || visual.IsEnabled,
                    Interactive = kind != "label" && kind != "busy",
                };
                _controls.Add(control);
                return control;
            }

            private void AddLabel(Label label, bool inRow)
            {
                var text = LabelText(label);
                var links = label.FormattedText?.Spans.Where(s => HasTap(s)).ToList() ?? new List<Span>();
                if (HasTap(label))
                {
                    Add("link", null, text ?? "", label);
                }
                else if (!inRow && !string.IsNullOrEmpty(text) && !(links.Count == 1 && label.FormattedText.Spans.Count == 1))
                {
                    // (A label that is one tappable span is just that link.)
                    Add("label", null, text, label);
                }
                foreach (var span in links)
                {
                    Add("link", null, span.Text ?? "", label).Span = span;
                }
                if (!string.IsNullOrEmpty(text))
                {
                    _lastLabel = text;
                }
            }

            private string Caption(View view, string own) =>
                !string.IsNullOrEmpty(own) ? own : _lastLabel;

            // A switch or check box is named by the label just before it in its layout, else just
            // after it, else the nearest label before it.
            private string SideCaption(View view)
            {
                if (view.Parent is Layout<View> layout)
                {
                    var index = layout.Children.IndexOf(view);
                    if (index > 0 && layout.Children[index - 1] is Label before && before.IsVisible)
                    {
                        return LabelText(before);
                    }
                    if (index >= 0 && index + 1 < layout.Children.Count && layout.Children[index + 1] is Label after && after.IsVisible)
                    {
                        return LabelText(after);
                    }
                }
                return _lastLabel;
            }

            private static string RowText(View view)
            {
                var parts = new List<string>();
                Collect(view, parts);
                return string.Join(" | ", parts);
            }

            private static void Collect(Element element, List<string> parts)
            {
                if (element is VisualElement visual && !visual.IsVisible)
                {
                    return;
                }
                switch (element)
                {
                    case Label label:
                        var text = LabelText(label);
                        if (!string.IsNullOrEmpty(text))
                        {
                            parts.Add(text);
                        }
                        return;
                    case Image image:
                        var file = FileName(image.Source);
                        if (!string.IsNullOrEmpty(file))
                        {
                            parts.Add(file);
                        }
                        return;
                }
                foreach (var child in ((IElementController)element).LogicalChildren)
                {
                    Collect(child, parts);
                }
            }
        }

        /// <summary>What a finger does to a control. Runs on the UI thread.</summary>
        public static void Tap(Control control)
        {
            // A disabled control makes this throw here, whereas on a phone a tap on a disabled
            // Xamarin.Forms button or switch is simply ignored and nothing happens.
            if (!control.IsEnabled)
            {
                throw new InvalidOperationException($"{Name(control)} is disabled.");
            }
            switch (control.Element)
            {
                case Button button when control.Kind == "button":
                    button.SendPressed();
                    button.SendReleased();
                    button.SendClicked();
                    break;
                case ImageButton imageButton when control.Kind == "imagebutton":
                    imageButton.SendPressed();
                    imageButton.SendReleased();
                    imageButton.SendClicked();
                    break;
                case ToolbarItem item:
                    ((IMenuItemController)item).Activate();
                    break;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    break;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    break;
                case AnimationView animation when control.Kind == "animation":
                    var command = animation.ClickedCommand;
                    if (command != null && command.CanExecute(null))
                    {
                        command.Execute(null);
                    }
                    break;
                case Label label when control.Span != null:
                    foreach (var tap in control.Span.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    {
                        tap.SendTapped(label);
                    }
                    break;
                case View view when control.Kind == "link" || control.Kind == "row":
                    foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    {
                        tap.SendTapped(view);
                    }
                    break;
                default:
                    throw new InvalidOperationException($"{Name(control)} cannot be tapped.");
            }
        }

        public static void Type(Control control, string text)
        {
            if (!control.IsEnabled)
            {
                throw new InvalidOperationException($"{Name(control)} is disabled.");
            }
            switch (control.Element)
            {
                case Entry entry when !entry.IsReadOnly:
                    entry.Text = text;
                    break;
                case Editor editor when !editor.IsReadOnly:
                    editor.Text = text;
                    break;
                default:
                    throw new InvalidOperationException($"{Name(control)} takes no typing.");
            }
        }

        public static void Choose(Control control, string choice)
        {
            if (!(control.Element is Picker picker))
            {
                throw new InvalidOperationException($"{Name(control)} is not a picker.");
            }
            if (!control.IsEnabled)
            {
                throw new InvalidOperationException($"{Name(control)} is disabled.");
            }
            var index = picker.Items.IndexOf(choice);
            if (index < 0)
            {
                index = picker.Items.ToList().FindIndex(i => string.Equals(i, choice, StringComparison.OrdinalIgnoreCase));
            }
            if (index < 0)
            {
                throw new ArgumentException(
                    $"{Name(control)} has no choice \"{choice}\"; it offers: {string.Join(" | ", picker.Items)}", nameof(choice));
            }
            picker.SelectedIndex = index;
        }

        public static void SetDate(Control control, DateTime date)
        {
            if (!(control.Element is DatePicker picker))
            {
                throw new InvalidOperationException($"{Name(control)} is not a date picker.");
            }
            if (!control.IsEnabled)
            {
                throw new InvalidOperationException($"{Name(control)} is disabled.");
            }
            picker.Date = date.Date;
        }

        private static string Name(Control control) =>
            $"The {control.Kind} \"{control.Caption ?? control.Text}\"";

        /// <summary>Ordinal first, then ignoring case, spaces and a closing colon.</summary>
        public static bool Same(string shown, string asked, bool loose) =>
            shown != null && asked != null && (loose
                ? string.Equals(Loose(shown), Loose(asked), StringComparison.OrdinalIgnoreCase)
                : shown == asked);

        private static string Loose(string text) => text.Trim().TrimEnd(':', '*').Trim();
    }
}
