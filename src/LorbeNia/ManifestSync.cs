using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LorbeNia
{
	public sealed class ManifestSync
	{
		private static readonly HttpClient Http = new HttpClient();
		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

		private readonly string m_ContentBaseUrl;
		private readonly string m_InstallDirectory;
		private readonly Action<string> m_Log;

		public ManifestSync( string contentBaseUrl, string installDirectory, Action<string> log )
		{
			// Trimming lets "…/content/" and "…/content" both produce a single slash before
			// "/manifest.json".
			m_ContentBaseUrl = contentBaseUrl.TrimEnd( '/' );
			m_InstallDirectory = installDirectory;
			m_Log = log;
		}

		private string LocalManifestPath => Path.Combine( m_InstallDirectory, "manifest.json" );

		/// <summary>
		/// Fetches the remote manifest, figures out which files are new/changed, and downloads them.
		///
		/// Two modes, chosen via <paramref name="fullVerify"/>:
		///   • false (normal Play Now path) — diffs against the last manifest.json we wrote locally,
		///     i.e. the server sha256 values of what we downloaded, not hashes from disk. This is far
		///     faster (no local hashing) but trusts the cache: a file that got corrupted OUTSIDE of a
		///     launcher sync will go unnoticed until its server hash changes, or you use Verify.
		///   • true (Verify button) — ignores the local manifest cache entirely and re-hashes every
		///     local file against the remote list, re-downloading any mismatch/missing file. Slow,
		///     but the only way to actually prove the install matches the server byte-for-byte.
		/// </summary>
		public async Task<bool> SyncAsync( bool fullVerify, CancellationToken cancellationToken = default )
		{
			ContentManifest remote;
			try
			{
				var url = m_ContentBaseUrl + "/manifest.json";
				m_Log( "Checking " + url + " ..." );
				var json = await Http.GetStringAsync( url, cancellationToken );
				remote = JsonSerializer.Deserialize<ContentManifest>( json, JsonOptions ) ?? throw new InvalidOperationException( "Empty manifest." );
			}
			catch ( Exception ex )
			{
				m_Log( "Could not reach the content server: " + ex.Message );
				return false;
			}

			// A missing or unreadable local manifest becomes null, which makes the cached diff
			// download every file.
			var local = LoadLocalManifest();

			// Hashing or diffing runs off the UI thread; the token only stops it if it has not yet
			// started.
			var toDownload = await Task.Run( () => fullVerify
				? DiffByRealHash( remote )
				: DiffByCachedManifest( remote, local ), cancellationToken );

			if ( toDownload.Count == 0 )
			{
				m_Log( "Up to date (version " + remote.Version + ")." );
				// Saved even when nothing is downloaded, so after a Verify that finds everything
				// matching, the cache reflects the server.
				SaveLocalManifest( remote );
				if ( !string.IsNullOrWhiteSpace( remote.Notes ) )
					m_Log( "Patch " + remote.Version + ": " + remote.Notes );
				return true;
			}

			m_Log( $"{toDownload.Count} file(s) to download/update out of {remote.Files.Count}." );

			var done = 0;
			foreach ( var file in toDownload )
			{
				cancellationToken.ThrowIfCancellationRequested();

				var localPath = ToLocalPath( file.Path );
				var dir = Path.GetDirectoryName( localPath );
				// A root-level entry has no directory part, so there is nothing to create.
				if ( !string.IsNullOrEmpty( dir ) )
					Directory.CreateDirectory( dir );

				var fileUrl = m_ContentBaseUrl + "/" + EscapePathForUrl( file.Path );

				try
				{
					// Stream straight to disk rather than buffering the whole file in memory
					// first -- some content files are large.
					using var response = await Http.GetStreamAsync( fileUrl, cancellationToken );
					// File.Create truncates any existing file, so a changed file is replaced
					// rather than appended to.
					using var outFile = File.Create( localPath );
					await response.CopyToAsync( outFile, cancellationToken );
				}
				catch ( Exception ex )
				{
					m_Log( "Failed to download " + file.Path + ": " + ex.Message );
					// Returning before SaveLocalManifest keeps the old cache, so files not yet
					// fetched are still seen as changed next run.
					return false;
				}

				done++;
				// With 25 files, progress is logged at 10, 20 and 25.
				if ( done % 10 == 0 || done == toDownload.Count )
					m_Log( $"  {done}/{toDownload.Count} downloaded..." );
			}

			// The cache is written only after every download succeeded.
			SaveLocalManifest( remote );
			m_Log( "Sync complete (version " + remote.Version + ")." );
			if ( !string.IsNullOrWhiteSpace( remote.Notes ) )
				m_Log( "Patch " + remote.Version + ": " + remote.Notes );
			return true;
		}

		// ------------------------------------------------------------
		// Change-detection strategies.
		// ------------------------------------------------------------

		/// <summary>
		/// Normal Play Now path: compare the server's manifest against the manifest.json WE last
		/// wrote after a successful sync. No local hashing at all -- everything we know about
		/// "what we already have" comes from our own cache file, plus a check that each file still
		/// exists. Fast, but only as accurate as the cache is; see <see cref="DiffByRealHash"/> for
		/// the slow, authoritative alternative used by the Verify button.
		/// </summary>
		private List<ManifestFile> DiffByCachedManifest( ContentManifest remote, ContentManifest local )
		{
			// Two cached entries with the same Path make ToDictionary throw, which fails the whole
			// sync.
			var localLookup = (local?.Files ?? new List<ManifestFile>()).ToDictionary( f => f.Path, f => f.Sha256 );

			var toDownload = new List<ManifestFile>();
			foreach ( var file in remote.Files )
			{
				// Also re-fetch if the file is somehow missing from disk despite still
				// being recorded in our cache as present.
				var onDisk = File.Exists( ToLocalPath( file.Path ) );
				// Both hashes come from the server manifest text, so they are compared exactly.
				if ( !onDisk || !localLookup.TryGetValue( file.Path, out var cachedSha ) || cachedSha != file.Sha256 )
					toDownload.Add( file );
			}

			return toDownload;
		}

		/// <summary>
		/// "Verify" path: ignore the local manifest cache entirely and re-hash every file on
		/// disk against the remote list. Anything missing or hash-mismatched is re-downloaded.
		/// This is the only way to actually prove the local install matches the server
		/// byte-for-byte -- the fix-everything option.
		/// </summary>
		private List<ManifestFile> DiffByRealHash( ContentManifest remote )
		{
			var toDownload = new List<ManifestFile>();
			foreach ( var file in remote.Files )
			{
				var localPath = ToLocalPath( file.Path );

				// A missing file is added without hashing; only existing files are read.
				if ( !File.Exists( localPath ) || !string.Equals( ComputeSha256( localPath ), file.Sha256, StringComparison.OrdinalIgnoreCase ) )
					toDownload.Add( file );
			}

			return toDownload;
		}

		// ------------------------------------------------------------
		// Hashing / path helpers.
		// ------------------------------------------------------------

		private static string ComputeSha256( string path )
		{
			using var sha = SHA256.Create();
			using var stream = File.OpenRead( path );
			// The file is streamed into the hash, so large files are not loaded into memory.
			return Convert.ToHexString( sha.ComputeHash( stream ) );
		}

		private string ToLocalPath( string manifestRelativePath )
		{
			// Manifest always uses '/'; local filesystem uses the OS separator.
			var baseDir = Path.GetFullPath( string.IsNullOrEmpty( m_InstallDirectory ) ? "." : m_InstallDirectory );
			// GetFullPath collapses ".." segments, so "../x" resolves outside the install
			// directory and is rejected below.
			var fullPath = Path.GetFullPath( Path.Combine( baseDir, manifestRelativePath.Replace( '/', Path.DirectorySeparatorChar ) ) );

			// Every manifest entry must resolve to a location inside the install directory.
			var root = baseDir.EndsWith( Path.DirectorySeparatorChar ) ? baseDir : baseDir + Path.DirectorySeparatorChar;
			if ( !fullPath.StartsWith( root, StringComparison.OrdinalIgnoreCase ) )
				throw new InvalidOperationException( "Manifest entry points outside the install directory: " + manifestRelativePath );

			return fullPath;
		}

		/// <summary>
		/// Path segments are escaped individually but joined with a literal '/', so the
		/// server's HTTP path separator is never itself percent-encoded.
		/// </summary>
		private static string EscapePathForUrl( string relativePath )
		{
			// For example "Data/My File.mul" becomes "Data/My%20File.mul".
			return string.Join( '/', relativePath.Split( '/' ).Select( Uri.EscapeDataString ) );
		}

		private ContentManifest LoadLocalManifest()
		{
			if ( !File.Exists( LocalManifestPath ) )
				return null;

			try
			{
				var json = File.ReadAllText( LocalManifestPath );
				return JsonSerializer.Deserialize<ContentManifest>( json, JsonOptions );
			}
			catch
			{
				return null;
			}
		}

		private void SaveLocalManifest( ContentManifest manifest )
		{
			var json = JsonSerializer.Serialize( manifest, new JsonSerializerOptions { WriteIndented = true } );
			// Creates the install directory in case no file has been written to it yet.
			Directory.CreateDirectory( m_InstallDirectory );
			File.WriteAllText( LocalManifestPath, json );
		}
	}
}
