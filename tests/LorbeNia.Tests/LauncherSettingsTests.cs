/*
 * Saves a chosen InstallDirectory and loads it back, then checks that a malformed
 * launcher-settings.json loads the defaults.
 */
using System;
using System.IO;
using Xunit;

namespace LorbeNia.Tests
{
	public sealed class LauncherSettingsTests
	{
		[Fact]
		public void SavedInstallDirectoryIsLoadedAndAnUnreadableFileLoadsTheDefaults()
		{
			var path = Path.Combine( AppContext.BaseDirectory, "launcher-settings.json" );
			try
			{
				var settings = LauncherSettings.Load();
				settings.InstallDirectory = Path.Combine( Path.GetTempPath(), "LorbeNia.Tests.chosen" );
				settings.Save();
				Assert.Equal( settings.InstallDirectory, LauncherSettings.Load().InstallDirectory );

				File.WriteAllText( path, "{ not json" );
				Assert.Equal( new LauncherSettings().InstallDirectory, LauncherSettings.Load().InstallDirectory );
			}
			finally
			{
				// Deleting the file keeps the saved directory from reaching later tests.
				File.Delete( path );
			}
		}
	}
}
