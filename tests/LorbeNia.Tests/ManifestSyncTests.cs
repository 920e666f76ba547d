/*
 * Drives ManifestSync against a ContentServer with a manifest the tests build themselves. Each
 * test gets a new instance, so a fresh server and its own temporary root. Publish puts file bodies
 * and manifest.json on the server, Sync runs one pass into the install folder, and the tests then
 * check the files on disk, the log lines and the result. Removing a served file before a later
 * sync shows whether that sync fetched anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace LorbeNia.Tests
{
	// Play Now and Verify, through ManifestSync as MainForm.RunSyncAsync calls it.
	public sealed class ManifestSyncTests : IDisposable
	{
		private readonly ContentServer m_Server = new ContentServer();
		/// <summary>
		/// A new GUID per instance keeps parallel tests from sharing an install folder.
		/// </summary>
		private readonly string m_Root = Path.Combine( Path.GetTempPath(), "LorbeNia.Tests." + Guid.NewGuid().ToString( "N" ) );
		private readonly List<string> m_Log = new List<string>();

		private string InstallDirectory => Path.Combine( m_Root, "install" );

		/// <summary>
		/// Every file is listed with its size and lower-case hex SHA-256, in the same form
		/// ManifestSync compares against; Version is always "7".
		/// </summary>
		private void Publish( string notes, params (string Path, string Text)[] files )
		{
			var manifest = new ContentManifest { Version = "7", Notes = notes };
			foreach ( var (path, text) in files )
			{
				var bytes = Encoding.UTF8.GetBytes( text );
				m_Server.Files["/content/" + path] = bytes;
				manifest.Files.Add( new ManifestFile { Path = path, Size = bytes.Length, Sha256 = BitConverter.ToString( SHA256.Create().ComputeHash( bytes ) ).Replace( "-", "" ).ToLowerInvariant() } );
			}
			m_Server.Files["/content/manifest.json"] = Encoding.UTF8.GetBytes( JsonSerializer.Serialize( manifest ) );
		}

		/// <summary>
		/// The base ends at "/content", so ManifestSync requests "/content/manifest.json" and
		/// "/content/&lt;path&gt;", the keys Publish fills.
		/// </summary>
		private Task<bool> Sync( bool fullVerify ) => new ManifestSync( m_Server.BaseUrl + "/content", InstallDirectory, m_Log.Add ).SyncAsync( fullVerify );

		private string Installed( string path ) => File.ReadAllText( Path.Combine( InstallDirectory, path ) );

		[Fact]
		public async Task PlayNowDownloadsEveryFileThenFindsNothingToDownload()
		{
			// The space and the subfolder check path unescaping and creation of nested folders.
			Publish( "New bank.", ("ClassicUO.exe", "client"), ("Data/map 0.mul", "map") );

			Assert.True( await Sync( fullVerify: false ) );
			Assert.Equal( "client", Installed( "ClassicUO.exe" ) );
			Assert.Equal( "map", Installed( "Data/map 0.mul" ) );
			Assert.Contains( "\"Version\": \"7\"", Installed( "manifest.json" ) );
			Assert.Contains( "Sync complete (version 7).", m_Log );
			Assert.Contains( "Patch 7: New bank.", m_Log );

			// Nothing may be fetched again: a download would now fail.
			m_Server.Files.Remove( "/content/ClassicUO.exe" );
			Assert.True( await Sync( fullVerify: false ) );
			Assert.Contains( "Up to date (version 7).", m_Log );
		}

		[Fact]
		public async Task VerifyRedownloadsAChangedFileThatTheCachedSyncTrusts()
		{
			Publish( "", ("ClassicUO.exe", "client") );
			Assert.True( await Sync( fullVerify: false ) );
			File.WriteAllText( Path.Combine( InstallDirectory, "ClassicUO.exe" ), "broken" );

			// Without full verify the edited file stays in place, even though its hash no longer
			// matches the manifest.
			Assert.True( await Sync( fullVerify: false ) );
			Assert.Equal( "broken", Installed( "ClassicUO.exe" ) );

			// Full verify hashes the installed file, finds a mismatch and downloads it again.
			Assert.True( await Sync( fullVerify: true ) );
			Assert.Equal( "client", Installed( "ClassicUO.exe" ) );

			// The manifest's lower-case hex matches the file now on disk: nothing is fetched again.
			m_Server.Files.Remove( "/content/ClassicUO.exe" );
			Assert.True( await Sync( fullVerify: true ) );
		}

		[Fact]
		public async Task UnreachableServerOrFailedDownloadReturnsFalse()
		{
			Publish( "", ("ClassicUO.exe", "client") );
			// The manifest still lists the file, but its download now answers 404.
			m_Server.Files.Remove( "/content/ClassicUO.exe" );
			Assert.False( await Sync( fullVerify: false ) );
			Assert.Contains( m_Log, line => line.StartsWith( "Failed to download ClassicUO.exe" ) );

			// With the listener closed, even the manifest request fails.
			m_Server.Dispose();
			Assert.False( await Sync( fullVerify: false ) );
			Assert.Contains( m_Log, line => line.StartsWith( "Could not reach the content server" ) );
		}

		[Fact]
		public async Task EntryOutsideTheInstallDirectoryIsRefused()
		{
			// "../x" resolves to m_Root/x, one level above the install folder.
			Publish( "", ("../x", "outside") );

			await Assert.ThrowsAsync<InvalidOperationException>( () => Sync( fullVerify: false ) );
			// The refusal has to come before anything is written outside the folder.
			Assert.False( File.Exists( Path.Combine( m_Root, "x" ) ) );
		}

		public void Dispose()
		{
			m_Server.Dispose();
			// The root exists only once a sync has created the install folder under it.
			if ( Directory.Exists( m_Root ) )
				Directory.Delete( m_Root, true );
		}
	}
}
