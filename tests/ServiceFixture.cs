using System;
using System.Threading.Tasks;
using Ixnevia.Client;
using Ixnevia.Subscriptions;
using Ixnevia.Subscriptions.Model;
using Ixnevia.SubscriptionService;
using IxneVia.BL.Interfaces.Services;
using Xunit;

namespace Ixnevia.Subscriptions.Tests
{
	// One service stand-in for all tests: IXNEVIA_SERVICE_URL is process-wide.
	public sealed class ServiceFixture : IAsyncLifetime
	{
		public const int kChartsPlan = 1;
		public const int kAlertsPlan = 2;

		public SubscriptionService.SubscriptionService Service { get; private set; }

		public async Task InitializeAsync()
		{
			Service = await SubscriptionService.SubscriptionService.StartAsync(
				new Plan(kChartsPlan, "charts", "Charts Pro", "Every chart type", 1, 4.99),
				new Plan(kAlertsPlan, "alerts", "Alerts", "Price alerts by mail", 12, 29.99));
			// The bound URL is known only after StartAsync, and ServiceUrl reads this variable on
			// each request.
			Environment.SetEnvironmentVariable("IXNEVIA_SERVICE_URL", Service.Url);
		}

		public async Task DisposeAsync()
		{
			await Service.DisposeAsync();
		}
	}

	[CollectionDefinition("service")]
	public class ServiceCollection : ICollectionFixture<ServiceFixture>
	{
	}

	// The caller's part: the client's services and a SubscriptionManager made with them.
	sealed class Client
	{
		public static readonly TimeSpan kTimeout = TimeSpan.FromSeconds(10);

		public readonly LoginService Login = new LoginService();
		public readonly SettingManager Settings = new SettingManager();
		public readonly SubscriptionManager Manager;
		readonly SubscriptionService.SubscriptionService _service;

		/// <summary>
		/// The user signs in before the manager exists, so the manager sees only the login state
		/// and not the event; a null name leaves the client signed out.
		/// </summary>
		public Client(SubscriptionService.SubscriptionService service, string username)
		{
			_service = service;
			if (username != null)
			{
				Login.Login(username);
			}
			Manager = new SubscriptionManager(Login, Settings, new ServerService());
		}

		/// <summary>
		/// Register this before the action that causes the change; the first matching change
		/// completes the task.
		/// </summary>
		public Task<Subscription> NextChange(Func<Subscription, bool> match)
		{
			TaskCompletionSource<Subscription> changed = new TaskCompletionSource<Subscription>(TaskCreationOptions.RunContinuationsAsynchronously);
			Manager.SubscriptionChanged += sub =>
			{
				if (match(sub))
				{
					changed.TrySetResult(sub);
				}
			};
			return changed.Task.WaitAsync(kTimeout);
		}

		/// <summary>
		/// A declined checkout yields null here. Pay waits until the manager has opened the
		/// checkout page, so it can be called at once.
		/// </summary>
		public async Task<Subscription> Subscribe(int planId)
		{
			TaskCompletionSource<Subscription> result = new TaskCompletionSource<Subscription>();
			Manager.PerformSubscription(planId, null, (sub, error) => result.TrySetResult(sub));
			await _service.Pay(Login.Username);
			return await result.Task.WaitAsync(kTimeout);
		}
	}

	// A server clock years ahead of this machine's
	sealed class LateServerService : IIxneviaServerService
	{
		public DateTime ServerNowDateTime => DateTime.UtcNow.AddYears(5);
		public IIxneviaApi API => new ServerService();
	}
}
