/*
 * A throwaway HTTP server for the tests: the constructor picks a free loopback port, starts
 * listening and leaves a background loop answering requests. Tests fill Files with path-to-bytes
 * entries, and may do so after construction, since each request looks the dictionary up at that
 * moment. Disposing closes the listener, which ends the loop and makes later requests to BaseUrl
 * fail to connect.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LorbeNia.Tests
{
	/// <summary>
	/// A small HTTP listener on 127.0.0.1 that answers each request path from <see cref="Files"/>, else 404.
	/// </summary>
	internal sealed class ContentServer : IDisposable
	{
		private readonly HttpListener m_Listener = new HttpListener();

		public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
		public string BaseUrl { get; }

		public ContentServer()
		{
			// Binding port 0 lets the OS choose a free port; the probe is stopped at once so
			// HttpListener can claim that port.
			var probe = new TcpListener( IPAddress.Loopback, 0 );
			probe.Start();
			var port = ( (IPEndPoint)probe.LocalEndpoint ).Port;
			probe.Stop();

			BaseUrl = "http://127.0.0.1:" + port;
			m_Listener.Prefixes.Add( BaseUrl + "/" );
			m_Listener.Start();
			Task.Run( Serve );
		}

		private async Task Serve()
		{
			while ( m_Listener.IsListening )
			{
				HttpListenerContext context;
				// Once Dispose closes the listener this await throws, and returning here ends the
				// loop.
				try { context = await m_Listener.GetContextAsync(); }
				catch { return; }

				// Keys are matched against the unescaped path, so a key such as "/content/Data/map
				// 0.mul" matches a request for "map%200.mul".
				if ( Files.TryGetValue( Uri.UnescapeDataString( context.Request.Url.AbsolutePath ), out var body ) )
					context.Response.OutputStream.Write( body, 0, body.Length );
				else
					context.Response.StatusCode = 404;
				context.Response.Close();
			}
		}

		public void Dispose() => m_Listener.Close();
	}
}
