using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection.PortableExecutable;
using System.Text;

namespace RENDAREN.Crash;

/// <summary>A local image symbol store a Microsoft CDB can use as its symbol path, filled on demand.</summary>
/// <remarks>
/// <para>
/// Each module is fetched from the public Microsoft symbol server and written into a local folder. A file that
/// is already there is used as it is.
/// </para>
/// <para>
/// The folder is laid out exactly as a symbol store is, in the <c>file/key/file</c> arrangement, and every folder
/// that now holds a file is reported in <see cref="Folders"/>.
/// </para>
/// </remarks>
public sealed class SymbolStore : IDisposable
{
	/// <summary>The largest one symbol file is allowed to be, against a stream that keeps arriving.</summary>
	internal const Int64 MaxSymbolFileBytes = 256L * 1024 * 1024;

	/// <summary>The public Microsoft symbol store CDB names as its server.</summary>
	private static readonly Uri Server = new Uri("https://msdl.microsoft.com/download/symbols/");

	/// <summary>The folder the store is built under.</summary>
	private readonly String folder;

	/// <summary>Fetches from the symbol server.</summary>
	private readonly HttpClient client;

	/// <summary>Receives progress lines, or <c>null</c>.</summary>
	private readonly Action<String>? progress;

	/// <summary>The modules the store had no file for, for the crash report to say so.</summary>
	private readonly SortedSet<String> missing;

	/// <summary>The folders that now live in the store, handed to the engine as its symbol path.</summary>
	private readonly HashSet<String> folders;

	/// <summary>The one deadline every download of this store runs under.</summary>
	private readonly CancellationTokenSource limit;

	/// <summary>One reason the store stopped trying, or <c>null</c>.</summary>
	/// <remarks>
	/// Set when a download fails: a file over the size limit, the time limit running out, or a network or disk
	/// error. Once set, no further file is downloaded, so later modules do not add more failures to the same
	/// warning.
	/// </remarks>
	public String? Failure { get; private set; }

	/// <summary>Initializes the store over <paramref name="folder"/>.</summary>
	public SymbolStore(String folder, HttpMessageHandler? handler = null, Action<String>? progress = null)
	{
		this.folder = folder;
		this.progress = progress;
		missing = new SortedSet<String>(StringComparer.OrdinalIgnoreCase);
		folders = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
		limit = new CancellationTokenSource(TimeSpan.FromMinutes(2));
		HttpMessageHandler transport = handler ?? new HttpClientHandler {
			DefaultProxyCredentials = CredentialCache.DefaultCredentials
		};
		client = new HttpClient(transport) { Timeout = Timeout.InfiniteTimeSpan };
		client.DefaultRequestHeaders.UserAgent.ParseAdd("RENDAREN.Crash");
	}

	/// <summary>Gets the folders this session built, as one symbol path entry each.</summary>
	public IReadOnlyCollection<String> Folders => this.folders;

	/// <summary>Gets the modules the store had nothing for.</summary>
	public IReadOnlyCollection<String> Missing => this.missing;

	/// <summary>Gets the store's key for one PDB.</summary>
	/// <remarks>
	/// GUID without its dashes in upper case, then the age in upper-case hexadecimal, exactly as the symbol
	/// store is keyed.
	/// </remarks>
	/// <returns>The key the symbol store is indexed by.</returns>
	public static String PdbKey(Guid id, UInt32 age) => id.ToString("N").ToUpperInvariant() + age.ToString("X");

	/// <summary>Gets the store's key for one image.</summary>
	/// <remarks>Timestamp as eight upper-case hexadecimal digits, then size in lower-case hexadecimal.</remarks>
	/// <returns>The key the symbol store is indexed by.</returns>
	public static String ImageKey(UInt32 timestamp, UInt32 size) => timestamp.ToString("X8") + size.ToString("x");

