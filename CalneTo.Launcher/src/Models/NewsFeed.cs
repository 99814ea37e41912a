/*
 * Data-contract root of a news document: one ordered Items list, created empty so a new feed never
 * starts with a null list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CalneTo.Launcher.Models
{
    [DataContract]
    public sealed class NewsFeed
    {
        [DataMember(Order = 1)]
        public List<NewsItem> Items { get; set; }

        public NewsFeed()
        {
            Items = new List<NewsItem>();
        }
    }
}
