/*
 * One news entry whose five text fields serialize in a fixed order. Subtitle and Image are left
 * out of the output when null, and HasSubtitle and HasImage let views hide those parts when they
 * are blank.
 */
using System.Runtime.Serialization;

namespace CalneTo.Launcher.Models
{
    [DataContract]
    public sealed class NewsItem
    {
        [DataMember(Order = 1)]
        public string Title { get; set; }

        [DataMember(Order = 2)]
        public string Date { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public string Subtitle { get; set; }

        [DataMember(Order = 4)]
        public string Body { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public string Image { get; set; }

        /// <summary>
        /// Every field starts as an empty string rather than null, so a freshly built item can be
        /// displayed without null checks.
        /// </summary>
        public NewsItem()
        {
            Title = "";
            Date = "";
            Subtitle = "";
            Body = "";
            Image = "";
        }

        public bool HasSubtitle
        {
            get { return !string.IsNullOrWhiteSpace(Subtitle); }
        }

        public bool HasImage
        {
            get { return !string.IsNullOrWhiteSpace(Image); }
        }
    }
}
