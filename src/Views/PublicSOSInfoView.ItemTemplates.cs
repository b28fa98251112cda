/*
 * Builds the item templates for the vaccination, allergy and medication lists, each a plain label
 * bound to one property of the item and colored from a shared resource.
 */
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
	public partial class PublicSOSInfoView : ContentPage
	{
		private DataTemplate CreateVaccinationTemplate() {
			return CreateTextTemplate("Vaccination");
		}

		private DataTemplate CreateAllergyTemplate() {
			return CreateTextTemplate("Allergy");
		}

		private DataTemplate CreateMedicationTemplate() {
			return CreateTextTemplate("Medication");
		}

		/// <summary>
		/// Runs the factory once per displayed item, so the color lookup happens at each label's
		/// creation and fails there if the key is missing.
		/// </summary>
		private DataTemplate CreateTextTemplate(string path) {
			return new DataTemplate(() =>
			{
				var label = new Label();
				label.SetBinding(Label.TextProperty, path);
				label.TextColor = (Color)FindStaticResource("NormalTextColor");
				return label;
			});
		}

		/// <summary>
		/// Page resources take precedence over application resources; a key found in neither throws
		/// KeyNotFoundException instead of returning null.
		/// </summary>
		private object FindStaticResource(string key) {
			object value;
			if (Resources != null && Resources.TryGetValue(key, out value))
				return value;
			if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
				return value;
			throw new KeyNotFoundException("StaticResource not found for key " + key);
		}
	}
}
