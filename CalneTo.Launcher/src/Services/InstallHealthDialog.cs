/*
 * Shows a modal WPF window, built in code, that lists install warnings with a "Don't show again"
 * check box and an OK button. It reports to the caller how the window closed and whether the box
 * was ticked.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalneTo.Launcher.Services
{
    internal static class InstallHealthDialog
    {
        /// <summary>
        /// Returns true without showing anything when there are no warnings, and dontShowAgain
        /// stays false. Otherwise it returns true only when OK was pressed, and null when the
        /// window was closed any other way. dontShowAgain reflects the check box once the window
        /// has closed, however it closed.
        /// </summary>
        public static bool? Show(Window owner, string[] warnings, out bool dontShowAgain)
        {
            dontShowAgain = false;
            if (warnings == null || warnings.Length == 0)
            {
                return true;
            }

            CheckBox skipBox = new CheckBox
            {
                Content = "Don't show again",
                Margin = new Thickness(0, 14, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            // Each warning becomes its own bullet line, so {"A","B"} gives "• A\r\n• B" between
            // the heading text and the closing advice.
            TextBlock body = new TextBlock
            {
                Text = "CalneTo noticed install/setup risks:\r\n\r\n• " + string.Join("\r\n• ", warnings) + "\r\n\r\nYou can still play, but these often cause gateway/patch problems.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 4)
            };

            Button okButton = new Button
            {
                Content = "OK",
                Width = 88,
                Height = 28,
                IsDefault = true,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };

            StackPanel panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(body);
            panel.Children.Add(skipBox);
            panel.Children.Add(okButton);

            // The window is centred on the owner when one is given, otherwise on the screen. The
            // height follows the content while the width stays at 520.
            Window dialog = new Window
            {
                Title = "Install Health",
                Content = panel,
                Width = 520,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner,
                ShowInTaskbar = false,
                Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xF8, 0xF8))
            };

            bool? result = null;
            okButton.Click += delegate
            {
                result = true;
                dialog.DialogResult = true;
                dialog.Close();
            };

            // Blocks until the window closes. The click handler sets result before closing, so
            // result and the check box are read only after that.
            dialog.ShowDialog();
            dontShowAgain = skipBox.IsChecked == true;
            return result;
        }
    }
}
