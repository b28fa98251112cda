using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace EldaNex.Services
{
    /// <summary>
    /// Saves downloaded files in the device's documents folder and tells the user where.
    /// </summary>
    public class LocalFileService
    {
        private readonly Page _page;

        public LocalFileService(Page page)
        {
            _page = page;
        }

        /// <summary>
        /// Writes name.extension, replacing a file of that name, then shows its full path.
        /// </summary>
        public async Task SaveAsync(byte[] bytes, string name, string extension)
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
            var path = Path.Combine(folder, string.IsNullOrEmpty(extension) ? name : name + "." + extension);
            File.WriteAllBytes(path, bytes);
            await _page.DisplayAlert("File saved", "Saved to " + path, "Ok");
        }
    }
}