	/// <summary>Gets one module, downloading what is missing and recording what is not there.</summary>
	/// <remarks>
	/// <para>
	/// The image is fetched under its timestamp and size unless the module already has one. The PDB is fetched
	/// under the signature the request names or, failing that, the one the fetched image names.
	/// </para>
	/// <para>A file already present under this folder is never fetched again for the same key.</para>
	/// </remarks>
	/// <param name="module">The module to resolve.</param>
	public void Fetch(SymbolRequest module)
	{
		progress?.Invoke(String.Format(Strings.Progress_Module, module.Module));

		string? image = module.HasImage ? null : Get(Path.GetFileName(module.Image), ImageKey(module.Timestamp, module.Size));

		(String? file, String? key) pdb = module.Pdb?.Length > 0
			? (Path.GetFileName(module.Pdb), PdbKey(module.PdbId, module.PdbAge))
			: image is not null
				? PdbOf(image)
				: (null, null);

		if ((pdb.file is null || pdb.key is null || Get(pdb.file, pdb.key) is null) && Failure is null)
		{
			this.missing.Add(module.Module);
		}
	}

	/// <summary>Gets the PDB a module names.</summary>
	/// <param name="image">The module file, an already verified copy in the store.</param>
	/// <returns>The PDB's file name and key, or nothing when the file names none.</returns>
	public static (String? File, String? Key) PdbOf(String image)
	{
		try
		{
			using FileStream input = File.OpenRead(image);
			using PEReader reader = new PEReader(input);

			foreach (DebugDirectoryEntry entry in reader.ReadDebugDirectory())
			{
				if (entry.Type != DebugDirectoryEntryType.CodeView)
				{
					continue;
				}

				CodeViewDebugDirectoryData data = reader.ReadCodeViewDebugDirectoryData(entry);

				return (Path.GetFileName(data.Path), PdbKey(data.Guid, unchecked((UInt32)data.Age)));
			}
		}
		catch (Exception error) when (error is IOException or BadImageFormatException or InvalidOperationException)
		{
			// A module whose header does not parse has no symbol to ask for.
		}

		return (null, null);
	}

