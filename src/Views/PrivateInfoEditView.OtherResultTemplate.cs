/*
 * Builds one row of the other-results list: a three-column grid showing the item's FileName, a
 * DatePicker bound to its Date, and a delete button. Resource lookups and the named-element lookup
 * walk parentValues before anything else. Each CreateItem call builds a fresh row.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace EldaNex.Views {
	public partial class PrivateInfoEditView : ContentPage {
		private sealed class OtherResultItemTemplate {
			/// <summary>
			/// Searched in array order, and the first match wins; it must be set before CreateItem
			/// runs, because foreach over a null array throws.
			/// </summary>
			internal object[] parentValues;

			internal object CreateItem() {
				Grid resItem = new Grid();
				resItem.StyleId = "otherResItem";
				resItem.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				resItem.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				resItem.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				// The two star columns split the width left over after the fixed 25-unit column
				// that holds the delete button.
				resItem.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });

				Label fileNameLabel = new Label();
				fileNameLabel.SetBinding(Label.TextProperty, "FileName");
				// The cast needs NormalTextColor to resolve; a null result from FindResource would
				// throw when unboxed to Color.
				fileNameLabel.TextColor = (Color)FindResource("NormalTextColor");
				fileNameLabel.VerticalOptions = LayoutOptions.Center;
				fileNameLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
				fileNameLabel.HorizontalTextAlignment = TextAlignment.Start;
				Grid.SetRow(fileNameLabel, 0);
				Grid.SetColumn(fileNameLabel, 0);
				resItem.Children.Add(fileNameLabel);

				DatePicker datePicker = new DatePicker();
				datePicker.SetBinding(DatePicker.DateProperty, "Date");
				Grid.SetRow(datePicker, 0);
				Grid.SetColumn(datePicker, 1);
				datePicker.VerticalOptions = LayoutOptions.Center;
				datePicker.HorizontalOptions = LayoutOptions.FillAndExpand;
				resItem.Children.Add(datePicker);

				ImageButton deleteButton = new ImageButton();
				deleteButton.Source = "DeleteIcon.png";
				deleteButton.BackgroundColor = Color.Transparent;
				deleteButton.BorderColor = Color.Transparent;
				// The button takes the binding context of otherResultsLayout, so
				// DeleteOtherResultCommand is resolved there and not on the row's item.
				deleteButton.SetBinding(BindableObject.BindingContextProperty, new Binding("BindingContext", source: FindByName("otherResultsLayout")));
				deleteButton.SetBinding(ImageButton.CommandProperty, "DeleteOtherResultCommand");
				// The command parameter is the row's own binding context, which is the item being
				// deleted.
				deleteButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("BindingContext", source: resItem));
				Grid.SetRow(deleteButton, 0);
				Grid.SetColumn(deleteButton, 2);
				deleteButton.HorizontalOptions = LayoutOptions.End;
				deleteButton.VerticalOptions = LayoutOptions.Center;
				deleteButton.HeightRequest = 25d;
				deleteButton.WidthRequest = 25d;
				resItem.Children.Add(deleteButton);

				return resItem;
			}

			/// <summary>
			/// Resources on the parentValues elements come first, then application resources, and
			/// null is returned when neither has the key.
			/// </summary>
			private object FindResource(string key) {
				foreach (object value in parentValues) {
					if (value is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out object resource)) {
						return resource;
					}
				}
				if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out object appResource)) {
					return appResource;
				}
				return null;
			}

			/// <summary>
			/// Elements with no name scope are skipped, and the first non-null match is returned.
			/// </summary>
			private object FindByName(string name) {
				foreach (object value in parentValues) {
					if (value is Element element) {
						INameScope scope = NameScope.GetNameScope(element);
						object found = scope?.FindByName(name);
						if (found != null) {
							return found;
						}
					}
				}
				return null;
			}
		}
	}
}
