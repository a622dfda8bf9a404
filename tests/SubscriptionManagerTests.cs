using System;
using System.Buffers.Text;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ixnevia.Client;
using Ixnevia.Subscriptions.Actions;
using Ixnevia.Subscriptions.Logic;
using Ixnevia.Subscriptions.Model;
using Newtonsoft.Json;
using Xunit;
using static Ixnevia.Subscriptions.Tests.ServiceFixture;

namespace Ixnevia.Subscriptions.Tests
{
	/// <summary>
	/// The "service" collection hands in the shared fixture, and tests in one collection run one at
	/// a time.
	/// </summary>
	[Collection("service")]
	public class SubscriptionManagerTests
	{
		readonly SubscriptionService.SubscriptionService _service;

		public SubscriptionManagerTests(ServiceFixture fixture)
		{
			_service = fixture.Service;
		}

		[Fact]
		public async Task PerformSubscription_Paid_CallsBackWithTheActiveSubscription()
		{
			Client client = new Client(_service, "ann");
			// Registered before the purchase so that the change it raises is caught.
			Task<Subscription> changed = client.NextChange(sub => sub.PlanId == kChartsPlan);
			TaskCompletionSource<(bool, string)> page = new TaskCompletionSource<(bool, string)>();
			TaskCompletionSource<(Subscription, string)> result = new TaskCompletionSource<(Subscription, string)>();

			client.Manager.PerformSubscription(kChartsPlan, (opened, error) => page.TrySetResult((opened, error)),
				(sub, error) => result.TrySetResult((sub, error)), "charts");
			// Awaited before Pay so the test sees the page open; Pay would wait for it anyway.
			Assert.Equal((true, ""), await page.Task.WaitAsync(Client.kTimeout));
			await _service.Pay("ann");

			(Subscription subscription, string error) = await result.Task.WaitAsync(Client.kTimeout);
			Assert.Equal("", error);
			Assert.Equal(Subscription.eState.Active, subscription.State);
			Assert.Equal("charts", subscription.ExtensionId);
			Assert.Equal("Charts Pro", subscription.Plan.Title);
			Assert.Equal(subscription, await changed);
		}

		[Fact]
		public async Task SignIn_StartsASyncThatStoresTheSubscriptions()
		{
			Subscription paid = await new Client(_service, "ben").Subscribe(kAlertsPlan);

			// Signed in at construction, this client fetches ben's subscription without being
			// asked. The setting key joins the user name and the plan's extension id.
			Client signedIn = new Client(_service, "ben");
			Assert.Equal(paid, await signedIn.NextChange(sub => true));
			Assert.Contains(paid.Token, signedIn.Settings.Get("subs.ben.alerts.v2"));
			Assert.NotNull(signedIn.Settings.Get("subs.ben.publickey"));

			// Signed out at construction, so the sync must start from the later Login's
			// LogActionPerformed event; NextChange is therefore registered first.
			Client signsInLater = new Client(_service, null);
			Task<Subscription> changed = signsInLater.NextChange(sub => true);
			signsInLater.Login.Login("ben");
			Assert.Equal(paid, await changed);
			Assert.Contains(paid.Token, signsInLater.Settings.Get("subs.ben.alerts.v2"));
		}

		[Fact]
		public async Task StoredSubscriptions_AreRead_WithOlderTokensAndExpiry()
		{
			Client client = new Client(_service, "cai");
			Subscription paid = await client.Subscribe(kChartsPlan);
			Assert.Equal(paid, Assert.Single(client.Manager.GetExtensionSubscriptions("charts", true)));
			Assert.Equal(paid, Assert.Single(client.Manager.GetAllSubscriptions()));
			Assert.Equal(paid, Assert.Single(client.Manager.GetActiveSubscriptions()));

			// An older version stored the bare tokens under subs.{user}.{ext}; the v2 list no longer holds it.
			client.Settings.Put("subs.cai.charts.v2", "[]");
			client.Settings.Put("subs.cai.charts", JsonConvert.SerializeObject(new[] { paid.Token }));
			// Only the ID is compared, because the bare-token list carries no plan beside the
			// token, unlike the SubscriptionSettings entries of the v2 list.
			Assert.Equal(paid.SubscriptionID, Assert.Single(client.Manager.GetExtensionSubscriptions("charts", true)).SubscriptionID);
			Assert.Equal(paid.SubscriptionID, Assert.Single(client.Manager.GetAllSubscriptions()).SubscriptionID);

			// By the server's clock the subscription has expired: checkExpiration leaves it out.
			SubscriptionManager late = new SubscriptionManager(client.Login, client.Settings, new LateServerService());
			Assert.Empty(late.GetExtensionSubscriptions("charts", true));
			Assert.True(Assert.Single(late.GetExtensionSubscriptions("charts", false)).Expired);
		}

