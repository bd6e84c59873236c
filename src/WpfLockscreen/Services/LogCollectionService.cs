using System.IO.Compression;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace WpfLockscreen.Services;

/// <summary>
/// The "CollectLogs" command's work: zip the log folder together with a diagnostics snapshot,
/// then upload the archive to the backend for the request that asked for it.
/// </summary>
public static class LogCollectionService
{
    /// <summary>Name of the diagnostics entry inside the archive.</summary>
    public const string DiagnosticsEntryName = "diagnostics.json";

    /// <summary>
    /// Writes <paramref name="archivePath"/>: every file under <paramref name="logsDir"/> (read
    /// while the logger may still be writing it) plus <paramref name="diagnostics"/> as JSON.
    /// </summary>
    public static async Task CreateArchiveAsync(string logsDir, string archivePath, object diagnostics, CancellationToken cancellationToken)
    {
        await using var archiveStream = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create);

        if (Directory.Exists(logsDir))
        {
            foreach (var file in Directory.EnumerateFiles(logsDir, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = archive.CreateEntry(Path.GetRelativePath(logsDir, file).Replace('\\', '/'), CompressionLevel.Optimal);
                await using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                await using var target = entry.Open();
                await source.CopyToAsync(target, cancellationToken);
            }
        }

        var diagnosticsEntry = archive.CreateEntry(DiagnosticsEntryName, CompressionLevel.Optimal);
        await using var writer = new StreamWriter(diagnosticsEntry.Open());
        await writer.WriteAsync(JsonConvert.SerializeObject(diagnostics, Formatting.Indented).AsMemory(), cancellationToken);
    }

    /// <summary>
    /// Posts the archive as multipart form data (requestId, spaceId, file) to
    /// <c>POST {baseUri}/api/simulator/logs</c>; throws when the server does not accept it.
    /// </summary>
    public static async Task UploadAsync(HttpClient client, Uri baseUri, string? bearerToken, Guid requestId, string spaceId,
        string archivePath, CancellationToken cancellationToken)
    {
        await using var archive = File.OpenRead(archivePath);
        var file = new StreamContent(archive);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        using var form = new MultipartFormDataContent
        {
            { new StringContent(requestId.ToString()), "requestId" },
            { new StringContent(spaceId), "spaceId" },
            { file, "file", Path.GetFileName(archivePath) }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "/api/simulator/logs")) { Content = form };
        if (!string.IsNullOrEmpty(bearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }

        using var response = await client.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}
