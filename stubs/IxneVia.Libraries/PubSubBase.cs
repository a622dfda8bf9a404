// Stand-in for the maker's IxneVia.Client.CommonUtils.PubSubBase: a client of the subscription service's pubsub
// WebSocket (System.Net.WebSockets), its REST requests, and the browser, which it stands in for by loading a page
// with one HTTP GET.
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.Web;
using IxneVia.Client.CommonUtils.Web.RestApi;
using IxneVia.Client.CommonUtils.Web.SocketIO;
using Newtonsoft.Json.Linq;

namespace IxneVia.Client.CommonUtils
{
	public abstract class PubSubBase : IDisposable
	{
		protected static ILogger _logger = LogHelper.GetLogger();
		protected object _sync = new object();
		protected string _token;
		protected RestApiRequest _apiRequest;

		static readonly HttpClient _browser = new HttpClient();
		ClientWebSocket _socket;

		protected PubSubBase()
		{
			// _token is set by the derived constructor: it is read when a request is sent.
			_apiRequest = new RestApiRequest(() => _token);
		}

		protected abstract void HandlePubSubMessage(object sender, MessageEventArgs args);

		protected bool ConnectToWebSocket(string token)
		{
			string url = ServiceUrl.Resolve(ServiceUrl.kServiceRoot + "/pubsub?token=" + Uri.EscapeDataString(token));
			ClientWebSocket socket = new ClientWebSocket();
			try
			{
				// http:// becomes ws://, https:// wss://
				socket.ConnectAsync(new Uri("ws" + url.Substring(4)), CancellationToken.None).GetAwaiter().GetResult();
			}
			catch (Exception e)
			{
				_logger.LogErrorEx("Failed to connect to pubsub", e);
				socket.Dispose();
				return false;
			}

			_socket = socket;
			Task.Run(() => ReceiveLoop(socket));
			return true;
		}

		protected void CloseWebSocket()
		{
			ClientWebSocket socket = Interlocked.Exchange(ref _socket, null);
			if (socket == null)
			{
				return;
			}

			try
			{
				socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).GetAwaiter().GetResult();
			}
			catch (Exception e)
			{
				_logger.LogErrorEx("Failed to close pubsub socket", e);
				socket.Abort();
			}
		}

		protected virtual void OnWSDisconnected(object sender, CloseEventArgs e)
		{
			NotifyDisconnection(e.Reason);
		}

		protected virtual void NotifyDisconnection(string error = null)
		{
			_logger.LogWarning("PubSub disconnected: {0}", error);
		}

		protected bool OpenUrlInDefaultBrowser(string url)
		{
			try
			{
				using HttpResponseMessage response = _browser.GetAsync(ServiceUrl.Resolve(url)).GetAwaiter().GetResult();
				return response.IsSuccessStatusCode;
			}
			catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
			{
				_logger.LogErrorEx("Failed to open " + url, e);
				return false;
			}
		}

		public virtual void Dispose()
		{
			CloseWebSocket();
		}

		async Task ReceiveLoop(ClientWebSocket socket)
		{
			byte[] buffer = new byte[4096];
			MemoryStream message = new MemoryStream();
			string reason = null;
			try
			{
				// After CloseWebSocket the loop waits for the service's answer to the close.
				while (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseSent)
				{
					WebSocketReceiveResult received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
					if (received.MessageType == WebSocketMessageType.Close)
					{
						reason = received.CloseStatusDescription;
						break;
					}

					message.Write(buffer, 0, received.Count);
					if (received.EndOfMessage)
					{
						if (received.MessageType == WebSocketMessageType.Text)
						{
							HandlePubSubMessage(this, new MessageEventArgs(Encoding.UTF8.GetString(message.ToArray())));
						}
						message.SetLength(0);
					}
				}
			}
			catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
			{
				reason = e.Message;
			}

			socket.Dispose();
			// Closed or dropped by the other side, not by CloseWebSocket or Dispose
			if (Interlocked.CompareExchange(ref _socket, null, socket) == socket)
			{
				OnWSDisconnected(this, new CloseEventArgs(reason));
			}
		}
	}

	public static class JObjectExtensions
	{
		public static JToken GetProperty(this JObject obj, string name)
		{
			return obj.GetValue(name);
		}
	}
}
