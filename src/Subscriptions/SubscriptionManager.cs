/*
 * Serves subscription queries and actions for the logged-in user. Queries are answered from the
 * local repository, while purchase, renewal and cancellation run through short-lived controllers.
 * A syncer keeps local data aligned with the server; it exists only while someone is logged in and
 * is rebuilt on each login action. After a purchase or renewal, a fresh sync runs and the caller's
 * callback gets the synced subscription or an error string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxneVia.Client.CommonUtils.Logging;
using Ixnevia.Subscriptions.Logic;
using Ixnevia.Subscriptions.Model;
using Ixnevia.Subscriptions.Settings;
using Ixnevia.Subscriptions.Actions;
using Ixnevia.Login;
using IxneVia.BL.Interfaces;
using IxneVia.BL.Interfaces.Services;

namespace Ixnevia.Subscriptions
{
    public class SubscriptionManager : ISubscriptionManager
    {
        public event Action<Subscription> SubscriptionChanged;
        /// <summary>
        /// All three services are required, and a null one throws ArgumentNullException. The syncer
        /// is created here only if a user is already logged in; later login actions recreate it
        /// through the handler.
        /// </summary>
        public SubscriptionManager(ILoginService loginService, IGenericSettingManager settings, IIxneviaServerService serverService)
        {
            if (loginService == null || settings == null || serverService == null)
            {
                throw new ArgumentNullException("Missing service");
            }

            _loginService = loginService;
            _settings = settings;
            _serverService = serverService;
            _repository = new SubscriptionRepository(settings, serverService);

            if (_loginService.LoggedIn)
            {
                _subSync = new SubscriptionSyncer(_loginService, _repository);
                _subSync.SubscriptionChanged += OnSubscriptionChanged;
            }

            _loginService.LogActionPerformed += _loginService_LogActionPerformed;
        }

        /// <summary>
        /// Returns null when logged out, or when the repository reports failure, for example when
        /// the extension has no v2 entry.
        /// </summary>
        public List<Subscription> GetExtensionSubscriptions(string extensionId, bool checkExpiration)
        {
            if (!_loginService.LoggedIn)
            {
                return null;
            }

            List <Subscription> subs = null;
            string username = _loginService.Username;
            _repository.GetExtensionSubscriptions(username, extensionId, checkExpiration, out subs);

            return subs;
        }

        public List<Subscription> GetAllSubscriptions()
        {
            if (!_loginService.LoggedIn)
            {
                return null;
            }

            List <Subscription> subs = null;
            string username = _loginService.Username;
            if (!_repository.GetAllSubscriptions(username, out subs))
            {
                _logger.LogError("Failed to get subscriptions for user " + username);
                return null;
            }

            return subs;
        }

        /// <summary>
        /// The Active filter is lazy, so state is checked only when the caller enumerates the
        /// result.
        /// </summary>
        public IEnumerable<Subscription> GetActiveSubscriptions()
        {
            var allSubs = GetAllSubscriptions();
            if (allSubs == null)
            {
                return null;
            }

            return allSubs.Where(sub => sub.State == Subscription.eState.Active);
        }

        /// <summary>
        /// On success, the fetched result is handed to the syncer, if one exists, to update local
        /// data. A failed result is logged and returned unchanged.
        /// </summary>
        public async Task<SubscriptionResult> GetSubscriptionsFromServer(bool all = false, bool detailed = true)
        {
            if (!_loginService.LoggedIn)
            {
                return null;
            }

            using (SubscriptionController controller = new SubscriptionController(_loginService, _repository))
            {
                SubscriptionResult result = await controller.GetUserSubscriptions(_loginService.Username, all, detailed);

                if (!result.Success)
                {
                    _logger.LogError("Failed to get all subscription data. Error: " + result.ErrorCode.ToString());
                    return result;
                }
                _subSync?.ModifySubscriptionData(result);

                return result;
            }
        }

        /// <summary>
        /// openPageResultCallback reports whether the controller's action started, with its error
        /// code as text. The final outcome arrives later through OnSubscriptionResult, which
        /// invokes callback. An interrupted action triggers a retried sync.
        /// </summary>
        public async void PerformSubscription(int planId, Action<bool, string> openPageResultCallback, Action<Subscription, string> callback, string extensionId = "")
        {
            if (!_loginService.LoggedIn)
            {
                return;
            }

            SubscriptionsParams subParams = new SubscriptionsParams()
            {
                encodedUserToken = _loginService.EncodedToken,
                extensionId = extensionId,
                id = planId,
                Callback = callback,
                muid = _serverService.API.MachineGuid
            };

            SubscriptionController controller = new SubscriptionController(_loginService, _repository);
            controller.SubscriptionActionInterrupted += () => { _subSync?.SyncWithRetry(); };
            SubscribeResult result = await controller.PerformSubscription(subParams, OnSubscriptionResult);

            openPageResultCallback?.Invoke(result.Success, result.ErrorCode.ToString());

            // On success the controller is left alive, because the result handler receives it as
            // sender and disposes it in its finally block. Only a failed start disposes it here.
            if (result.Success)
            {
                return;
            }

            controller.Dispose();
        }

        public async Task<SubscriptionResult> CancelSubscription(int subscriptionId)
        {
            if (!_loginService.LoggedIn)
            {
                return null;
            }

            using (SubscriptionController controller = new SubscriptionController(_loginService, _repository))
            {
                controller.SubscriptionActionInterrupted += () => { _subSync?.SyncWithRetry(); };

                SubscriptionResult result = await controller.CancelUserSubscription(_loginService.Username, subscriptionId, true, true);

                if (!result.Success)
                {
                    _logger.LogError("Failed to cancel user subscription. Error: " + result.ErrorCode.ToString());
                    return result;
                }
                _subSync?.ModifySubscriptionData(result);

                return result;
            }
        }

        /// <summary>
        /// Renews by subscription id rather than plan id. A failure to start is also reported
        /// through callback, with a null subscription and the error code text.
        /// </summary>
        public async void RenewSubscription(int subscriptionId, Action<Subscription, string> callback)
        {
            if (!_loginService.LoggedIn)
            {
                return;
            }

            SubscriptionsParams subParams = new SubscriptionsParams()
            {
                encodedUserToken = _loginService.EncodedToken,
                id = subscriptionId,
                Callback = callback,
                muid = _serverService.API.MachineGuid
            };

            SubscriptionController controller = new SubscriptionController(_loginService, _repository);
            controller.SubscriptionActionInterrupted += () => { _subSync?.SyncWithRetry(); };
            SubscribeResult result = await controller.RenewUserSubscription(subParams, OnRenewResult);

            if (result.Success)
            {
                return;
            }

            controller.Dispose();
            callback?.Invoke(null, result.ErrorCode.ToString());
        }

        /// <summary>
        /// Runs after the purchase action ends: it syncs, then looks for a non-expired subscription
        /// with the purchased plan id. A synced match counts as success even if the action reported
        /// failure, and a success without a match reports an error text. The sender is always
        /// disposed.
        /// </summary>
        private async void OnSubscriptionResult(SubscriptionController sender, SubscriptionResultCallback result)
        {
            Action<Subscription, string> callback = result.Params.Callback;
            try
            {
                SubscriptionResult syncResult = await _subSync.SyncSubscriptions();

                if (!syncResult.Success)
                {
                    _logger.LogWarning($"Fail to sync new subscription (error: {syncResult.ErrorCode} pid: {result.Params.id}).");
                }

                Subscription subscription = null;
                if (syncResult.Subscriptions != null)
                {
                    // Example: after buying plan 12, a synced list holding an expired and an
                    // active plan 12 entry yields the active one; with only the expired entry,
                    // subscription stays null.
                    subscription = syncResult.Subscriptions.FirstOrDefault(x => x.PlanId == result.Params.id && !x.Expired);
                }
                
                if (!result.Success && subscription == null)
                {
                    callback?.Invoke(null, result.Error);
                    return;
                }

                if (callback != null)
                {
                    if (subscription == null)
                    {
                        callback(null, "Subscription not received from server");
                        return;
                    }
                    callback(subscription, String.Empty);
                }
                return;
            }
            catch (Exception e)
            {
                callback?.Invoke(null, "internal error");

                _logger.LogErrorEx("Subscription internal error " + result.Params.extensionId, e);
                return;
            }
            finally
            {
                sender.Dispose();
            }
        }

        /// <summary>
        /// Matches on SubscriptionID with no expiry check. An action failure is reported even when
        /// the sync found the subscription.
        /// </summary>
        private async void OnRenewResult(SubscriptionController sender, SubscriptionResultCallback result)
        {
            Action<Subscription, string> callback = result.Params.Callback;
            try
            {
                SubscriptionResult syncResult = await _subSync.SyncSubscriptions();

                if (!syncResult.Success)
                {
                    _logger.LogWarning($"Fail to sync renewed subscription (error: {syncResult.ErrorCode} id: {result.Params.id}).");
                }

                Subscription subscription = null;
                if (syncResult.Subscriptions != null)
                { 
                    subscription = syncResult.Subscriptions.FirstOrDefault(x => x.SubscriptionID == result.Params.id);
                }

                if (!result.Success)
                {
                    callback?.Invoke(null, result.Error);
                    return;
                }
                
                if (callback != null)
                {
                    if (subscription == null)
                    {
                        callback(null, "Subscription not received from server");
                        return;
                    }
                    callback(subscription, String.Empty);
                }
                return;
            }
            catch (Exception e)
            {
                callback?.Invoke(null, "internal error");

                _logger.LogErrorEx("Renewal internal error " + result.Params.id.ToString(), e);
                return;
            }
            finally
            {
                sender.Dispose();
            }
        }

        /// <summary>
        /// Unsubscribes before disposing so the old syncer's events no longer reach this manager. A
        /// new syncer is created only for a non-empty username, and with none, the ?. calls
        /// elsewhere skip sync work.
        /// </summary>
        private void ResetSubscriptionSyncer(string username)
        {
            if (_subSync != null)
            {
                _subSync.SubscriptionChanged -= OnSubscriptionChanged;
                _subSync.Dispose();
                _subSync = null;
            }

            if (!string.IsNullOrEmpty(username))
            {
                _subSync = new SubscriptionSyncer(_loginService, _repository);
                _subSync.SubscriptionChanged += OnSubscriptionChanged;
            }
        }

        /// <summary>
        /// Ignores its argument and reads login state directly, so a logout passes null and removes
        /// the syncer.
        /// </summary>
        private void _loginService_LogActionPerformed(string username)
        {
            ResetSubscriptionSyncer(_loginService.LoggedIn ? _loginService.Username : null);
        }

        private void OnSubscriptionChanged(Subscription subscription)
        {
            // Rethrow event
            SubscriptionChanged?.Invoke(subscription);
        }

        private static readonly ILogger _logger = LogHelper.GetLogger();

        private SubscriptionSyncer _subSync;
        private readonly ILoginService _loginService;
        private readonly IGenericSettingManager _settings;
        private readonly IIxneviaServerService _serverService;
        private readonly SubscriptionRepository _repository;
    }
}
