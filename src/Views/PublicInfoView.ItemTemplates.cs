/*
 * Builds item templates that show one bound property per item as a label, coloured by the page's
 * NormalTextColor resource or, failing that, the application's.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
	public partial class PublicInfoView : ContentPage
	{
		/// <summary>
		/// Each access builds a new template.
		/// </summary>
		private DataTemplate VaccinationItemTemplate => CreateTextItemTemplate("Vaccination");

		private DataTemplate AllergyItemTemplate => CreateTextItemTemplate("Allergy");

		private DataTemplate MedicationItemTemplate => CreateTextItemTemplate("Medication");

		private DataTemplate CreateTextItemTemplate(string path)
		{
			// The factory runs once per displayed item, so each item gets its own label.
			return new DataTemplate(() =>
			{
				var label = new Label();
				label.SetBinding(Label.TextProperty, new Binding(path));
				label.TextColor = GetNormalTextColor();
				return label;
			});
		}

		private Color GetNormalTextColor()
		{
			// A page-level entry wins over the application-wide one.
			if (Resources != null && Resources.TryGetValue("NormalTextColor", out var value))
				return (Color)value;
			return (Color)Application.Current.Resources["NormalTextColor"];
		}
	}
}
