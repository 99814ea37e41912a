/*
 * One row for a user or game list: its label, client tag and icon image.
 */
using System.Windows.Media;

namespace CalneTo.Launcher.Models
{
    internal sealed class StatusDisplayEntry
    {
        public string DisplayName { get; set; }
        public string ClientTag { get; set; }
        public ImageSource Icon { get; set; }
    }
}