		[Fact]
		public async Task GetSubscriptionsFromServer_ReturnsAndStoresThem()
		{
			Client client = new Client(_service, "dov");
			await client.Subscribe(kChartsPlan);
			Subscription alerts = await client.Subscribe(kAlertsPlan);
			await client.Manager.CancelSubscription(alerts.SubscriptionID);

			// When all is false the service lists only active, unexpired subscriptions, so only
			// charts comes back, and with detailed false it carries no plan details.
			SubscriptionResult active = await client.Manager.GetSubscriptionsFromServer(all: false, detailed: false);
			Assert.True(active.Success);
			Assert.Null(Assert.Single(active.Subscriptions).Plan);
			// The stored subscriptions follow the server's answer, so only the one it returned
			// remains.
			Assert.Single(client.Manager.GetAllSubscriptions());

			SubscriptionResult all = await client.Manager.GetSubscriptionsFromServer(all: true, detailed: true);
			Assert.Equal(2, all.Subscriptions.Count);
			Assert.All(all.Subscriptions, sub => Assert.NotNull(sub.Plan));
			Assert.Equal(Subscription.eState.Cancelled, all.Subscriptions.Find(sub => sub == alerts).State);
			Assert.Equal(Subscription.eState.Cancelled, client.Manager.GetAllSubscriptions().Find(sub => sub == alerts).State);
		}

		[Fact]
		public async Task CancelSubscription_StoresItCancelled()
		{
			Client client = new Client(_service, "eva");
			Subscription paid = await client.Subscribe(kChartsPlan);
			Task<Subscription> changed = client.NextChange(sub => sub.State == Subscription.eState.Cancelled);

			SubscriptionResult result = await client.Manager.CancelSubscription(paid.SubscriptionID);
			Assert.True(result.Success);
			Assert.Equal(Subscription.eState.Cancelled, Assert.Single(result.Subscriptions).State);
			Assert.Equal(Subscription.eState.Cancelled, Assert.Single(client.Manager.GetAllSubscriptions()).State);
			// The active list leaves out the cancelled subscription, while the list of all
			// subscriptions keeps it.
			Assert.Empty(client.Manager.GetActiveSubscriptions());
			Assert.Equal(paid, await changed);
		}

		[Fact]
		public async Task RenewSubscription_DeclinedReportsItsError_PaidMakesTheCancelledSubscriptionActive()
		{
			Client client = new Client(_service, "fin");
			Subscription paid = await client.Subscribe(kChartsPlan);
			TaskCompletionSource<(Subscription, string)> declined = new TaskCompletionSource<(Subscription, string)>();
			// The first renewal is declined, so the callback gets a null subscription and the
			// reason the service sent.
			client.Manager.RenewSubscription(paid.SubscriptionID, (sub, error) => declined.TrySetResult((sub, error)));
			await _service.Decline("fin", "card declined");
			Assert.Equal((null, "card declined"), await declined.Task.WaitAsync(Client.kTimeout));

			// The service accepts a renewal for any subscription of the user, cancelled or not,
			// and Pay sets it Active again.
			await client.Manager.CancelSubscription(paid.SubscriptionID);
			TaskCompletionSource<(Subscription, string)> result = new TaskCompletionSource<(Subscription, string)>();

			client.Manager.RenewSubscription(paid.SubscriptionID, (sub, error) => result.TrySetResult((sub, error)));
			await _service.Pay("fin");

			(Subscription renewed, string error) = await result.Task.WaitAsync(Client.kTimeout);
			Assert.Equal("", error);
			Assert.Equal(paid.SubscriptionID, renewed.SubscriptionID);
			Assert.Equal(Subscription.eState.Active, renewed.State);
			// The service adds the plan's months to the later of the old expiry and now. For
			// example, a subscription paid at t expires at t plus one month, and renewing it gives
			// t plus two months.
			Assert.True(renewed.Expiry > paid.Expiry);
			Assert.Equal(Subscription.eState.Active, Assert.Single(client.Manager.GetAllSubscriptions()).State);
		}