	/// <summary>Gets one file into the store and tells the caller where it lies.</summary>
	/// <returns>The file's path, or <c>null</c> when it could not be had.</returns>
	private String? Get(String file, String key)
	{
		if (file.Length is 0 || file == "." || file == ".." || file != Path.GetFileName(file) || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
		{
			// A file name that would escape the store never names one.
			return null;
		}

		String target = Path.Combine(this.folder, file, key, file);

		if (File.Exists(target))
		{
			progress?.Invoke(String.Format(Strings.Progress_CacheHit, file));
		}

		if (!File.Exists(target) && (Failure is not null || !DownloadAsync(file, key, target).GetAwaiter().GetResult()))
		{
			return null;
		}

		this.folders.Add(Path.GetDirectoryName(target)!);

		return target;
	}

	/// <summary>Copies one file out of the symbol server into the store, atomically.</summary>
	/// <remarks>
	/// <para>
	/// The file is written under a random name first and moved into place only once it is whole and verified,
	/// so a stopped download never leaves a partial file a later run would keep.
	/// </para>
	/// <para>
	/// The body is streamed under the store's one deadline, so a symbol service that sends its status line and
	/// then goes quiet ends the attempt as the two minutes expire. Every failure here is contained: a refused
	/// connection, an oversized file and a full disk all become the warning the crash report carries.
	/// </para>
	/// </remarks>
	private async Task<Boolean> DownloadAsync(String file, String key, String target)
	{
		String name = Uri.EscapeDataString(file);
		String part = target + "." + Path.GetRandomFileName();

		try
		{
			progress?.Invoke(String.Format(Strings.Progress_Request, file, Server.Host));

			using HttpResponseMessage response = await this.client.GetAsync(
				new Uri(Server, $"{name}/{key}/{name}"), HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);

			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				progress?.Invoke(String.Format(Strings.Progress_NotFound, file));
				return false;
			}

			response.EnsureSuccessStatusCode();

			// A declared size above the cap is refused before any bytes are written under the store.
			if (response.Content.Headers.ContentLength > MaxSymbolFileBytes)
			{
				throw new InvalidDataException("Symbol file exceeds the download size limit.");
			}

			Directory.CreateDirectory(Path.GetDirectoryName(target)!);

			// The byte count is checked on every read, since the declared length need not match what arrives.
			using (Stream body = await response.Content.ReadAsStreamAsync(limit.Token).ConfigureAwait(false))
			using (FileStream output = File.Create(part))
			{
				Byte[] buffer = new Byte[81920];
				Int64 received = 0;
				Stopwatch clock = Stopwatch.StartNew();

				for (Int32 read; (read = await body.ReadAsync(buffer, limit.Token).ConfigureAwait(false)) != 0;)
				{
					if (read > MaxSymbolFileBytes - received)
					{
						throw new InvalidDataException("Symbol file exceeds the download size limit.");
					}

					await output.WriteAsync(buffer.AsMemory(0, read), limit.Token).ConfigureAwait(false);
					received += read;

					if (clock.ElapsedMilliseconds >= 500)
					{
						Report(file, response, received);
						clock.Restart();
					}
				}

				// The last report is the completed figure, so a file under the interval is still counted.
				Report(file, response, received);
			}

			if (!Genuine(part))
			{
				// A reply that is neither an executable nor a PDB is not kept.
				progress?.Invoke(String.Format(Strings.Progress_InvalidFile, file));
				return false;
			}

			File.Move(part, target, overwrite: true);
			progress?.Invoke(String.Format(Strings.Progress_Downloaded, file));
			return true;
		}
		catch (InvalidDataException error)
		{
			// An oversized download stops every later download too, not only this one.
			Failure = error.Message;
			progress?.Invoke(String.Format(Strings.Warning_SymbolsFailed, Failure));
			return false;
		}
		catch (OperationCanceledException)
		{
			Failure = Strings.Symbols_TimeLimit;
			progress?.Invoke(Failure);
			return false;
		}
		catch (Exception error) when (error is HttpRequestException or IOException or UnauthorizedAccessException)
		{
			Failure = error.Message;
			progress?.Invoke(String.Format(Strings.Warning_SymbolsFailed, Failure));
			return false;
		}
		finally
		{
			try
			{
				File.Delete(part);
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException)
			{
			}
		}
	}

	/// <summary>Gets whether the file starts as a portable executable or an MSF program database.</summary>
	private static Boolean Genuine(String path)
	{
		Span<Byte> first = stackalloc Byte[19];

		using FileStream file = File.OpenRead(path);
		Int32 got = file.ReadAtLeast(first, first.Length, throwOnEndOfStream: false);

		// An executable opens with the DOS header's MZ mark and a PDB with the MSF signature.
		return (got >= 2 && first[0] == (Byte)'M' && first[1] == (Byte)'Z')
			|| Encoding.ASCII.GetString(first[..got]) == "Microsoft C/C++ MSF";
	}

	/// <summary>Reports how far a download has come.</summary>
	/// <remarks>
	/// The megabytes read so far are counted as the bytes arrive, and the total is the one the reply named, or
	/// the unknown-size text when the reply named no length.
	/// </remarks>
	private void Report(String file, HttpResponseMessage response, Int64 received)
	{
		if (this.progress is null)
		{
			return;
		}

		String? length = response.Content.Headers.ContentLength is { } size ? $"{size / 1048576.0:N1} MiB" : null;
		this.progress(String.Format(Strings.Progress_Download, file, received / 1048576.0, length ?? Strings.Progress_UnknownSize));
	}

	/// <summary>Releases the connection.</summary>
	public void Dispose()
	{
		this.client.Dispose();
		this.limit.Dispose();
	}
}
