/*
 * Builds a right-click menu for a treemap tile whose tag is a disk map entry, offering the view
 * model's open, reveal and trash commands, or a disabled item explaining why a protected entry
 * cannot be moved. The menu opens on Map only when at least one item applies, after the entry
 * becomes the selected one.
 */
using Avalonia.Controls;
using Vallevan.App.Controls;
using Vallevan.App.ViewModels;
using Vallevan.Core.Localization;

namespace Vallevan.App.Views
{
    public partial class DiskMapView : UserControl
    {
        /// <summary>
        /// Sağ tık → içeriğe göre bağlam menüsü: klasörse içine gir + göster, dosyaysa göster + taşı,
        /// korumalıysa bilgi.
        /// </summary>
        private void OnTileContextRequested(object? sender, TreemapTile tile)
        {
            // Both type checks must pass, so a tile without an entry tag, or a view without this
            // data context, gets no menu.
            if (DataContext is not DiskMapViewModel vm ||
                tile.Tag is not DiskMapEntryViewModel entry)
            {
                return;
            }

            var items = new System.Collections.Generic.List<Control>();

            if (entry.IsFolder)
            {
                // Each item passes the clicked entry as its command parameter.
                items.Add(new MenuItem
                {
                    Header = L.T("İçine gir"),
                    Command = vm.OpenCommand,
                    CommandParameter = entry
                });
            }

            if (entry.CanReveal)
            {
                items.Add(new MenuItem
                {
                    Header = L.T("Klasörde göster"),
                    Command = vm.RevealCommand,
                    CommandParameter = entry
                });
            }

            // Trash and the protected notice exclude each other, so a trashable entry never shows
            // the notice.
            if (entry.CanTrash)
            {
                items.Add(new MenuItem
                {
                    Header = L.T("Çöp kutusuna taşı…"),
                    Command = vm.TrashCommand,
                    CommandParameter = entry
                });
            }
            else if (entry.IsProtected)
            {
                // Korumalıysa nedeni tıklanmaz bir öğe + ipucu olarak.
                items.Add(new MenuItem
                {
                    Header = L.T("Korunuyor; taşınamaz"),
                    IsEnabled = false,
                    [ToolTip.TipProperty] = entry.ProtectedReason
                });
            }

            // A non-folder that can be neither revealed nor trashed and is not protected yields no
            // items, so no empty menu appears.
            if (items.Count == 0)
            {
                return;
            }

            // Selection changes only when a menu actually opens.
            vm.SelectedEntry = entry;
            new ContextMenu { ItemsSource = items }.Open(Map);
        }
    }
}
