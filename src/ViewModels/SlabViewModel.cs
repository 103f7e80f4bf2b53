using System.Windows.Media.Imaging;
using SlabImporter.Models;

namespace SlabImporter.ViewModels
{
    /// <summary>
    /// One slab in the main window's list, with why it failed when it did.
    /// </summary>
    public class SlabViewModel
    {
        public SlabViewModel(Slab slab, string error = "")
        {
            Slab = slab;
            Error = error;
        }

        public Slab Slab { get; private set; }

        public string Error { get; private set; }

        public string InventoryID => Slab.InventoryID;

        public string Brand => Slab.GetSlabtributeAsText("Brand");

        public BitmapImage Thumbnail => Slab.Thumbnail;
    }
}
