// Stand-in for the game client ClassicUO.exe that the launcher's Play Now starts: reads settings.json
// from its working directory and writes one line, to the console and to ClassicUO.log there, saying
// that it started and which server it was given. It connects to nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace ClassicUO
{
	internal static class Program
	{
		private static void Main()
		{
			var settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>( File.ReadAllText( "settings.json" ) );
			var line = $"ClassicUO stand-in started; server ip {settings["ip"]}, port {settings["port"]}.";
			Console.WriteLine( line );
			File.AppendAllText( "ClassicUO.log", DateTime.Now.ToString( "s" ) + " " + line + Environment.NewLine );
		}
	}
}
