/*
 * Keeps the local subscription store for the logged-in user in step with the server. Construction
 * starts a repeating timer and launches an immediate sync that is not awaited. Each sync fetches
 * detailed subscriptions, stores the public key and the list, and raises SubscriptionChanged for
 * removed, changed, renewed and cancelled entries. SyncWithRetry repeats a failed sync with
 * doubling delays, and Dispose stops the timer.
 */
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.Utils;
using Ixnevia.Login;
using Ixnevia.Subscriptions.Actions;
using Ixnevia.Subscriptions.Model;
using Ixnevia.Subscriptions.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixnevia.Subscriptions.Logic
{
	class SubscriptionSyncer : IDisposable
	{
		static readonly ILogger _logger = LogHelper.GetLogger(false);

		readonly ILoginService _loginService;
		readonly SubscriptionRepository _repository;

		SleepAwareTimer _syncTimer;

		readonly TimeSpan kSyncDelay = new TimeSpan(4, 0, 0); // every 4 hours
		/// <summary>
		/// Starts at 10 s, doubles after each failed retry, and is reset to 10 s once retrying
		/// stops.
		/// </summary>
		int _syncRetryDelay = 10000; // in milliseconds

		public event Action<Subscription> SubscriptionChanged;

		public SubscriptionSyncer(ILoginService loginService, SubscriptionRepository repository)
		{
			_loginService = loginService;
			_repository = repository;

			StartSyncTimer();
			// The returned task is not awaited, so the constructor returns while the first sync
			// may still be running.
			SyncSubscriptions();
		}

		void StartSyncTimer()
		{
			lock (this)
			{
				_syncTimer = new SleepAwareTimer(
					(a) =>
					{
						// Dispose sets this field to null, so a tick that arrives after disposal
						// does nothing.
						if (_syncTimer == null)
							return;

						try
						{
							_logger.LogInfo("Time To sync subscriptions!");
							_ = SyncSubscriptions();
						}
						catch (Exception ex)
						{
							_logger.LogErrorEx("Subscription sync error", ex);
						}
					},
					null,
					kSyncDelay,
					kSyncDelay);

				// For the four-hour interval TotalSeconds is 14400.
				_logger.LogInfo("Syncing subscriptions in {0} seconds", kSyncDelay.TotalSeconds);
			}
		}

		/// <summary>
		/// Syncs subscription information from the server and updates the local database.
		/// Raises SubscriptionChanged for every changed subscription.
		/// </summary>
		public async Task<SubscriptionResult> SyncSubscriptions()
		{
			using (SubscriptionController subscriptionController = new SubscriptionController(_loginService, _repository))
			{
				SubscriptionResult result = await subscriptionController.GetUserSubscriptions(_loginService.Username, all: false, detailed: true);

				// A failed fetch returns early, so the local store and the public key are left
				// untouched.
				if (!result.Success)
				{
					_logger.LogError($"Failed to get remote subscription data on sync. Error: {result.ErrorCode}");
					return result;
				}

				ModifySubscriptionData(result);

				return result;
			}
		}

		/// <summary>
		/// Tries to promote a subscription and its pubkey to the local database, and updates subscribed to reflect any change if needed.
		/// </summary>
		public void ModifySubscriptionData(SubscriptionResult data)
		{
			string pubkey = data.PublicKey;
			List<Subscription> subscriptions = data.Subscriptions;

			// The key is updated first; if that fails, no subscription is removed, stored or
			// reported.
			if (!_repository.UpdatePublicKey(_loginService.Username, pubkey))
			{
				_logger.LogError("Failed to update public key on sync");
				return;
			}

			if (!_repository.GetAllSubscriptions(_loginService.Username, out List<Subscription> previousSubs))
			{
				_logger.LogError("Failed to get local subscription data on sync");
				return;
			}

			// Find missing subscriptions and remove them
			List<Subscription> missingSubs = previousSubs.Except(subscriptions).ToList();
			// Except and Contains below use Subscription's own equality, so the fields it compares
			// decide what counts as missing, changed or matching.
			_repository.RemoveSubscriptions(_loginService.Username, missingSubs);

			// Store all subscriptions that are still present
			List<Subscription> newSubs = subscriptions.Except(missingSubs).ToList();
			_repository.UpdateSubscriptions(_loginService.Username, newSubs);

			// Find previous subscriptions changed to different state, and send them to the CEC
			List<Subscription> previouslyChangedSubs = subscriptions.Except(previousSubs).ToList();
			IEnumerable<Subscription> renewedSubscriptions = previousSubs.Where((sub) => sub.State == Subscription.eState.Cancelled);
			// The lambda captures the variable itself, but ToList runs before the reassignment, so
			// it still filters against the previously Cancelled entries; the result is entries
			// that are Active now.
			renewedSubscriptions = newSubs.Where((sub) => renewedSubscriptions.Contains(sub) && sub.State == Subscription.eState.Active).ToList();

			IEnumerable<Subscription> canceledSubscriptions = previousSubs.Where((sub) => sub.State == Subscription.eState.Active);
			canceledSubscriptions = newSubs.Where((sub) => canceledSubscriptions.Contains(sub) && sub.State == Subscription.eState.Cancelled).ToList();

			// Union drops duplicates, so an entry that falls into several groups raises the event
			// once; missing entries are reported with their old local data.
			foreach (Subscription subscriptionToUpdate in missingSubs.Union(previouslyChangedSubs).Union(renewedSubscriptions).Union(canceledSubscriptions))
				SubscriptionChanged?.Invoke(subscriptionToUpdate);
		}

		/// <summary>
		/// Callers cannot await this method, and it runs until a sync succeeds or the delay cap is
		/// reached.
		/// </summary>
		public async void SyncWithRetry()
		{
			bool stopRetrying = false;
			while (!stopRetrying)
			{
				// ContinueWith yields the inner sync task, and .Result blocks until that sync has
				// finished.
				SubscriptionResult taskRes = (await Task.Delay(_syncRetryDelay).ContinueWith((t) => SyncSubscriptions())).Result;
				// Delays run 10, 20, 40 s and so on up to 1280 s; a failure at 1280 s ends the
				// loop, so there are at most eight attempts and 2550 s of waiting.
				if (taskRes.Success || _syncRetryDelay >= 1280000)
				{
					stopRetrying = true;
					_syncRetryDelay = 10000;
				}
				else
					_syncRetryDelay *= 2;
			}
		}

		public void Dispose()
		{
			// Nulling the field makes any pending tick return early, and calling Dispose again
			// does nothing.
			if (_syncTimer != null)
			{
				_syncTimer.Dispose();
				_syncTimer = null;
			}
		}
	}
}
