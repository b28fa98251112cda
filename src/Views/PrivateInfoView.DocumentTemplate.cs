/*
 * Builds the data template for the page's list of result documents, one grid row per item. Each
 * row binds its item's FileName and DateString to two labels. Tapping the file name sends the
 * row's item to LoadDocumentCommand, which is taken from the list layout's binding context rather
 * than from the item.
 */
using EldaNex.Models;
using EldaNex.Services;
using EldaNex.ViewModels;
using System;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    public partial class PrivateInfoView : ContentPage
    {
        /// <summary>
        /// Builds one row per result document: the underlined, tappable file name in the left
        /// column and its date in the right, each half the width. The layout given is the list
        /// the rows go into; its context supplies LoadDocumentCommand.
        /// </summary>
        private DataTemplate CreateOtherResultItemTemplate(StackLayout layout)
        {
            // The factory runs once per item, so each row gets its own grid, labels and tap
            // recognizer.
            return new DataTemplate(() =>
            {
                // The two equal star columns split the row width in half, and the single auto row
                // takes the height of the taller label.
                var otherResultItem = new Grid
                {
                    StyleId = "otherResultItem",
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto }
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = GridLength.Star }
                    }
                };

                var fileNameSpan = new Span
                {
                    TextColor = GetNormalTextColor(),
                    TextDecorations = TextDecorations.Underline
                };
                fileNameSpan.SetBinding(Span.TextProperty, "FileName");

                var loadDocumentTap = new TapGestureRecognizer();
                // The recognizer takes the list layout's context instead of the row item's, so the
                // command path on the next line resolves against the page-level context.
                loadDocumentTap.SetBinding(BindingContextProperty, new Binding("BindingContext", source: layout));
                loadDocumentTap.SetBinding(TapGestureRecognizer.CommandProperty, "LoadDocumentCommand");
                // The parameter is the row grid's binding context, which is the item shown in this
                // row, so the command receives the tapped document.
                loadDocumentTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("BindingContext", source: otherResultItem));
                // The recognizer is attached to the span alone, so only the file name text
                // responds to taps, not the date.
                fileNameSpan.GestureRecognizers.Add(loadDocumentTap);

                var fileNameText = new FormattedString();
                fileNameText.Spans.Add(fileNameSpan);

                var fileNameLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.Fill,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FormattedText = fileNameText
                };
                Grid.SetRow(fileNameLabel, 0);
                Grid.SetColumn(fileNameLabel, 0);
                otherResultItem.Children.Add(fileNameLabel);

                var dateLabel = new Label
                {
                    TextColor = GetNormalTextColor(),
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.Fill,
                    HorizontalTextAlignment = TextAlignment.Start
                };
                dateLabel.SetBinding(Label.TextProperty, "DateString");
                Grid.SetRow(dateLabel, 0);
                Grid.SetColumn(dateLabel, 1);
                otherResultItem.Children.Add(dateLabel);

                return otherResultItem;
            });
        }

        private Color GetNormalTextColor()
        {
            // Page-level resources take precedence; the cast throws if the stored value is not a
            // Color.
            if (Resources != null && Resources.TryGetValue("NormalTextColor", out var value))
            {
                return (Color)value;
            }
            // The application dictionary's indexer throws if the key is missing there too.
            return (Color)Application.Current.Resources["NormalTextColor"];
        }
    }
}
