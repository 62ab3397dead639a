/*
 * Loads a script file only if its bytes match a configured SHA-256 digest. The constructor
 * resolves the path, parses the 64-hex-digit digest and checks the size limit. LoadAsync reads the
 * whole file within that limit and compares hashes in constant time. It then decodes strict UTF-8
 * and clears the byte buffer. Failures surface as InvalidOperationException with fixed messages.
 */
using System.Security.Cryptography;
using System.Text;

namespace Quasavex.Broadcaster.Core.Security;

public sealed class VerifiedScriptFileSource
{
    private readonly string _filePath;
    private readonly byte[] _expectedHash;
    private readonly long _maximumBytes;

    /// <summary>
    /// The default limit is 5,242,880 bytes (5 × 1024 × 1024); a zero or negative limit throws.
    /// </summary>
    public VerifiedScriptFileSource(
        string filePath,
        string expectedSha256,
        long maximumBytes = 5_242_880)
    {
        _filePath = string.IsNullOrWhiteSpace(filePath)
            ? throw new ArgumentException("A configured SDK file path is required.", nameof(filePath))
            : Path.GetFullPath(filePath);
        _expectedHash = ParseSha256(expectedSha256);
        if (maximumBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        }

        _maximumBytes = maximumBytes;
    }

    public async Task<string> LoadAsync(CancellationToken cancellationToken)
    {
        byte[] bytes;
        try
        {
            await using var stream = new FileStream(
                _filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 65_536,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            // Empty files are rejected as well as oversized ones.
            if (stream.Length <= 0 || stream.Length > _maximumBytes)
            {
                throw new InvalidOperationException("The configured browser SDK file size is invalid.");
            }

            // The checked cast throws on a length over int.MaxValue, and the catch-all below
            // reports it as a read failure.
            bytes = new byte[checked((int)stream.Length)];
            await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidOperationException)
        {
            // Lets the size error above pass through unchanged instead of being rewritten by the
            // catch-all below.
            throw;
        }
        catch
        {
            throw new InvalidOperationException("The configured browser SDK file could not be read.");
        }

        // FixedTimeEquals takes the same time however early the digests differ.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes), _expectedHash))
        {
            throw new InvalidOperationException("The configured browser SDK hash is not approved.");
        }

        try
        {
            // throwOnInvalidBytes makes malformed sequences fail instead of becoming replacement
            // characters. Decoding only runs after the hash has matched.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes);
        }
        catch
        {
            throw new InvalidOperationException("The configured browser SDK is not valid UTF-8.");
        }
        finally
        {
            // Clears the raw bytes whether or not decoding succeeded; the returned string is not
            // affected.
            Array.Clear(bytes);
        }
    }

    private static byte[] ParseSha256(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length != 64)
        {
            throw new ArgumentException(
                "A 64-character SHA-256 value is required.",
                nameof(value));
        }

        try
        {
            // Non-hex characters make FromHexString throw FormatException, which is rewrapped as
            // ArgumentException with the original as its inner exception. Upper- and lower-case
            // digits both parse.
            var bytes = Convert.FromHexString(value);
            return bytes.Length == 32
                ? bytes
                : throw new ArgumentException(
                    "A 64-character SHA-256 value is required.",
                    nameof(value));
        }
        catch (FormatException error)
        {
            throw new ArgumentException(
                "A 64-character SHA-256 value is required.",
                nameof(value),
                error);
        }
    }
}
