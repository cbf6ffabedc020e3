using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using MelsaRa.AppBuster.WinApp.Promotion.Authenticate;

namespace MelsaRa.AppBuster.WinApp.Promotion;

/// <summary>
/// Domain allowlist check for the resolved upgrade URI.
/// </summary>
public sealed class UntrustedDomainException : Exception
{
	public UntrustedDomainException(string host)
		: base($"The resolved URI domain '{host}' is not an allowed oo-software.com domain.")
	{
	}
}

/// <summary>
/// Result of a follow/HEAD request to a <c>go.id</c> URL.
/// </summary>
public sealed class UpgradeResolveResult
{
	/// <summary>
	/// The concrete URI to download from after following server-side redirects.
	/// </summary>
	public Uri ResolvedUri { get; init; }

	/// <summary>
	/// Whether the resolved URI is a binary download (not an HTML landing page).
	/// </summary>
	public bool IsBinaryDownload { get; init; }

	/// <summary>
	/// Whether the resolved URI serves an MSI package.
	/// </summary>
	public bool IsMsi { get; init; }

	/// <summary>
	/// Suggested file name from Content-Disposition, when provided.
	/// </summary>
	public string? ContentDispositionFilename { get; init; }

	/// <summary>
	/// Content length reported by HEAD, or <c>-1</c> when unknown.
	/// </summary>
	public long ContentLength { get; init; }
}

/// <summary>
/// Downloads ShutUp10 upgrade installers from the managed <c>go.id</c> entry point.
/// </summary>
public sealed class UpgradeDownloadService : IDisposable
{
	private const string AllowedTopLevelDomain = "oo-software.com";
	private const string ExpectedSignatureIssuer = "O&O Software GmbH";

	private readonly HttpClient _httpClient;
	private readonly string _preferredDownloadDirectory;
	private CancellationTokenSource? _cts;
	private string? _downloadedFilePath;

	/// <param name="preferredDownloadDirectory">
	/// Optional directory for downloads; when it is unset or cannot be created,
	/// a folder in the temp directory is used instead.
	/// </param>
	public UpgradeDownloadService(string? preferredDownloadDirectory = null)
	{
		// Null or blank falls back to the temp folder in GetUpgradeStagingDirectory.
		_preferredDownloadDirectory = preferredDownloadDirectory;

		// Redirects are followed manually by ResolveUpgradeUriAsync.
		var handler = new HttpClientHandler { AllowAutoRedirect = false };
		_httpClient = new HttpClient(handler);
		_httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("IxlaRa-Promotion/1.0");
	}

	/// <summary>
	/// Follows redirect hops from the managed <c>go.id</c> URI and validates the domain of the final URI.
	/// </summary>
	public async Task<UpgradeResolveResult> ResolveUpgradeUriAsync(string goIdUri, CancellationToken cancellationToken)
	{
		var currentUri = new Uri(goIdUri);
		const int maxHops = 10;

		// Each hop sends HEAD, so only headers are fetched. After ten redirects, or a redirect
		// with no Location, the loop ends and the fallback below applies.
		for (var hop = 0; hop < maxHops; hop++)
		{
			cancellationToken.ThrowIfCancellationRequested();

			using var request = new HttpRequestMessage(HttpMethod.Head, currentUri);
			using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

			if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
			{
				var location = response.Headers.Location;

				if (location == null)
				{
					break;
				}

				// A relative Location is resolved against the URI that returned it.
				currentUri = location.IsAbsoluteUri ? location : new Uri(currentUri, location);
				continue;
			}

			// Reached by the first URI that answers with a non-redirect status, whatever that
			// status is. A 404 also ends the loop here.
			ValidateDomain(currentUri);

			var contentType = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant();
			var contentDispositionFilename = response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
			var contentLength = response.Content.Headers.ContentLength ?? -1;

			// Either the media type or a .msi/.exe name counts as binary. IsMsi looks at names
			// only.
			var isBinary = IsBinaryContentType(contentType) || IsBinaryExtension(currentUri, contentDispositionFilename);
			var isMsi = IsMsiExtension(currentUri, contentDispositionFilename);

			return new UpgradeResolveResult
			{
				ResolvedUri = currentUri,
				IsBinaryDownload = isBinary,
				IsMsi = isMsi,
				ContentDispositionFilename = contentDispositionFilename,
				ContentLength = contentLength
			};
		}

		// No final response; validate and use the last known URI.
		ValidateDomain(currentUri);

		// The fallback result is marked non-binary with unknown length.
		return new UpgradeResolveResult
		{
			ResolvedUri = currentUri,
			IsBinaryDownload = false,
			IsMsi = false,
			ContentLength = -1
		};
	}

