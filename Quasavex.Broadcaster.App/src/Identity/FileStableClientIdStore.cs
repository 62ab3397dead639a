using System.IO;
using Quasavex.Broadcaster.Core.Identity;

namespace Quasavex.Broadcaster.App.Identity;

/// <summary>
/// Keeps the stable client id in one file beside the logs, creating it on first use.
/// </summary>
internal sealed class FileStableClientIdStore : IStableClientIdStore
{
    private readonly string _filePath;

    internal FileStableClientIdStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quasavex",
            "Broadcaster",
            "client-id");
    }

    public async Task<string> LoadOrCreateAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (File.Exists(_filePath))
            {
                // A damaged file is refused rather than replaced: the control center knows this
                // client by the stored id, and a silent new one would split its history.
                string stored = (await File.ReadAllTextAsync(_filePath, cancellationToken).ConfigureAwait(false)).Trim();
                return stored.Length > 0 && stored.All(char.IsAsciiLetterOrDigit)
                    ? stored
                    : throw new ClientIdentityStoreException("CLIENT_ID_STORE_CORRUPT");
            }

            string created = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            await File.WriteAllTextAsync(_filePath, created, cancellationToken).ConfigureAwait(false);
            return created;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new ClientIdentityStoreException("CLIENT_ID_STORE_UNAVAILABLE");
        }
    }
}
