using System;
using System.Net;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
	public partial class DocumentSocketServer
	{
		// Listens on this machine only, at ws://127.0.0.1:9350/ (service path "/"), for the browser extensions' messages.
		private void CreateWebsocketServer()
		{
			if (_webSocketServer != null && _webSocketServer.IsListening)
				return;

			try
			{
				_webSocketServer = new WebSocketServer(IPAddress.Loopback, _port);
				_webSocketServer.AddWebSocketService<DocumentExtension>("/");
				_webSocketServer.Start();
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError("Browser document server could not start", ex);
			}
		}
	}
}