		[Fact]
		public async Task FailedSubscribeAndCancel_ReportTheirErrors()
		{
			Client client = new Client(_service, "gus");
			TaskCompletionSource<(bool, string)> page = new TaskCompletionSource<(bool, string)>();
			// Plan 99 is not in the catalogue, so the token request gets 404 and the page callback
			// reports the error; a null result callback is accepted.
			client.Manager.PerformSubscription(99, (opened, error) => page.TrySetResult((opened, error)), null);
			Assert.Equal((false, "SubscriptionTokenError"), await page.Task.WaitAsync(Client.kTimeout));

			TaskCompletionSource<(Subscription, string)> declined = new TaskCompletionSource<(Subscription, string)>();
			client.Manager.PerformSubscription(kChartsPlan, null, (sub, error) => declined.TrySetResult((sub, error)));
			await _service.Decline("gus", "card declined");
			Assert.Equal((null, "card declined"), await declined.Task.WaitAsync(Client.kTimeout));

			// No subscription has this ID, so the service answers 404 and the result carries
			// WebRequestFailure.
			SubscriptionResult cancel = await client.Manager.CancelSubscription(int.MaxValue);
			Assert.False(cancel.Success);
			Assert.Equal(eSubscriptionResult.WebRequestFailure, cancel.ErrorCode);
		}

		[Fact]
		public async Task SignedOut_CallsReturnNullAndCallNothing()
		{
			Client client = new Client(_service, null);
			bool called = false;

			// With no user, every read returns null rather than an empty list.
			Assert.Null(client.Manager.GetExtensionSubscriptions("charts", false));
			Assert.Null(client.Manager.GetAllSubscriptions());
			Assert.Null(client.Manager.GetActiveSubscriptions());
			Assert.Null(await client.Manager.GetSubscriptionsFromServer());
			Assert.Null(await client.Manager.CancelSubscription(1));
			client.Manager.PerformSubscription(kChartsPlan, (opened, error) => called = true, (sub, error) => called = true);
			client.Manager.RenewSubscription(1, (sub, error) => called = true);
			Assert.False(called);
			Assert.Empty(client.Settings.GetKeys());
		}

		[Fact]
		public void IsSubscriptionExpired_ComparesTheExpiryWithTheClock()
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			// Expiry is in Unix milliseconds, as the service signs it, and is set one minute on
			// either side of now.
			Assert.True(SubscriptionUtils.IsSubscriptionExpired(WithExpiry(now - 60000), new ServerService()));
			Assert.False(SubscriptionUtils.IsSubscriptionExpired(WithExpiry(now + 60000), new ServerService()));
		}

		[Fact]
		public async Task StoredTokenAlteredAfterSigning_IsNotASubscription()
		{
			Client client = new Client(_service, "hal");
			Subscription paid = await client.Subscribe(kChartsPlan);
			string[] parts = paid.Token.Split('.');
			string payload = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1]));
			// Rewrites exp in the decoded payload while keeping the header and signature, so the
			// signature no longer matches. The service's JSON has no spaces, so the pattern
			// matches.
			parts[1] = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Regex.Replace(payload, "\"exp\":\\d+", "\"exp\":4102444800000")));

			client.Settings.Put("subs.hal.charts.v2", JsonConvert.SerializeObject(new[] { new SubscriptionSettings(string.Join(".", parts), paid.Plan) }));
			// A stored token that fails verification is left out rather than raising an error.
			Assert.Empty(client.Manager.GetExtensionSubscriptions("charts", false));
			Assert.Empty(client.Manager.GetAllSubscriptions());
		}

		static Subscription WithExpiry(long expiry)
		{
			// Builds a Subscription from a JSON object that holds only the payload's exp field.
			return JsonConvert.DeserializeObject<Subscription>("{\"exp\":" + expiry + "}");
		}
	}
}