	/// <summary>
	/// Downloads the upgrade file to the staging directory.
	/// </summary>
	public async Task<string> DownloadAsync(UpgradeResolveResult resolveResult, IProgress<(long BytesRead, long TotalBytes)> progress, CancellationToken cancellationToken)
	{
		// Linked so that both CancelDownload and the caller's token stop the transfer. The source
		// is replaced on each call, and the previous one is disposed with its link.
		_cts?.Dispose();
		_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		var token = _cts.Token;

		var downloadDir = GetUpgradeStagingDirectory();
		var extension = resolveResult.IsMsi ? ".msi" : ".exe";
		// The server's file name is used when given. The extension from IsMsi applies only to the
		// default name.
		var fileName = resolveResult.ContentDispositionFilename ?? $"OOShutUp10Premium_Setup{extension}";

		// Path separators are invalid file-name characters, so "a/b.msi" becomes "a_b.msi".
		foreach (var invalidChar in Path.GetInvalidFileNameChars())
		{
			fileName = fileName.Replace(invalidChar, '_');
		}

		var filePath = Path.Combine(downloadDir, fileName);
		// Recorded before the request so Cleanup can also remove a partly written file.
		_downloadedFilePath = filePath;

		using var downloadClient = new HttpClient();
		downloadClient.DefaultRequestHeaders.UserAgent.ParseAdd("IxlaRa-Promotion/1.0");

		using var response = await downloadClient.GetAsync(resolveResult.ResolvedUri, HttpCompletionOption.ResponseHeadersRead, token);
		response.EnsureSuccessStatusCode();

		// Falls back to the HEAD length. TotalBytes is -1 when neither response gave one, so
		// progress handlers must not divide by it.
		var totalBytes = response.Content.Headers.ContentLength ?? resolveResult.ContentLength;
		await using var contentStream = await response.Content.ReadAsStreamAsync(token);
		// FileMode.Create overwrites an earlier download of the same name.
		await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

		var buffer = new byte[81920];
		var totalRead = 0L;
		int bytesRead;

		while ((bytesRead = await contentStream.ReadAsync(buffer, token)) > 0)
		{
			await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), token);
			totalRead += bytesRead;
			// Reported after every chunk of up to 81920 bytes.
			progress.Report((totalRead, totalBytes));
		}

		return filePath;
	}

	/// <summary>
	/// Returns <c>true</c> when the downloaded file passes the <see cref="AuthenticateTools.IsTrusted"/> check
	/// and its Authenticode signer subject contains <c>O=O&amp;O Software GmbH</c>.
	/// </summary>
	public bool VerifySignature(string filePath)
	{
		try
		{
			// Both checks must pass: the WinVerifyTrust result and the signer subject. An unsigned
			// file makes CreateFromSignedFile throw, which also returns false.
			if (!AuthenticateTools.IsTrusted(filePath))
			{
				return false;
			}

			// Validate Authenticode signer subject from the PE header.
			using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
			// Case-insensitive substring match on the organisation field of the signer's subject.
			return cert.Subject.Contains("O=O&O Software GmbH", StringComparison.OrdinalIgnoreCase);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Launches the downloaded installer via the shell.
	/// </summary>
	public void LaunchInstaller(string filePath, bool isMsi)
	{
		// UseShellExecute lets the shell show any elevation prompt the installer asks for.
		if (isMsi)
		{
			Process.Start(new ProcessStartInfo
			{
				FileName = "msiexec",
				Arguments = $"/i \"{filePath}\"",
				UseShellExecute = true
			});
		}
		else
		{
			Process.Start(new ProcessStartInfo
			{
				FileName = filePath,
				UseShellExecute = true
			});
		}
	}

	/// <summary>
	/// Cancels a running download.
	/// </summary>
	public void CancelDownload()
	{
		_cts?.Cancel();
	}

	/// <summary>
	/// Best-effort deletion of the downloaded file.
	/// </summary>
	public void Cleanup()
	{
		try
		{
			if (_downloadedFilePath != null && File.Exists(_downloadedFilePath))
			{
				File.Delete(_downloadedFilePath);
			}
		}
		catch
		{
			// Best-effort cleanup.
		}
	}

	public void Dispose()
	{
		// _cts exists only after a DownloadAsync call.
		_cts?.Dispose();
		_httpClient.Dispose();
	}

	/// <summary>
	/// Returns the directory used for upgrade downloads: the configured directory when it can be
	/// created, otherwise a folder in the temp directory.
	/// </summary>
	private string GetUpgradeStagingDirectory()
	{
		if (!string.IsNullOrWhiteSpace(_preferredDownloadDirectory))
		{
			try
			{
				Directory.CreateDirectory(_preferredDownloadDirectory);
				return _preferredDownloadDirectory;
			}
			catch
			{
				// Fall back to the temp folder below.
			}
		}

		// CreateDirectory does nothing when the folder already exists.
		var tempDir = Path.Combine(Path.GetTempPath(), "OOShutUp10Premium_Setup");
		Directory.CreateDirectory(tempDir);
		return tempDir;
	}

	internal static void ValidateDomain(Uri uri)
	{
		// Allows the domain itself or any subdomain. The leading dot in the suffix stops a host
		// that only ends in the same letters from passing.
		var host = uri.Host.ToLowerInvariant();

		if (!host.Equals(AllowedTopLevelDomain, StringComparison.Ordinal) &&
			!host.EndsWith(".oo-software.com", StringComparison.Ordinal))
		{
			throw new UntrustedDomainException(uri.Host);
		}
	}

	internal static bool IsBinaryContentType(string? contentType)
	{
		if (string.IsNullOrEmpty(contentType))
		{
			return false;
		}

		return contentType == "application/octet-stream" ||
			   contentType == "application/x-msi" ||
			   contentType == "application/x-msdownload" ||
			   contentType == "application/x-msdos-program";
	}

	internal static bool IsBinaryExtension(Uri uri, string? contentDispositionFilename)
	{
		var path = uri.AbsolutePath.ToLowerInvariant();

		// The path is lowercased before the check, so ".MSI" also counts. It is checked before the
		// Content-Disposition name.
		if (path.EndsWith(".msi") || path.EndsWith(".exe"))
		{
			return true;
		}

		if (!string.IsNullOrEmpty(contentDispositionFilename))
		{
			var lower = contentDispositionFilename.ToLowerInvariant();
			return lower.EndsWith(".msi") || lower.EndsWith(".exe");
		}

		return false;
	}

	internal static bool IsMsiExtension(Uri uri, string? contentDispositionFilename)
	{
		var path = uri.AbsolutePath.ToLowerInvariant();

		if (path.EndsWith(".msi"))
		{
			return true;
		}

		return contentDispositionFilename != null && contentDispositionFilename.ToLowerInvariant().EndsWith(".msi");
	}
}
