/*
 * Checks that Feed.LoadAsync turns a feed.json served by the local CdnServer into FeedData with
 * its highlight and news fields, and returns null when the file is missing. It also checks that
 * Feed.IsSafeLink accepts absolute https links and refuses the other forms listed.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BrataRen.Settings;
using BrataRen.Ui;
using Xunit;

namespace BrataRen.Tests
{
    public class FeedTests
    {
        [Fact]
        public async Task TheFeedIsLoadedAsServedAndAMissingOneGivesNull()
        {
            using (var game = new GameFolder())
            {
                // The news item has an "extra" key that FeedNews has no field for; the assertions
                // below still expect the other four fields to load as written.
                File.WriteAllText(Path.Combine(game.CdnDir, "feed.json"),
                    "{\"highlights\":[{\"image\":\"https://cdn.example/h1.png\",\"link\":\"https://site.example/h1\"}]," +
                    "\"news\":[{\"title\":\"Nova temporada\",\"link\":\"https://site.example/n1\",\"date\":\"2026-12-18\",\"category\":\"update\",\"extra\":1}]}");

                FeedData feed = await Feed.LoadAsync(UiLanguage.Pt, game.Url("feed.json"), CancellationToken.None);

                Assert.Equal("https://cdn.example/h1.png", feed.Highlights[0].Image);
                Assert.Equal("https://site.example/h1", feed.Highlights[0].Link);
                FeedNews news = Assert.Single(feed.News);
                Assert.Equal(new[] { "Nova temporada", "https://site.example/n1", "2026-12-18", "update" },
                    new[] { news.Title, news.Link, news.Date, news.Category });
                Assert.Null(await Feed.LoadAsync(UiLanguage.Pt, game.Url("missing.json"), CancellationToken.None));
            }
        }

        [Fact]
        public void OnlyAbsoluteHttpsLinksAreOpened()
        {
            Assert.True(Feed.IsSafeLink("https://site.example/n1"));
            // Plain http, a site-relative path, a file URI and null must each be refused.
            foreach (string link in new[] { "http://site.example/n1", "/noticias/1", "file:///etc/passwd", null })
            {
                Assert.False(Feed.IsSafeLink(link));
            }
        }
    }
}
