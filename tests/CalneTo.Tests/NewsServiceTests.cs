/*
 * Walks the news loader through its three sources in order. It reads the server's JSON first, then
 * the cached copy once the server is gone, then a single built-in item once the cache is deleted
 * and no URL is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CalneTo.Launcher.Models;
using CalneTo.Launcher.Services;
using Xunit;

namespace CalneTo.Tests
{
    public class NewsServiceTests
    {
        [Fact]
        public async Task NewsFallsBackFromTheServerToTheCacheToTheBuiltInItem()
        {
            NewsService service = new NewsService();
            LauncherConfig config = LauncherConfig.CreateDefault();
            config.AllowInsecureHttp = true;
            using (TestServer server = new TestServer())
            {
                // A bare array with lower-case keys and a trailing comma is still accepted.
                server.Files["news.json"] = Encoding.UTF8.GetBytes("[{\"title\":\"Season 2\",\"body\":\"Ladder reset\"},]");
                config.NewsUrl = server.BaseUrl + "news.json";
                Assert.Equal("Season 2", (await service.LoadAsync(config)).Items.Single().Title);
            }

            // The server has been disposed here, so this item must come from the cache that the
            // previous load wrote.
            Assert.Equal("Ladder reset", (await service.LoadAsync(config)).Items.Single().Body);

            // Deleting the cache and clearing the URL leaves the built-in item as the only source.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LauncherLogs", "news.cache.json"));
            config.NewsUrl = "";
            Assert.Equal("Welcome to CalneTo", (await service.LoadAsync(config)).Items.Single().Title);
        }
    }
}
