using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace LorbeNia.Tests
{
	// Only the branches that swap nothing: under dotnet test the swap could name the test host's own exe.
	public sealed class LauncherSelfUpdateTests
	{
		private readonly List<string> m_Log = new List<string>();

		private async Task<bool> CheckAgainst( string manifestJson, bool reachable = true )
		{
			using var server = new ContentServer();
			// Disposing before the request leaves the port closed; the files added below are never
			// served.
			if ( !reachable )
				server.Dispose();
			server.Files["/launcher/manifest.json"] = Encoding.UTF8.GetBytes( manifestJson.Replace( "BASE", server.BaseUrl ) );
			server.Files["/launcher/LorbeNia.exe"] = Encoding.UTF8.GetBytes( "new launcher" );
			return await LauncherSelfUpdate.CheckAndApplyAsync( server.BaseUrl + "/launcher/manifest.json", m_Log.Add );
		}

		[Fact]
		public async Task UnreachableManifestReturnsFalse()
		{
			Assert.False( await CheckAgainst( "", reachable: false ) );
			Assert.Contains( m_Log, line => line.StartsWith( "Launcher update check failed" ) );
		}

		[Fact]
		public async Task VersionThatIsNotNewerIsUpToDate()
		{
			Assert.False( await CheckAgainst( "{ \"Version\": \"0.0.0.0\", \"Url\": \"BASE/launcher/LorbeNia.exe\", \"Sha256\": \"\" }" ) );
			Assert.Contains( m_Log, line => line.StartsWith( "Launcher is up to date" ) );
		}

		[Fact]
		public async Task NewerVersionWithAWrongHashIsNotApplied()
		{
			// "00" can never equal the 64-character hex digest of the downloaded bytes, so the
			// newer version is rejected.
			Assert.False( await CheckAgainst( "{ \"Version\": \"999.0.0.0\", \"Url\": \"BASE/launcher/LorbeNia.exe\", \"Sha256\": \"00\" }" ) );
			Assert.Contains( m_Log, line => line.StartsWith( "Downloaded update failed hash verification" ) );
		}
	}
}
