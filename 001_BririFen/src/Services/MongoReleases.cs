/*
 * Downloads the server release list, keeps entries flagged as production releases and returns
 * their versions newest first. The loading task is cached in a static field so later callers reuse
 * one download, and a failed load clears it.
 */
using System.Net.Http;
using System.Text.Json;

namespace BririFen.Services;

/// <summary>
/// Production releases of the MongoDB Server, read from MongoDB's public
/// release metadata: https://downloads.mongodb.org/current.json
/// </summary>
public static class MongoReleases
{
    private const string Url = "https://downloads.mongodb.org/current.json";
    private static Task<IReadOnlyList<Version>?>? _releases;

    /// <summary>All production releases, newest first; null when unreachable.</summary>
    public static Task<IReadOnlyList<Version>?> GetAsync() => _releases ??= LoadAsync();

    private static async Task<IReadOnlyList<Version>?> LoadAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            await using var stream = await http.GetStreamAsync(Url);
            using var document = await JsonDocument.ParseAsync(stream);
            var releases = new List<Version>();
            foreach (var entry in document.RootElement.GetProperty("versions").EnumerateArray())
            {
                // Entries lacking a true flag, or whose version text Version cannot parse (such as
                // one with an "-rc0" suffix), are skipped.
                if (entry.TryGetProperty("production_release", out var flag) &&
                    flag.ValueKind == JsonValueKind.True &&
                    entry.TryGetProperty("version", out var text) &&
                    Version.TryParse(text.GetString(), out var version))
                    releases.Add(version);
            }
            // Version compares numerically by component, so 7.0.10 sorts above 7.0.9, unlike plain
            // string order.
            return releases.OrderByDescending(v => v).ToList();
        }
        catch (Exception)
        {
            // Dropping the cached task lets a later GetAsync call start a new download.
            _releases = null;
            return null;
        }
    }
}
