// The caller's part: starts the subscription service stand-in, points the client at it, signs a user in and prints
// what SubscriptionManager returns. It pays nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixnevia.Client;
using Ixnevia.Subscriptions;
using Ixnevia.Subscriptions.Actions;
using Ixnevia.Subscriptions.Model;
using Ixnevia.SubscriptionService;

// Runs a scripted session against a local subscription service seeded with two plans, calling
// SubscriptionManager's read, checkout and cancel operations in turn. The service URL is put into
// IXNEVIA_SERVICE_URL before any client object is built, and the await using disposes the service
// when the program ends. The program waits for the first sync before reading subscriptions and
// awaits the checkout's page callback. Signing out comes last.
await using SubscriptionService service = await SubscriptionService.StartAsync(
	new Plan(1, "charts", "Charts Pro", "Every chart type", 1, 4.99),
	new Plan(2, "alerts", "Alerts", "Price alerts by mail", 12, 29.99));
Environment.SetEnvironmentVariable("IXNEVIA_SERVICE_URL", service.Url);
Console.WriteLine($"Subscription service stand-in at {service.Url}");

LoginService login = new LoginService();
login.Login("alice");
SettingManager settings = new SettingManager();
SubscriptionManager manager = new SubscriptionManager(login, settings, new ServerService());

// The first sync ends by storing the user's public key.
for (int i = 0; i < 100 && !settings.GetKeys().Contains("subs.alice.publickey"); i++)
{
	// The loop polls at most 100 times, 50 ms apart, so the wait is capped at about five seconds.
	// If the key never appears, the program carries on and reads whatever is stored.
	await Task.Delay(50);
}
Console.WriteLine("After the first sync: " + Describe(manager.GetAllSubscriptions()));

SubscriptionResult fromServer = await manager.GetSubscriptionsFromServer();
Console.WriteLine($"GetSubscriptionsFromServer: Success {fromServer.Success}, " + Describe(fromServer.Subscriptions));
Console.WriteLine("GetActiveSubscriptions: " + Describe(manager.GetActiveSubscriptions()));

// The page-opened callback completes this source, which turns the callback into something the next
// line can await.
TaskCompletionSource<string> pageResult = new TaskCompletionSource<string>();
manager.PerformSubscription(1, (opened, error) => pageResult.SetResult($"page opened {opened}, error '{error}'"),
	(subscription, error) => Console.WriteLine($"Subscription callback: {subscription}, error '{error}'"), "charts");
// WaitAsync throws TimeoutException if the page callback has not fired within ten seconds.
Console.WriteLine("PerformSubscription(plan 1): " + await pageResult.Task.WaitAsync(TimeSpan.FromSeconds(10)));
Console.WriteLine("The checkout stays unpaid: the example pays nothing, so no subscription follows.");

SubscriptionResult cancel = await manager.CancelSubscription(999);
Console.WriteLine($"CancelSubscription(999), an id alice does not have: Success {cancel.Success}, ErrorCode {cancel.ErrorCode}");

login.Logout();
Console.WriteLine("Signed out: the client closed the open checkout's socket.");

static string Describe(IEnumerable<Subscription> subscriptions)
{
	// Null prints as "null". Otherwise, two subscriptions print as "2 subscription(s)" followed by
	// their two ToString texts joined with no separator.
	return subscriptions == null ? "null" : $"{subscriptions.Count()} subscription(s)" + string.Concat(subscriptions.Select(sub => sub.ToString()));
}
