// Stand-in for the Ixnevia subscription service, a billing service: an in-process ASP.NET Core server on 127.0.0.1
// that keeps a plan catalogue and the users' subscriptions in memory and signs subscription tokens (RS256) with a
// key it makes at start. It answers unpaid: a checkout ends only when a test calls Pay or Decline on this object.
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Ixnevia.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Ixnevia.SubscriptionService
{
	public record Plan(int Id, string ExtensionId, string Title, string Description, int PeriodMonths, double Price);

	public sealed class SubscriptionService : IAsyncDisposable
	{
		const string kActive = "Active";
		static readonly TimeSpan kPageTimeout = TimeSpan.FromSeconds(10);
		static readonly JsonSerializerOptions kJsonOptions = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

		readonly WebApplication _app;
		readonly RSA _key = RSA.Create(2048);
		readonly Dictionary<int, Plan> _plans;
		readonly List<Subscription> _subscriptions = new List<Subscription>();
		readonly Dictionary<string, Checkout> _checkouts = new Dictionary<string, Checkout>();
		// The page of the user's checkout that is open, or will be
		readonly Dictionary<string, TaskCompletionSource<Checkout>> _openPages = new Dictionary<string, TaskCompletionSource<Checkout>>();
		readonly object _lock = new object();
		int _nextSubscriptionId = 1;

		SubscriptionService(Plan[] plans)
		{
			_plans = plans.ToDictionary(plan => plan.Id);

			WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
			builder.WebHost.UseUrls("http://127.0.0.1:0");
			builder.Logging.ClearProviders();
			_app = builder.Build();
			_app.UseWebSockets();

			_app.MapGet("/subscriptions", (HttpContext context, bool all, bool detailed) =>
			{
				string user = UserOf(context);
				return user == null ? Results.Unauthorized() : Results.Text(ListOf(user, all, detailed), "application/json");
			});
			_app.MapPut("/subscriptions/{id}", (HttpContext context, int id, bool all, bool detailed, StateChange change) =>
			{
				string user = UserOf(context);
				if (user == null)
				{
					return Results.Unauthorized();
				}
				if (change.State != "cancel")
				{
					return Results.BadRequest();
				}
				lock (_lock)
				{
					Subscription subscription = _subscriptions.Find(sub => sub.Id == id && sub.User == user);
					if (subscription == null)
					{
						return Results.NotFound();
					}
					subscription.State = "Cancelled";
				}
				return Results.Text(ListOf(user, all, detailed), "application/json");
			});
			_app.MapGet("/token/subscribe", (HttpContext context, [FromQuery(Name = "plan_id")] int planId) =>
				NewCheckout(context, "subscribe", planId, user => _plans.ContainsKey(planId)));
			_app.MapGet("/token/renew", (HttpContext context, [FromQuery(Name = "subscription_id")] int subscriptionId) =>
				NewCheckout(context, "renew", subscriptionId, user => _subscriptions.Exists(sub => sub.Id == subscriptionId && sub.User == user)));
			_app.MapGet("/pages/subscribe", ([FromQuery(Name = "plan_id")] int planId, string token, string muid) =>
				OpenPage("subscribe", planId, token, muid));
			_app.MapGet("/pages/renew", ([FromQuery(Name = "subscription_id")] int subscriptionId, string token, string muid) =>
				OpenPage("renew", subscriptionId, token, muid));
			_app.Map("/pubsub", RunPubSub);
		}

		public string Url { get; private set; }

		public static async Task<SubscriptionService> StartAsync(params Plan[] plans)
		{
			SubscriptionService service = new SubscriptionService(plans);
			await service._app.StartAsync();
			service.Url = service._app.Urls.First();
			return service;
		}

		// Pays the user's checkout as soon as its page is open.
		public async Task Pay(string username)
		{
			Checkout checkout = await EndCheckout(username);
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			lock (_lock)
			{
				Subscription subscription;
				if (checkout.Kind == "subscribe")
				{
					subscription = new Subscription { Id = _nextSubscriptionId++, PlanId = checkout.Id, User = username, Muid = checkout.Muid, Expiry = now };
					_subscriptions.Add(subscription);
				}
				else
				{
					subscription = _subscriptions.Find(sub => sub.Id == checkout.Id);
				}
				subscription.State = kActive;
				subscription.Expiry = DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(subscription.Expiry, now))
					.AddMonths(_plans[subscription.PlanId].PeriodMonths).ToUnixTimeMilliseconds();
				checkout.Outcome.SetResult(JsonSerializer.Serialize(new object[] { "p", new { type = checkout.Kind, data = Sign(subscription) } }));
			}
		}

		// Declines the user's checkout as soon as its page is open.
		public async Task Decline(string username, string reason)
		{
			Checkout checkout = await EndCheckout(username);
			checkout.Outcome.SetResult(JsonSerializer.Serialize(new object[] { "e", reason }));
		}

		public async ValueTask DisposeAsync()
		{
			// Sockets left open are dropped at once.
			using CancellationTokenSource stop = new CancellationTokenSource(TimeSpan.FromSeconds(1));
			await _app.StopAsync(stop.Token);
			await _app.DisposeAsync();
		}

		static string UserOf(HttpContext context)
		{
			string header = context.Request.Headers.Authorization;
			return header != null && header.StartsWith("Bearer ") ? LoginService.FindUser(header.Substring("Bearer ".Length)) : null;
		}

		string ListOf(string user, bool all, bool detailed)
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			lock (_lock)
			{
				var subs = _subscriptions
					.Where(sub => sub.User == user && (all || (sub.State == kActive && sub.Expiry > now)))
					.Select(sub => new { token = Sign(sub), plan = detailed ? PlanInfo(_plans[sub.PlanId]) : null })
					.ToList();
				return JsonSerializer.Serialize(new { subs, pk = _key.ExportSubjectPublicKeyInfoPem() }, kJsonOptions);
			}
		}

		static object PlanInfo(Plan plan)
		{
			return new { title = plan.Title, description = plan.Description, periodMonths = plan.PeriodMonths, price = plan.Price };
		}

		string Sign(Subscription sub)
		{
			string header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT" }));
			string payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
			{
				id = sub.Id,
				pid = sub.PlanId,
				uid = sub.User,
				extid = _plans[sub.PlanId].ExtensionId,
				muid = sub.Muid,
				exp = sub.Expiry,
				grc = 0,
				state = sub.State
			}));
			byte[] signature = _key.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			return header + "." + payload + "." + Base64Url.EncodeToString(signature);
		}

		IResult NewCheckout(HttpContext context, string kind, int id, Func<string, bool> exists)
		{
			string user = UserOf(context);
			if (user == null)
			{
				return Results.Unauthorized();
			}
			lock (_lock)
			{
				if (!exists(user))
				{
					return Results.NotFound();
				}
				string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
				_checkouts[token] = new Checkout { User = user, Kind = kind, Id = id, Token = token };
				return Results.Json(new { token });
			}
		}

		IResult OpenPage(string kind, int id, string token, string muid)
		{
			lock (_lock)
			{
				if (!_checkouts.TryGetValue(token, out Checkout checkout) || checkout.Kind != kind || checkout.Id != id)
				{
					return Results.NotFound();
				}
				checkout.Muid = muid;
				OpenPageOf(checkout.User).TrySetResult(checkout);
			}
			return Results.Content("<html><body>Ixnevia checkout</body></html>", "text/html");
		}

		TaskCompletionSource<Checkout> OpenPageOf(string user)
		{
			if (!_openPages.TryGetValue(user, out TaskCompletionSource<Checkout> page))
			{
				page = _openPages[user] = new TaskCompletionSource<Checkout>(TaskCreationOptions.RunContinuationsAsynchronously);
			}
			return page;
		}

		async Task<Checkout> EndCheckout(string user)
		{
			Task<Checkout> opened;
			lock (_lock)
			{
				opened = OpenPageOf(user).Task;
			}
			Checkout checkout = await opened.WaitAsync(kPageTimeout);
			lock (_lock)
			{
				_openPages.Remove(user);
				_checkouts.Remove(checkout.Token);
			}
			return checkout;
		}

		// The service sends the checkout's outcome and leaves the socket for the client to close.
		async Task RunPubSub(HttpContext context)
		{
			Checkout checkout;
			lock (_lock)
			{
				_checkouts.TryGetValue(context.Request.Query["token"].ToString(), out checkout);
			}
			if (checkout == null || !context.WebSockets.IsWebSocketRequest)
			{
				context.Response.StatusCode = StatusCodes.Status404NotFound;
				return;
			}

			using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
			Task<WebSocketReceiveResult> closed = socket.ReceiveAsync(new ArraySegment<byte>(new byte[256]), context.RequestAborted);
			if (await Task.WhenAny(checkout.Outcome.Task, closed) == checkout.Outcome.Task)
			{
				await socket.SendAsync(Encoding.UTF8.GetBytes(checkout.Outcome.Task.Result), WebSocketMessageType.Text, true, context.RequestAborted);
				await closed;
			}
			await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, context.RequestAborted);
		}

		record StateChange(string State);

		class Subscription
		{
			public int Id;
			public int PlanId;
			public string User;
			public string Muid;
			public long Expiry;
			public string State;
		}

		class Checkout
		{
			public string User;
			public string Kind;
			public int Id;
			public string Muid;
			public string Token;
			public readonly TaskCompletionSource<string> Outcome = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
		}
	}
}
