/*
 * Checks that GameNews.Parse keeps only posts with a title and an https link on the news site,
 * fills absent members with empty strings, and gives an empty list for null.
 */
using System.Text;
using Lorvafen.Launcher.Core;
using Xunit;

namespace Lorvafen.Launcher.Tests;

public sealed class GameNewsTests
{
    [Fact]
    public void ParseKeepsPostsWithATitleAndASiteLinkAndDefaultsMissingMembers()
    {
        string json = "{\"posts\":[{\"title\":\"Hola\",\"url\":\"https://news.game.example/a\"},"
            + "{\"title\":\"\",\"url\":\"https://news.game.example/b\"},"
            + "{\"title\":\"Fuera\",\"url\":\"https://xgame.example/c\"},"
            + "{\"title\":\"Sin cifrar\",\"url\":\"http://news.game.example/d\"}]}";

        // Of four posts, one has an empty title, one another host and one plain http, so one
        // survives.
        GameNewsPost post = Assert.Single(GameNews.Parse(Encoding.UTF8.GetBytes(json)));

        Assert.Equal("Hola", post.Title);
        Assert.Equal("", post.CategoryLabel);
        Assert.Equal("", post.Summary);
        Assert.Empty(GameNews.Parse(Encoding.UTF8.GetBytes("null")));
    }
}
