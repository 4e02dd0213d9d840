using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace WelroVex.Studio.Services;

/// <summary>
/// Sends a session pack (.caldaza) to another account through the backend and lets the receiver
/// list, download, accept or decline what was sent to it. Errors come back as
/// <see cref="InvalidOperationException"/> carrying the server's error text, like the other
/// backend clients.
/// </summary>
public sealed class SessionShareApiClient
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
    private const int ChunkBytes = 81920;

    /// <summary>Uploads the pack for <paramref name="email"/>; progress goes from 0 to 1 as the file is sent.</summary>
    public async Task SendAsync(string baseUrl, string token, Guid workspaceId, string email, string title,
        string packPath, IProgress<double>? progress, CancellationToken cancellationToken = default)
    {
        using var http = WelroVexApiClient.CreateAuthed(baseUrl, token, TimeSpan.FromMinutes(30));
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(email), "email");
        form.Add(new StringContent(title ?? ""), "title");
        var file = new ProgressFileContent(packPath, progress);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        form.Add(file, "file", Path.GetFileName(packPath));
        using var response = await http
            .PostAsync($"/api/v1/workspaces/{workspaceId}/session-shares", form, cancellationToken)
            .ConfigureAwait(false);
        await WelroVexApiClient.EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Shares sent to the signed-in account that are still waiting.</summary>
    public async Task<IReadOnlyList<SessionShareInfo>> ListReceivedAsync(string baseUrl, string token,
        CancellationToken cancellationToken = default)
    {
        using var http = WelroVexApiClient.CreateAuthed(baseUrl, token, TimeSpan.FromSeconds(20));
        using var response = await http.GetAsync("/api/v1/session-shares/received", cancellationToken).ConfigureAwait(false);
        await WelroVexApiClient.EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<List<SessionShareInfo>>(JsonOpts, cancellationToken)
                   .ConfigureAwait(false)
               ?? [];
    }

    /// <summary>
    /// Downloads the pack to <paramref name="destPath"/>. Progress is measured against the
    /// response length, or <paramref name="expectedBytes"/> when the server sends none. The file
    /// is written to a ".part" file first and moved into place only when complete.
    /// </summary>
    public async Task DownloadAsync(string baseUrl, string token, Guid shareId, string destPath, long expectedBytes,
        IProgress<double>? progress, CancellationToken cancellationToken = default)
    {
        using var http = WelroVexApiClient.CreateAuthed(baseUrl, token, TimeSpan.FromMinutes(30));
        using var response = await http
            .GetAsync($"/api/v1/session-shares/{shareId}/content", HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        await WelroVexApiClient.EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
        var total = response.Content.Headers.ContentLength ?? expectedBytes;
        var temp = destPath + ".part";
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var target = File.Create(temp))
        {
            var buffer = new byte[ChunkBytes];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                done += read;
                if (total > 0)
                    progress?.Report(Math.Min(1.0, done / (double)total));
            }
        }
        File.Move(temp, destPath, true);
        progress?.Report(1.0);
    }

    public Task AcceptAsync(string baseUrl, string token, Guid shareId, CancellationToken cancellationToken = default)
        => PostAsync(baseUrl, token, $"/api/v1/session-shares/{shareId}/accept", cancellationToken);

    public Task DeclineAsync(string baseUrl, string token, Guid shareId, CancellationToken cancellationToken = default)
        => PostAsync(baseUrl, token, $"/api/v1/session-shares/{shareId}/decline", cancellationToken);

    private static async Task PostAsync(string baseUrl, string token, string path, CancellationToken cancellationToken)
    {
        using var http = WelroVexApiClient.CreateAuthed(baseUrl, token, TimeSpan.FromSeconds(20));
        using var response = await http.PostAsync(path, null, cancellationToken).ConfigureAwait(false);
        await WelroVexApiClient.EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A file sent in chunks, reporting the part sent so far.</summary>
    private sealed class ProgressFileContent(string path, IProgress<double>? progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            await using var source = File.OpenRead(path);
            var total = source.Length;
            var buffer = new byte[ChunkBytes];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                done += read;
                if (total > 0)
                    progress?.Report(done / (double)total);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = new FileInfo(path).Length;
            return true;
        }
    }
}
