using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvafen.Launcher.Core;

/// <summary>
/// A news post from the game site's JSON API.
/// </summary>
[DataContract]
public sealed class GameNewsPost
{
    /// <summary>
    /// Every field defaults to an empty string, so a post missing a member never holds null.
    /// </summary>
    [DataMember(Name = "slug")] public string Slug { get; set; } = "";
    [DataMember(Name = "title")] public string Title { get; set; } = "";
    [DataMember(Name = "category")] public string Category { get; set; } = "";
    [DataMember(Name = "categoryLabel")] public string CategoryLabel { get; set; } = "";
    [DataMember(Name = "date")] public string Date { get; set; } = "";
    [DataMember(Name = "summary")] public string Summary { get; set; } = "";
    [DataMember(Name = "url")] public string Url { get; set; } = "";

    // The serializer runs no initializers, so the defaults above are set again before a post is read.
    [OnDeserializing]
    private void SetDefaults(StreamingContext context)
    {
        Slug = Title = Category = CategoryLabel = Date = Summary = Url = "";
    }
}

public static class GameNews
{
    /// <summary>
    /// The five latest posts.
    /// </summary>
    public const string DefaultUrl = "https://news.game.example/api/news/latest?count=5";

    /// <summary>
    /// Any connection problem throws, and the caller decides what to show instead.
    /// </summary>
    public static async Task<IReadOnlyList<GameNewsPost>> GetAsync(HttpClient http, Uri url, Action<string> log, CancellationToken ct)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 30 second limit is linked to the caller's token, so either one can end the request.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));

        using HttpResponseMessage response = await http
            .GetAsync(url, HttpCompletionOption.ResponseContentRead, timeout.Token)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"The game server answered {(int)response.StatusCode}.");
        }

        byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        return Parse(body);
    }

    /// <exception cref="InvalidDataException">An answer that is not the expected shape should read as no news this time.</exception>
    public static IReadOnlyList<GameNewsPost> Parse(byte[] json)
    {
        Response? response;
        try
        {
            using MemoryStream stream = new MemoryStream(json);
            // A body of JSON null gives a null response, which becomes an empty list below.
            response = (Response?)new DataContractJsonSerializer(typeof(Response)).ReadObject(stream);
        }
        catch (SerializationException ex)
        {
            // Only serializer errors are turned into InvalidDataException; other exceptions still
            // reach the caller unchanged.
            throw new InvalidDataException("The news answer is not valid JSON.", ex);
        }

        // Only posts that link to the site are kept, because the link opens in the player's browser.
        // Posts without a title would draw as a row with no words.
        return (response?.Posts ?? new List<GameNewsPost>())
            .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Title) && IsWebsiteLink(p.Url))
            .ToList();
    }

    public static bool IsWebsiteLink(string? url)
    {
        // Only https links on the news host or one of its subdomains pass. A host such as
        // "xgame.example" fails, because the suffix check needs the leading dot.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && (uri.Host == "news.game.example" || uri.Host.EndsWith(".game.example", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The API answers <c>{ "posts": [...] }</c>.</summary>
    [DataContract]
    private sealed class Response
    {
        [DataMember(Name = "posts")] public List<GameNewsPost>? Posts { get; set; }
    }
}
