/*
 * Builds the About window in code: the program name and version exactly as the owner's title shows
 * them, what the program does, and the notice for the QR code library shipped inside it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Wizytownik
{
    internal static class Release
    {
        /// <summary>
        /// A small modal-ready window owned by owner; its button is a cancel button, so a click or
        /// Esc closes it when shown with ShowDialog.
        /// </summary>
        internal static Window CreateAbout(Window owner)
        {
            var panel = new StackPanel { Margin = new Thickness(20), MaxWidth = 420 };
            panel.Children.Add(new TextBlock { Text = owner.Title, FontSize = 18, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock
            {
                Text = "Odczytuje wizytówki ze zdjęć, skanów, plików PDF, kamery i telefonu, a kontakty zapisuje w plikach vCard (.vcf) i CSV.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
            });
            panel.Children.Add(new TextBlock
            {
                Text = "Kody QR tworzy biblioteka ZXing.Net, udostępniana na licencji Apache License 2.0.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
            });
            panel.Children.Add(new Button
            {
                Content = "Zamknij", IsCancel = true, IsDefault = true, Padding = new Thickness(16, 3, 16, 3),
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0)
            });
            return new Window
            {
                Title = "O programie", Owner = owner, Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
            };
        }
    }
}
