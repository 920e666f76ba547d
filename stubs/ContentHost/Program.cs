// Stand-in for the launcher's content and update web host (ContentBaseUrl, LauncherManifestUrl in
// launcher-settings.json). Serves one folder over HTTP on 127.0.0.1:
//   ContentHost <port> <folder> <content version> <patch notes>
//   /content/manifest.json   computed from the files under <folder>/content at request time
//   /content/<path>          that file
//   /launcher/manifest.json  computed from <folder>/launcher/LorbeNia.exe, when it is there
//   /launcher/LorbeNia.exe   that file
// Anything else is 404.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

var root = Path.GetFullPath( args[1] );
var contentDir = Path.Combine( root, "content" );
var launcherExe = Path.Combine( root, "launcher", "LorbeNia.exe" );
var baseUrl = "http://127.0.0.1:" + args[0];

var listener = new HttpListener();
listener.Prefixes.Add( baseUrl + "/" );
listener.Start();
Console.WriteLine( "Serving " + root + " at " + baseUrl );

while ( true )
{
	var context = listener.GetContext();
	var path = Uri.UnescapeDataString( context.Request.Url!.AbsolutePath );
	try
	{
		byte[]? body = null;
		if ( path == "/content/manifest.json" )
			body = JsonSerializer.SerializeToUtf8Bytes( new { Version = args[2], GeneratedAt = DateTime.UtcNow.ToString( "o" ), Notes = args[3], Files = ContentFiles() } );
		else if ( path == "/launcher/manifest.json" && File.Exists( launcherExe ) )
			body = JsonSerializer.SerializeToUtf8Bytes( new { Version = FileVersionInfo.GetVersionInfo( launcherExe ).FileVersion, Url = baseUrl + "/launcher/LorbeNia.exe", Sha256 = Sha256( launcherExe ) } );
		else if ( path == "/launcher/LorbeNia.exe" && File.Exists( launcherExe ) )
			body = File.ReadAllBytes( launcherExe );
		else if ( path.StartsWith( "/content/" ) )
		{
			var file = Path.GetFullPath( Path.Combine( contentDir, path.Substring( "/content/".Length ) ) );
			if ( file.StartsWith( contentDir + Path.DirectorySeparatorChar ) && File.Exists( file ) )
				body = File.ReadAllBytes( file );
		}

		context.Response.StatusCode = body == null ? 404 : 200;
		if ( body != null )
			context.Response.OutputStream.Write( body );
	}
	catch ( Exception ex )
	{
		context.Response.StatusCode = 500;
		Console.WriteLine( ex.Message );
	}
	Console.WriteLine( "GET " + path + " -> " + context.Response.StatusCode );
	context.Response.Close();
}

object[] ContentFiles() => Directory.EnumerateFiles( contentDir, "*", SearchOption.AllDirectories )
	.Select( f => new { Path = Path.GetRelativePath( contentDir, f ).Replace( '\\', '/' ), Size = new FileInfo( f ).Length, Sha256 = Sha256( f ) } )
	.ToArray<object>();

// Lower-case hex, the usual form of a SHA-256 listing.
static string Sha256( string path ) => Convert.ToHexString( SHA256.HashData( File.ReadAllBytes( path ) ) ).ToLowerInvariant();
