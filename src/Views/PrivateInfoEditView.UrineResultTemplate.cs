/*
 * Builds the per-row DataTemplate for the urine result list. Each row is a grid showing a bound
 * file name, an editable bound date and a delete button. The button's command comes from the
 * list's own context, while its parameter is the row's item. Colors are looked up by key, in page
 * resources first and then in application resources.
 */
using Xamarin.Forms;

namespace EldaNex.Views
{
	public partial class PrivateInfoEditView : ContentPage
	{
		private DataTemplate CreateUrineResultItemTemplate()
		{
			return new DataTemplate(() =>
			{
				Grid urineResItem = new Grid();
				urineResItem.StyleId = "urineResItem";
				urineResItem.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				urineResItem.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				urineResItem.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				// The third column is fixed at 25 units to match the 25x25 delete icon, and the
				// first two columns split the rest equally.
				urineResItem.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });

				Label fileNameLabel = new Label
				{
					TextColor = (Color)FindResource("NormalTextColor"),
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					HorizontalTextAlignment = TextAlignment.Start
				};
				fileNameLabel.SetBinding(Label.TextProperty, "FileName");
				urineResItem.Children.Add(fileNameLabel, 0, 0);

				DatePicker datePicker = new DatePicker
				{
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				datePicker.SetBinding(DatePicker.DateProperty, "Date");
				urineResItem.Children.Add(datePicker, 1, 0);

				ImageButton deleteButton = new ImageButton
				{
					Source = "DeleteIcon.png",
					BackgroundColor = Color.Transparent,
					BorderColor = Color.Transparent,
					HorizontalOptions = LayoutOptions.End,
					VerticalOptions = LayoutOptions.Center,
					HeightRequest = 25,
					WidthRequest = 25
				};
				// Rebinding the button's context to the list's context makes the command path
				// resolve there rather than on the row item.
				deleteButton.SetBinding(BindableObject.BindingContextProperty, new Binding("BindingContext", source: urineResultsLayout));
				deleteButton.SetBinding(ImageButton.CommandProperty, "DeleteUrineResultCommand");
				// Because this binding is sourced from the row grid, the parameter stays the row
				// item despite the button's rebound context.
				deleteButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("BindingContext", source: urineResItem));
				urineResItem.Children.Add(deleteButton, 2, 0);

				return urineResItem;
			});
		}

		private object FindResource(string key)
		{
			object value;
			// Page resources win over application resources with the same key, and a key found in
			// neither yields null.
			if (Resources != null && Resources.TryGetValue(key, out value))
			{
				return value;
			}
			if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
			{
				return value;
			}
			return null;
		}
	}
}
