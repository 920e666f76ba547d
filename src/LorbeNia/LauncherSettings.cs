/*
 * Reads and writes launcher settings as indented JSON. Load returns defaults when the file is
 * missing, unreadable, malformed or deserializes to null, while Save lets write errors reach the
 * caller. Property initializers supply the defaults, so any property absent from the file keeps
 * its default.
 */
using System;
using System.IO;
using System.Text.Json;

namespace LorbeNia
{
	/// <summary>
	/// Launcher settings, stored as launcher-settings.json next to the launcher's own exe.
	/// </summary>
	internal sealed class LauncherSettings
	{
		private static readonly string SettingsPath = Path.Combine(
			AppContext.BaseDirectory,
			"launcher-settings.json" );

		public static LauncherSettings Load()
		{
			if ( !File.Exists( SettingsPath ) )
				return new LauncherSettings();

			try
			{
				var json = File.ReadAllText( SettingsPath );
				return JsonSerializer.Deserialize<LauncherSettings>( json ) ?? new LauncherSettings();
			}
			catch
			{
				// A corrupt file is left on disk and is only replaced by the next Save.
				return new LauncherSettings();
			}
		}

		public void Save()
		{
			var json = JsonSerializer.Serialize( this, new JsonSerializerOptions { WriteIndented = true } );
			File.WriteAllText( SettingsPath, json );
		}

		public string InstallDirectory { get; set; } = Path.Combine(
			AppContext.BaseDirectory,
			"TELMEREL Game (Do Not Delete)" );
		public string ContentBaseUrl { get; set; } = "https://launcher-host.example/content";
		public string LauncherManifestUrl { get; set; } = "https://launcher-host.example/launcher/manifest.json";
	}
}
