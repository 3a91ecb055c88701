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
			if (myWebSocket != null && myWebSocket.IsListening)
				return;

			try
			{
				myWebSocket = new WebSocketServer(IPAddress.Loopback, _port);
				myWebSocket.AddWebSocketService<DocumentExtension>("/");
				myWebSocket.Start();
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError("Browser document server could not start", ex);
			}
		}
	}
}
