/*
 * Self-updates the launcher executable. CheckAndApplyAsync fetches a small JSON manifest and
 * compares its version with the running exe's file version. If the remote version is newer, it
 * downloads the binary, checks its SHA-256, renames the running exe to .old, moves the download
 * into its place and relaunches it. CleanupPreviousSwap runs on a later start to delete that .old
 * file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace LorbeNia
{
	public sealed class LauncherManifest
	{
		public string Version { get; set; } = string.Empty;
		public string Url { get; set; } = string.Empty;
		public string Sha256 { get; set; } = string.Empty;
	}

	public static class LauncherSelfUpdate
	{
		/// <summary>
		/// A single client serves both the manifest request and the binary download for the life of
		/// the process.
		/// </summary>
		private static readonly HttpClient Http = new HttpClient();
		/// <summary>
		/// Case-insensitive matching lets lowercase JSON keys such as "sha256" fill the PascalCase
		/// properties.
		/// </summary>
		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

		/// <summary>
		/// Checks the launcher's own update manifest and, if a newer version exists, downloads it and swaps
		/// in the new exe. Returns true if an update was applied (caller should relaunch / exit); false if
		/// already up to date or the check/download failed (caller should proceed with the current exe).
		/// </summary>
		public static async Task<bool> CheckAndApplyAsync( string launcherManifestUrl, Action<string> log )
		{
			LauncherManifest remote;
			try
			{
				log( "Checking for launcher updates (" + launcherManifestUrl + ") ..." );
				var text = await Http.GetStringAsync( launcherManifestUrl );
				// A JSON null literal deserializes to null, and the throw sends it to the same
				// catch, so it is logged and returns false like a network error.
				remote = JsonSerializer.Deserialize<LauncherManifest>( text, JsonOptions ) ?? throw new InvalidOperationException( "Empty launcher manifest." );
			}
			catch ( Exception ex )
			{
				log( "Launcher update check failed (continuing with the current version): " + ex.Message );
				return false;
			}

			var exePath = ExePath;
			var currentVersionText = FileVersionInfo.GetVersionInfo( exePath ).FileVersion ?? "0.0.0.0";

			var hasRemote = Version.TryParse( remote.Version, out var remoteVersion );
			var hasCurrent = Version.TryParse( currentVersionText, out var currentVersion );
			if ( !hasRemote || !hasCurrent || remoteVersion <= currentVersion )
			{
				log( "Launcher is up to date (v" + currentVersionText + ")." );
				return false;
			}

			log( $"New launcher version available: v{remote.Version} (current: v{currentVersionText}). Downloading..." );

			var newPath = exePath + ".new";
			try
			{
				var bytes = await Http.GetByteArrayAsync( remote.Url );
				// HashData returns 32 bytes, which ToHexString turns into 64 uppercase hex
				// characters, so the comparison with the manifest value ignores case.
				var actualSha = Convert.ToHexString( SHA256.HashData( bytes ) );
				if ( !string.Equals( actualSha, remote.Sha256, StringComparison.OrdinalIgnoreCase ) )
				{
					log( "Downloaded update failed hash verification -- aborting (keeping the current version)." );
					return false;
				}
				// The file is written only after the hash matches, so a rejected download leaves
				// no .new file.
				await File.WriteAllBytesAsync( newPath, bytes );
			}
			catch ( Exception ex )
			{
				log( "Failed to download launcher update: " + ex.Message );
				return false;
			}

			// Windows won't let us overwrite a running exe, but WILL let us rename it out
			// of the way first. Keep the .old copy around so the NEXT launch can clean it
			// up (see CleanupPreviousSwap), rather than trying to delete it now while this
			// process is still running from it.
			var oldPath = exePath + ".old";
			try
			{
				// A leftover .old that an earlier cleanup could not delete would make the first
				// Move fail, so it is removed first.
				if ( File.Exists( oldPath ) )
					File.Delete( oldPath );
				File.Move( exePath, oldPath );
				// The order matters: the running exe must give up its name before the new file can
				// take it.
				File.Move( newPath, exePath );
			}
			catch ( Exception ex )
			{
				// Put the running exe back if it was already moved aside, so the next start still finds it.
				if ( !File.Exists( exePath ) && File.Exists( oldPath ) )
					File.Move( oldPath, exePath );
				log( "Failed to apply launcher update: " + ex.Message );
				return false;
			}

			// Relaunch the new exe and tell the caller to shut down. Any failure here
			// AFTER the swap succeeded is non-fatal -- the update is already applied; the
			// user just needs to start the launcher themselves.
			try
			{
				Process.Start( new ProcessStartInfo( exePath ) { UseShellExecute = true } );
				log( $"Updated to v{remote.Version}. Restarting..." );
			}
			catch ( Exception ex )
			{
				log( $"Update applied (v{remote.Version}), but couldn't relaunch automatically: {ex.Message}. Please start the launcher again." );
			}

			// True is returned even when the relaunch failed, because the swap has already been
			// applied.
			return true;
		}

		/// <summary>
		/// Removes the `.old` copy left behind by a previous self-update swap, if any.
		/// </summary>
		public static void CleanupPreviousSwap( Action<string> log )
		{
			var oldPath = ExePath + ".old";
			if ( !File.Exists( oldPath ) )
				return;

			try
			{
				File.Delete( oldPath );
				log( "Cleaned up previous launcher update." );
			}
			catch
			{
				// The old process may still be mid-exit from the previous launch; try
				// again next time rather than failing this run.
			}
		}

		/// <summary>
		/// The entry assembly's location is tried first. The main module's file name is used only
		/// when that is null.
		/// </summary>
		private static string ExePath => System.Reflection.Assembly.GetEntryAssembly()?.Location
			?? Process.GetCurrentProcess().MainModule?.FileName
			?? throw new InvalidOperationException( "Could not determine the launcher's own exe path." );
	}
}
