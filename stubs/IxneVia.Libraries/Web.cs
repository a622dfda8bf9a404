// Stand-in for the maker's IxneVia.Client.CommonUtils.Web libraries: API results, a REST client over HttpClient,
// and the WebSocket event arguments.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace IxneVia.Client.CommonUtils.Web
{
	public class ApiStatus<T> where T : struct
	{
		public bool Success { get; protected set; }
		public T? ErrorCode { get; protected set; }
	}

	// The setting IXNEVIA_SERVICE_URL points what is addressed to the subscription service at another root, on this machine.
	static class ServiceUrl
	{
		internal const string kServiceRoot = "https://subscriptions.service.example";

		internal static string Resolve(string url)
		{
			string root = Environment.GetEnvironmentVariable("IXNEVIA_SERVICE_URL");
			if (string.IsNullOrEmpty(root) || !url.StartsWith(kServiceRoot, StringComparison.OrdinalIgnoreCase))
			{
				return url;
			}
			return root.TrimEnd('/') + url.Substring(kServiceRoot.Length);
		}
	}
}

namespace IxneVia.Client.CommonUtils.Web.RestApi
{
	public class RestApiStatus : ApiStatus<HttpRequestError>
	{
		public RestApiStatus(HttpStatusCode? statusCode, HttpRequestError? errorCode = null)
		{
			StatusCode = statusCode;
			ErrorCode = errorCode;
			Success = statusCode >= HttpStatusCode.OK && statusCode < HttpStatusCode.MultipleChoices;
		}

		public HttpStatusCode? StatusCode { get; }
	}

	// Sends the requests with the bearer token that getToken gives at the time of the call.
	public class RestApiRequest
	{
		static readonly HttpClient _client = new HttpClient();
		readonly Func<string> _getToken;

		public RestApiRequest(Func<string> getToken)
		{
			_getToken = getToken;
		}

		public Task<KeyValuePair<RestApiStatus, string>> GetAsync(string url)
		{
			return SendAsync(HttpMethod.Get, url, null);
		}

		public Task<KeyValuePair<RestApiStatus, string>> PutAsync(string url, string jsonBody)
		{
			return SendAsync(HttpMethod.Put, url, new StringContent(jsonBody, Encoding.UTF8, "application/json"));
		}

		async Task<KeyValuePair<RestApiStatus, string>> SendAsync(HttpMethod method, string url, HttpContent content)
		{
			using HttpRequestMessage request = new HttpRequestMessage(method, ServiceUrl.Resolve(url)) { Content = content };
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _getToken());
			try
			{
				using HttpResponseMessage response = await _client.SendAsync(request);
				return new KeyValuePair<RestApiStatus, string>(new RestApiStatus(response.StatusCode), await response.Content.ReadAsStringAsync());
			}
			catch (HttpRequestException e)
			{
				return new KeyValuePair<RestApiStatus, string>(new RestApiStatus(null, e.HttpRequestError), e.Message);
			}
			catch (TaskCanceledException e)
			{
				return new KeyValuePair<RestApiStatus, string>(new RestApiStatus(null), e.Message);
			}
		}
	}
}

namespace IxneVia.Client.CommonUtils.Web.SocketIO
{
	public class SocketMessage
	{
		public SocketMessage(string data)
		{
			Data = data;
		}

		public string Data { get; }
	}

	public class MessageEventArgs : EventArgs
	{
		public MessageEventArgs(string data)
		{
			Message = new SocketMessage(data);
		}

		public SocketMessage Message { get; }
	}

	public class CloseEventArgs : EventArgs
	{
		public CloseEventArgs(string reason)
		{
			Reason = reason;
		}

		public string Reason { get; }
	}
}
