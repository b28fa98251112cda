/*
 * Builds the row template for the page's medical scan list in code. Each row is a two-column grid:
 * an underlined, tappable file name on the left and a date string on the right. Tapping the name
 * runs LoadDocumentCommand on the list layout's binding context and passes the row's own item.
 * Colors are looked up by key.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
	public partial class PrivateInfoView : ContentPage
	{
		private DataTemplate CreateMedicalScanItemTemplate ()
		{
			return new DataTemplate (() =>
			{
				var medicalScanItem = new Grid
				{
					StyleId = "medicalScanItem",
					RowDefinitions =
					{
						new RowDefinition { Height = GridLength.Auto }
					},
					ColumnDefinitions =
					{
						new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) },
						new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) }
					}
				};

				var fileNameSpan = new Span
				{
					TextColor = GetResourceColor ("NormalTextColor"),
					TextDecorations = TextDecorations.Underline
				};
				fileNameSpan.SetBinding (Span.TextProperty, "FileName");

				var loadDocumentTap = new TapGestureRecognizer ();
				// The recognizer's context is set to medicalScansLayout's context, so the command
				// is found on the list's model rather than on each scan item.
				loadDocumentTap.SetBinding (BindableObject.BindingContextProperty, new Binding ("BindingContext", source: medicalScansLayout));
				loadDocumentTap.SetBinding (TapGestureRecognizer.CommandProperty, "LoadDocumentCommand");
				// The parameter is the row grid's binding context, which is the scan item that the
				// row displays.
				loadDocumentTap.SetBinding (TapGestureRecognizer.CommandParameterProperty, new Binding ("BindingContext", source: medicalScanItem));
				fileNameSpan.GestureRecognizers.Add (loadDocumentTap);

				var formattedFileName = new FormattedString ();
				formattedFileName.Spans.Add (fileNameSpan);

				var fileNameLabel = new Label
				{
					VerticalOptions = LayoutOptions.Start,
					HorizontalOptions = LayoutOptions.Fill,
					HorizontalTextAlignment = TextAlignment.Start,
					FormattedText = formattedFileName
				};
				Grid.SetRow (fileNameLabel, 0);
				Grid.SetColumn (fileNameLabel, 0);
				medicalScanItem.Children.Add (fileNameLabel);

				var dateLabel = new Label
				{
					TextColor = GetResourceColor ("NormalTextColor"),
					VerticalOptions = LayoutOptions.Start,
					HorizontalOptions = LayoutOptions.Fill,
					HorizontalTextAlignment = TextAlignment.Start
				};
				dateLabel.SetBinding (Label.TextProperty, "DateString");
				Grid.SetRow (dateLabel, 0);
				Grid.SetColumn (dateLabel, 1);
				medicalScanItem.Children.Add (dateLabel);

				return medicalScanItem;
			});
		}

		private Color GetResourceColor (string key)
		{
			// Page resources win over application resources for the same key, and Color.Default is
			// used when neither has it. The cast throws if the stored value is not a Color.
			if (Resources != null && Resources.TryGetValue (key, out var pageValue))
				return (Color)pageValue;
			if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue (key, out var appValue))
				return (Color)appValue;
			return Color.Default;
		}
	}
}
