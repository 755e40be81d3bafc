/*
 * Edits the printer, paper width and drawer option; Result stays null unless the user saves. Print
 * queues are listed in sorted order, and if listing fails the list is left empty with a message. A
 * width of 576 selects the wider radio button, any other value the narrower one, and saving maps
 * them back to 576 or 384.
 */
using System.Windows;
using System.Windows.Controls;
using System.Printing;

namespace Melvira.Kasa.Windows;

public partial class KasaSettingsWindow : Window
{
    internal KasaSettingsWindow(KasaSettings current)
    {
        InitializeComponent();
        try
        {
            using var server = new LocalPrintServer();
            Printer.ItemsSource = server.GetPrintQueues()
                .Select(q => q.FullName).Order(StringComparer.CurrentCulture).ToList();
        }
        catch (PrintSystemException) { Message.Text = "Spisak štampača nije dostupan."; }
        Printer.SelectedItem = current.Printer;
        (current.PaperWidth == 576 ? Width80 : Width58).IsChecked = true;
        Drawer.IsChecked = current.Drawer;
    }

    internal KasaSettings? Result { get; private set; }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        Result = new KasaSettings(null, Printer.SelectedItem as string,
            Width80.IsChecked == true ? 576 : 384, Drawer.IsChecked == true);
        DialogResult = true;
    }

    private void CancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
