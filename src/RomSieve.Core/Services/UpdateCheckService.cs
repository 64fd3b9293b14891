/*
 * Checks a GitHub repository's latest release against the running version. CheckForUpdatesAsync
 * sends one GET under a token that fires on either the caller's cancellation or a timeout. It maps
 * a 404, any other error status, an unusable body, a timeout and other exceptions to Failed
 * results with localized messages, and otherwise returns Available or UpToDate. GitHubReleaseDto
 * is only the JSON shape read from the response. Cancellation by the caller is not caught and
 * reaches the caller as OperationCanceledException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>Queries GitHub Releases without authentication and with a short failure timeout.</summary>
public sealed class UpdateCheckService(
    HttpClient httpClient,
    string repositoryOwner = UpdateCheckService.DefaultRepositoryOwner,
    string repositoryName = UpdateCheckService.DefaultRepositoryName,
    TimeSpan? timeout = null) : IUpdateCheckService
{
    public const string DefaultRepositoryOwner = "galrivio";
    public const string DefaultRepositoryName = "romsieve";
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    private readonly HttpClient _httpClient = httpClient;
    private readonly string _repositoryOwner = repositoryOwner;
    private readonly string _repositoryName = repositoryName;
    private readonly TimeSpan _timeout = timeout ?? DefaultTimeout;

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(string? currentVersion = null, CancellationToken cancellationToken = default)
    {
        // A null or blank argument falls back to the product's own version. This value is reported
        // in every result, failures included.
        var current = string.IsNullOrWhiteSpace(currentVersion) ? ProductVersion.Current : currentVersion.Trim();
        try
        {
            using var timeoutCts = new CancellationTokenSource(_timeout);
            // The linked token cancels when either source does. The catch filters below tell the
            // two apart by checking only the caller's token.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
            // Relative to the client's BaseAddress when it has one, so a run can point it at a local server.
            var url = new Uri(_httpClient.BaseAddress ?? new Uri("https://api.github.com/"),
                $"repos/{_repositoryOwner}/{_repositoryName}/releases/latest");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // GitHub's REST API rejects requests that carry no User-Agent header.
            request.Headers.UserAgent.Add(new ProductInfoHeaderValue("RomSieve", ProductVersion.Current));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github.v3+json"));

            // ResponseHeadersRead returns once the headers arrive, so the status is checked before
            // any of the body is read.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return UpdateCheckResult.Failed(current, LocalizedMessage.Create("update.error_not_found"));
            }

            if (!response.IsSuccessStatusCode)
            {
                return UpdateCheckResult.Failed(current, LocalizedMessage.Create("update.error_http", ("status", (int)response.StatusCode)));
            }

            await using var contentStream = await response.Content.ReadAsStreamAsync(linkedCts.Token);
            // The same linked token covers reading and parsing the body, so a stalled download
            // also hits the timeout.
            var dto = await JsonSerializer.DeserializeAsync<GitHubReleaseDto>(contentStream, cancellationToken: linkedCts.Token);
            // A missing tag_name leaves the default empty string, so it fails this check just like
            // a null document.
            if (dto is null || string.IsNullOrWhiteSpace(dto.TagName))
            {
                return UpdateCheckResult.Failed(current, LocalizedMessage.Create("update.error_invalid_response"));
            }

            // When the response has no html_url, a release-page link is built from the owner, the
            // name and the raw tag.
            var update = new UpdateInfo(
                dto.TagName.Trim(),
                SemanticVersion.Clean(dto.TagName),
                dto.HtmlUrl ?? $"https://github.com/{_repositoryOwner}/{_repositoryName}/releases/tag/{dto.TagName}",
                dto.Name,
                dto.Body,
                dto.PublishedAt,
                dto.Prerelease);
            // Only a strictly newer version counts as Available. An equal or older tag gives
            // UpToDate, which still carries the release details.
            return SemanticVersion.IsNewer(update.Version, current)
                ? UpdateCheckResult.Available(current, update)
                : UpdateCheckResult.UpToDate(current, update);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation while the caller's token is still live came from the timeout or from
            // HttpClient itself, so it is reported as a timeout.
            return UpdateCheckResult.Failed(current, LocalizedMessage.Create("update.error_timeout"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Covers network and JSON errors by passing on their raw message. Caller cancellation
            // is excluded by the filter and propagates.
            return UpdateCheckResult.Failed(current, LocalizedMessage.Verbatim(ex.Message));
        }
    }

    private sealed class GitHubReleaseDto
    {
        [JsonPropertyName("tag_name")]
        public string TagName { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("html_url")]
        public string? HtmlUrl { get; set; }

        [JsonPropertyName("body")]
        public string? Body { get; set; }

        [JsonPropertyName("published_at")]
        public DateTimeOffset? PublishedAt { get; set; }

        [JsonPropertyName("prerelease")]
        public bool Prerelease { get; set; }

        [JsonPropertyName("draft")]
        public bool Draft { get; set; }
    }
}
