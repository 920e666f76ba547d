using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorbeNia
{
	public sealed class MainForm : Form
	{
		private readonly TextBox m_Log;
		private readonly Button m_PlayButton;
		private readonly Button m_VerifyButton;
		private readonly Button m_WebsiteButton;
		private readonly Button m_DiscordButton;
		private readonly Button m_SettingsButton;
		private readonly LauncherSettings m_Settings;
		/// <summary>
		/// The handlers are async void, so this flag, together with the disabled buttons, keeps a
		/// second operation from starting while one awaits.
		/// </summary>
		private bool m_OperationInProgress;

		public MainForm()
		{
			m_Settings = LauncherSettings.Load();

			Text = "UO RL Launcher";
			Width = 640;
			Height = 460;
			StartPosition = FormStartPosition.CenterScreen;
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			// The window icon is taken from the running exe.
			Icon = Icon.ExtractAssociatedIcon( Application.ExecutablePath );

			// Brand colors.
			var darkBrown = Color.FromArgb( 20, 16, 12 ); // #14100C
			var panelBrown = Color.FromArgb( 36, 29, 22 ); // #241D16
			var gold = Color.FromArgb( 201, 162, 75 ); // #C9A24B
			var parchment = Color.FromArgb( 232, 223, 208 ); // #E8DFD0

			BackColor = darkBrown;

			// Background art, drawn behind whatever panels/logs we lay on top. Loaded
			// from the assembly's embedded resources directly, and a missing image
			// just leaves the dark backcolor as a fallback.
			BackgroundImage = LoadEmbeddedImage( "Background.png" );
			// Zoom keeps the art's aspect ratio; any uncovered area shows BackColor.
			BackgroundImageLayout = ImageLayout.Zoom;

			var logo = new PictureBox
			{
				Location = new Point( 20, 10 ),
				Size = new Size( 80, 80 ),
				SizeMode = PictureBoxSizeMode.Zoom,
				Image = LoadEmbeddedImage( "Logo.png" ),
				BackColor = Color.Transparent
			};

			m_Log = new TextBox
			{
				Multiline = true,
				ReadOnly = true,
				ScrollBars = ScrollBars.Vertical,
				Location = new Point( 20, 100 ),
				Size = new Size( 590, 240 ),
				BackColor = panelBrown,
				ForeColor = parchment,
				BorderStyle = BorderStyle.FixedSingle
			};

			m_PlayButton = new Button { Text = "Play Now", Location = new Point( 20, 360 ), Size = new Size( 120, 32 ) };
			m_VerifyButton = new Button { Text = "Verify", Location = new Point( 150, 360 ), Size = new Size( 90, 32 ) };
			m_WebsiteButton = new Button { Text = "Website", Location = new Point( 250, 360 ), Size = new Size( 90, 32 ) };
			m_DiscordButton = new Button { Text = "Discord", Location = new Point( 350, 360 ), Size = new Size( 90, 32 ) };
			m_SettingsButton = new Button { Text = "Settings", Location = new Point( 450, 360 ), Size = new Size( 90, 32 ) };

			foreach ( var button in new[] { m_PlayButton, m_VerifyButton, m_WebsiteButton, m_DiscordButton, m_SettingsButton } )
			{
				button.FlatStyle = FlatStyle.Flat;
				button.FlatAppearance.BorderColor = gold;
				button.BackColor = panelBrown;
				button.ForeColor = gold;
			}

			m_PlayButton.Click += OnPlayNow;
			m_VerifyButton.Click += OnVerify;
			m_WebsiteButton.Click += OnWebsite;
			m_DiscordButton.Click += OnDiscord;
			m_SettingsButton.Click += OnSettings;

			Controls.AddRange( new Control[] { logo, m_Log, m_PlayButton, m_VerifyButton, m_WebsiteButton, m_DiscordButton, m_SettingsButton } );

			Log( "Install directory: " + m_Settings.InstallDirectory );
			// Runs before OnShown starts a new self-update, so a .old left by the previous swap is
			// removed first.
			LauncherSelfUpdate.CleanupPreviousSwap( Log );
			Shown += OnShown;
		}

		/// <summary>
		/// Reads an embedded image resource from this assembly by bare filename
		/// (e.g. "Logo.png"). Returns null if the resource isn't found -- callers
		/// treat that as "no image", not an error.
		/// </summary>
		private static Image LoadEmbeddedImage( string fileName )
		{
			var assembly = Assembly.GetExecutingAssembly();
			var resourceName = "LorbeNia.Assets." + fileName;
			// Left open: GDI+ reads from the stream for as long as the image lives.
			var stream = assembly.GetManifestResourceStream( resourceName );
			return stream == null ? null : Image.FromStream( stream );
		}

		private async void OnShown( object sender, EventArgs e )
		{
			// Buttons stay disabled until the launcher update check finishes, so no sync can run
			// against an exe about to be replaced.
			m_OperationInProgress = true;
			SetButtonsEnabled( false );

			// Before doing any content sync: check whether the host is shipping a
			// newer launcher exe and, if so, download, verify, and swap it in, then relaunch.
			if ( await LauncherSelfUpdate.CheckAndApplyAsync( m_Settings.LauncherManifestUrl, Log ) )
			{
				// The updated exe has already been started; closing the main form ends
				// Application.Run and this process.
				Close();
				return;
			}

			m_OperationInProgress = false;
			SetButtonsEnabled( true );
		}

		private void Log( string message )
		{
			m_Log.AppendText( message + Environment.NewLine );
		}

		// Play Now: if the game is already installed locally, just launch ClassicUO
		// directly (no network round-trip needed when there are no updates). Only
		// falls back to a full sync when the client isn't present locally yet.
		private async void OnPlayNow( object sender, EventArgs e )
		{
			if ( m_OperationInProgress )
				return;

			m_OperationInProgress = true;
			SetButtonsEnabled( false );

			try
			{
				// The client path is rebuilt from the current settings on every click, so a
				// changed install directory takes effect immediately.
				var clientExe = Path.Combine( m_Settings.InstallDirectory, "ClassicUO.exe" );

				if ( !File.Exists( clientExe ) )
				{
					Log( "Content not found locally -- downloading first..." );
					var ok = await RunSyncAsync( fullVerify: false );
					// A successful sync can still leave no client exe if the manifest does not
					// list it, hence the second check.
					if ( !ok || !File.Exists( clientExe ) )
					{
						Log( "Still couldn't find ClassicUO.exe after syncing -- see the log above." );
						return;
					}
				}

				// Seeded before the client starts, so its first run reads the defaults.
				EnsureDefaultSettingsFile();

				try
				{
					Process.Start( new ProcessStartInfo( clientExe )
					{
						WorkingDirectory = m_Settings.InstallDirectory,
						UseShellExecute = true
					} );
					Log( "Launched ClassicUO." );
				}
				catch ( Exception ex )
				{
					Log( "Failed to launch ClassicUO: " + ex.Message );
				}
			}
			finally
			{
				m_OperationInProgress = false;
				SetButtonsEnabled( true );
			}
		}

		/// <summary>
		/// First-run convenience: seeds a default settings.json for the client in the
		/// install directory if and only if the file doesn't already exist -- server
		/// IP/port, encryption off, Razor Enhanced wired as the default plugin path.
		/// </summary>
		private void EnsureDefaultSettingsFile()
		{
			// Only a missing file is written; an existing settings.json, including user edits, is
			// never overwritten.
			var settingsPath = Path.Combine( m_Settings.InstallDirectory, "settings.json" );

			if ( File.Exists( settingsPath ) )
				return;

			// In this raw literal "\\" stays as two characters, which JSON reads as one backslash.
			const string defaultSettingsJson = """
			{
			  "username": "",
			  "password": "",
			  "ip": "203.0.113.10",
			  "port": 2593,
			  "ignore_relay_ip": false,
			  "ultimaonlinedirectory": "Data\\",
			  "profilespath": "",
			  "clientversion": "7.0.115.0",
			  "lang": "IVL",
			  "lastservernum": 1,
			  "last_server_name": "UO RL",
			  "fps": 60,
			  "screen_scale": 1,
			  "window_position": null,
			  "window_size": null,
			  "is_win_maximized": true,
			  "saveaccount": true,
			  "autologin": false,
			  "reconnect": false,
			  "reconnect_time": 1,
			  "login_music": false,
			  "login_music_volume": 70,
			  "fixed_time_step": true,
			  "run_mouse_in_separate_thread": true,
			  "force_driver": 0,
			  "use_verdata": false,
			  "maps_layouts": null,
			  "encryption": 0,
			  "plugins": [
			    "RazorEnhanced\\RazorEnhanced.exe"
			  ],
			  "files_override": null
			}
			""";

			try
			{
				File.WriteAllText( settingsPath, defaultSettingsJson );
				Log( "First-run: seeded default settings.json." );
			}
			catch ( Exception ex )
			{
				Log( "Warning: couldn't seed default settings.json: " + ex.Message );
			}
		}

		// Verify: forces a full SHA-256 re-check of every local file against the
		// server's manifest (skipping the usual fast path of trusting the locally
		// cached manifest.json), re-downloading anything that doesn't match -- the
		// nuclear "fix a broken install" option.
		private async void OnVerify( object sender, EventArgs e )
		{
			if ( m_OperationInProgress )
				return;

			m_OperationInProgress = true;
			SetButtonsEnabled( false );

			try
			{
				await RunSyncAsync( fullVerify: true );
			}
			finally
			{
				m_OperationInProgress = false;
				SetButtonsEnabled( true );
			}
		}

		private async Task<bool> RunSyncAsync( bool fullVerify )
		{
			try
			{
				// ManifestSync exceptions such as a manifest path outside the install directory
				// end up here and return false.
				var sync = new ManifestSync( m_Settings.ContentBaseUrl, m_Settings.InstallDirectory, Log );
				return await sync.SyncAsync( fullVerify );
			}
			catch ( Exception ex )
			{
				Log( "Sync failed: " + ex.Message );
				return false;
			}
		}

		/// <summary>
		/// Website and Discord stay enabled because they never touch the install.
		/// </summary>
		private void SetButtonsEnabled( bool enabled )
		{
			m_PlayButton.Enabled = enabled;
			m_VerifyButton.Enabled = enabled;
			// Settings is disabled so the install directory cannot change while an operation is
			// using it.
			m_SettingsButton.Enabled = enabled;
		}

		private void OnWebsite( object sender, EventArgs e )
		{
			OpenUrl( "https://launcher-host.example" );
		}

		private void OnDiscord( object sender, EventArgs e )
		{
			OpenUrl( "https://discord.gg/INVITE_CODE" );
		}

		private void OnSettings( object sender, EventArgs e )
		{
			using ( var dialog = new FolderBrowserDialog() )
			{
				dialog.Description = "Choose the UO RL install directory";
				dialog.SelectedPath = m_Settings.InstallDirectory;

				if ( dialog.ShowDialog( this ) != DialogResult.OK )
					return;

				m_Settings.InstallDirectory = dialog.SelectedPath;
				m_Settings.Save();
				Log( "Install directory set to: " + m_Settings.InstallDirectory );
			}
		}

		private void OpenUrl( string url )
		{
			try
			{
				Process.Start( new ProcessStartInfo( url ) { UseShellExecute = true } );
			}
			catch ( Exception ex )
			{
				Log( "Failed to open " + url + ": " + ex.Message );
			}
		}
	}
}
