/*
 * Runs the subscribe and renew flows, and queries or cancels a user's subscriptions, against a
 * REST service, while a pub/sub web socket delivers the outcome of the purchase done in the
 * browser. Subscribe and renew each fetch a token over REST, connect the socket with it, open a
 * browser page that carries the same token, and then store the callback and parameters under
 * _sync. HandlePubSubMessage later reports the outcome through NotifyCallbackAndRelease, which
 * invokes the stored callback and clears it, so a started flow reports at most one result. Query
 * and cancel parse a JSON body with a "subs" list and a "pk" key, pass the key to the repository
 * and turn each container token into a validated Subscription. A login event that leaves no user
 * logged in closes the socket.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Utils;
using IxneVia.Client.CommonUtils.Web;
using IxneVia.Client.CommonUtils.Web.RestApi;
using IxneVia.Client.CommonUtils.Web.SocketIO;
using Ixnevia.Login;
using Ixnevia.Subscriptions.Actions;
using Ixnevia.Subscriptions.Model;
using Ixnevia.Subscriptions.Settings;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixnevia.Subscriptions.Logic
{
    /// <summary>
    /// Uses _logger, _apiRequest, _token, _sync and the socket and browser helpers from PubSubBase,
    /// and holds a single pending callback at a time.
    /// </summary>
    internal class SubscriptionController : PubSubBase
    {
        protected const string kSubscriptionBaseUrl = "https://subscriptions.service.example";
        /// <summary>
        /// The {0} and {1} slots receive booleans, so string.Format writes "True" or "False" into
        /// the query.
        /// </summary>
        protected const string kSubscriptionsUserUrl = kSubscriptionBaseUrl + "/subscriptions?all={0}&detailed={1}";
        protected const string kSubscriptionSubscribeTokenUrl = kSubscriptionBaseUrl + "/token/subscribe?plan_id={0}";
        /// <summary>
        /// OpenPage fills {0} with parameters.id, {1} with the pub/sub token the socket was
        /// connected with, and {2} with parameters.muid.
        /// </summary>
        protected const string kSubscriptionSubscribeUrl = kSubscriptionBaseUrl + "/pages/subscribe?plan_id={0}&token={1}&muid={2}";
        /// <summary>
        /// The subscription id goes in the path, and the response has the same shape as the list
        /// response, so it is parsed the same way.
        /// </summary>
        protected const string kSubscriptionCancelUrl = kSubscriptionBaseUrl + "/subscriptions/{0}?all={1}&detailed={2}";
        protected const string kSubscriptionRenewTokenUrl = kSubscriptionBaseUrl + "/token/renew?subscription_id={0}";
        /// <summary>
        /// For renew, parameters.id fills the subscription_id slot instead of a plan id.
        /// </summary>
        protected const string kSubscriptionRenewUrl = kSubscriptionBaseUrl + "/pages/renew?subscription_id={0}&token={1}&muid={2}";

        private readonly ILoginService _loginService;

        private readonly SubscriptionRepository _repository;

        /// <summary>
        /// The callback receives this controller and a result that also carries the stored
        /// parameters.
        /// </summary>
        public delegate void ResultDelegate(SubscriptionController sender, SubscriptionResultCallback result);

        /// <summary>
        /// Raised after the base handling on every socket disconnect, including the closes this
        /// class triggers after handling a message.
        /// </summary>
        public event Action SubscriptionActionInterrupted;

        /// <summary>
        /// Set only once a flow has started, and cleared by NotifyCallbackAndRelease and Dispose;
        /// null means no flow is waiting.
        /// </summary>
        private ResultDelegate _callback;
        /// <summary>
        /// Echoed back in every callback result and used in error logs; a release does not clear
        /// it.
        /// </summary>
        private SubscriptionsParams _params;

        public async Task<SubscribeResult> PerformSubscription(SubscriptionsParams subscribeParams, ResultDelegate callback)
        {
            // An empty encoded user token is rejected before any network call.
            if (string.IsNullOrEmpty(subscribeParams.encodedUserToken))
            {
                return new SubscribeResult(false, eSubscribeResult.InvalidToken);
            }

            return await Perform(kSubscriptionSubscribeTokenUrl, kSubscriptionSubscribeUrl, subscribeParams, callback);
        }

        public async Task<SubscribeResult> RenewUserSubscription(SubscriptionsParams renewParams, ResultDelegate callback)
        {
            // The guard checks the login token captured in the constructor.
            if (string.IsNullOrEmpty(_token))
            {
                return new SubscribeResult(false, eSubscribeResult.InvalidToken);
            }

            return await Perform(kSubscriptionRenewTokenUrl, kSubscriptionRenewUrl, renewParams, callback);

        }

        /// <summary>
        /// One entry of the "subs" array: a token that the repository decodes into a Subscription,
        /// plus optional plan details that are copied onto it.
        /// </summary>
        [Serializable]
        private class SubscriptionContainer
        {
            [JsonProperty("token")]
            public string Token { get; private set; }

            [JsonProperty("plan")]
            public Subscription.Info Plan { get; private set; }
        }

        /// <summary>
        /// Subscriptions and PublicKey are filled only when Result is OK.
        /// </summary>
        private class SubscriptionsData
        {
            public eSubscriptionResult Result { get; set; }
            public string PublicKey { get; set; }
            public List<SubscriptionContainer> Subscriptions { get; set; }
        }

        /// <summary>
        /// A transport failure becomes WebRequestFailure and a parse failure returns its own code;
        /// otherwise the result holds the subscriptions that passed the filter and validation, plus
        /// the public key. username is used only for logging and filtering.
        /// </summary>
        public async Task<SubscriptionResult> GetUserSubscriptions(string username, bool all = false, bool detailed = false)
        {
            _logger.LogInfo($"Trying to get user subscriptions. ({username})");
            KeyValuePair<RestApiStatus, string> response = await _apiRequest.GetAsync(string.Format(kSubscriptionsUserUrl, all, detailed));
            if (!response.Key.Success)
            {
                _logger.LogError($"Failed to get user subscriptions ({response.Key.ErrorCode} - {response.Key.StatusCode})");
                return new SubscriptionResult(false, null, null, eSubscriptionResult.WebRequestFailure);
            }

            SubscriptionsData data = ParseSubscriptionResponse(response.Value);
            if (data.Result != eSubscriptionResult.OK)
            {
                return new SubscriptionResult(false, null, null, data.Result);
            }

            List<Subscription> subs = GenerateSubscriptionsFromData(username, data);

            return new SubscriptionResult(true, subs, data.PublicKey);
        }

        public async Task<SubscriptionResult> CancelUserSubscription(string username, int subscriptionId, bool all = true, bool detailed = true)
        {
            _logger.LogInfo($"Trying to cancel user subscription. ({username} - {subscriptionId})");
            // Sends a PUT with the body {"state":"cancel"} and returns the refreshed subscription
            // list from the response.
            KeyValuePair<RestApiStatus, string> response = await _apiRequest.PutAsync(string.Format(kSubscriptionCancelUrl, subscriptionId, all, detailed), JsonUtils.Serialize(new { state = "cancel" }));
            if (!response.Key.Success)
            {
                _logger.LogError($"Failed to cancel user subscription ({response.Key.ErrorCode} - {response.Key.StatusCode})");
                return new SubscriptionResult(false, null, null, eSubscriptionResult.WebRequestFailure);
            }

            SubscriptionsData data = ParseSubscriptionResponse(response.Value);
            if (data.Result != eSubscriptionResult.OK)
            {
                return new SubscriptionResult(false, null, null, data.Result);
            }

            List<Subscription> subs = GenerateSubscriptionsFromData(username, data);

            return new SubscriptionResult(true, subs, data.PublicKey);
        }

        /// <summary>
        /// Messages are JSON arrays whose first element is a type tag: "p" carries the purchase
        /// result, "e" a server error string, and any other tag is only logged.
        /// </summary>
        protected override void HandlePubSubMessage(object obj, MessageEventArgs args)
        {
            if (args == null || args.Message == null || args.Message.Data == null)
            {
                _logger.LogWarning("Received empty message from PubSub");
                return;
            }

            JArray message = null;
            bool closeWebSocket = false;
            try
            {
                message = JsonUtils.Deserialize<JArray>(args.Message.Data);
                if (message == null)
                {
                    _logger.LogError("Failed to deserialize subscription message");
                    NotifyCallbackAndRelease(false, eSubscribeResult.PubSubError, "Failed to deserialize subscription message");
                    return;
                }

                var type = (string)message[0];
                if (type == "p")
                {
                    if (!DecodeTokenMessage(message[1]))
                    {
                        closeWebSocket = true;
                    }
                    return;
                }

                if (type == "e")
                {
                    string error = "unknown";
                    try
                    {
                        // If element 1 is missing or cannot be cast, the failure is swallowed and
                        // "unknown" is reported instead.
                        error = (string)message[1];
                    }
                    catch { }
                    _logger.LogWarning($"received subscription ({_params.id}) error: {error} ");
                    // The callback gets PubSubServerError first; NotifyDisconnection then finds it
                    // already cleared, so the caller sees only that first result.
                    NotifyCallbackAndRelease(false, eSubscribeResult.PubSubServerError, error);
                    NotifyDisconnection(error);
                    return;
                }

                _logger.LogWarning("unsupported message: " + type);
            }
            catch (Exception e)
            {
                _logger.LogErrorEx("Failed to decode message: " + (message != null ? message[0].ToString() : "empty data part"), e);
                // Reported as a disconnection with "internal-exception", which releases any
                // pending callback with PubSubDisconnected.
                NotifyDisconnection("internal-exception");
            }
            finally
            {
                // Runs after every return and after exceptions, closing the socket while
                // closeWebSocket is still false, so one handled message ends the pub/sub session.
                if (!closeWebSocket)
                {
                    base.CloseWebSocket();
                }
            }
        }

        protected override void OnWSDisconnected(object sender, CloseEventArgs e)
        {
            base.OnWSDisconnected(sender, e);
            SubscriptionActionInterrupted?.Invoke();
        }

        /// <summary>
        /// Overridden so that every disconnection notification also releases a pending callback
        /// with PubSubDisconnected and the error text.
        /// </summary>
        protected override void NotifyDisconnection(string error = null)
        {
            base.NotifyDisconnection(error);
            NotifyCallbackAndRelease(false, eSubscribeResult.PubSubDisconnected, error);
        }

        public override void Dispose()
        {
            // The callback is cleared before base disposal, so a disconnect notification raised
            // during disposal finds nothing to invoke; the login handler added in the constructor
            // is unhooked next.
            _callback = null;
            _loginService.LogActionPerformed -= _loginService_LogActionPerformed;
            base.Dispose();
        }

        public SubscriptionController(ILoginService loginService, SubscriptionRepository repository)
        {
            _loginService = loginService;
            // The encoded token is read once, here.
            _token = loginService.EncodedToken;
            _repository = repository;
            _loginService.LogActionPerformed += _loginService_LogActionPerformed;
        }

        /// <summary>
        /// The order matters: REST token, then the socket connected with it, then the browser page
        /// opened with the same token, and each failure maps to its own code. The callback is
        /// stored inside _sync, and NotifyCallbackAndRelease locks the same object, so a message
        /// that arrives while this block holds the lock waits until the callback is set.
        /// </summary>
        private async Task<SubscribeResult> Perform(string tokenUrl, string baseUrl, SubscriptionsParams parameters, ResultDelegate callback)
        {
            string pubSubToken = await GetToken(tokenUrl, parameters.id);
            lock (_sync)
            {
                if (string.IsNullOrEmpty(pubSubToken))
                {
                    return new SubscribeResult(false, eSubscribeResult.SubscriptionTokenError);
                }

                if (!ConnectToWebSocket(pubSubToken))
                {
                    return new SubscribeResult(false, eSubscribeResult.PubSubConnectionFailure);
                }

                if (!OpenPage(baseUrl, parameters, pubSubToken))
                {
                    return new SubscribeResult(false, eSubscribeResult.OpenSubscriptionPageError);
                }

                _callback = callback;
                _params = parameters;
                return new SubscribeResult(true);
            }
        }

        /// <summary>
        /// Example: {"subs":[]} parses as OK with a null key; {"subs":[{...}]} without "pk" gives
        /// PublicKeyInfoMissing; "subs" that is not a list gives UnexpectedSubscriptionInfoFormat.
        /// </summary>
        private SubscriptionsData ParseSubscriptionResponse(string response)
        {
            var dataObject = JsonUtils.Deserialize<JObject>(response);
            if (dataObject == null)
            {
                _logger.LogError("subscription response error");
                return new SubscriptionsData { Result = eSubscriptionResult.SubscriptionInfoMissing };
            }

            if (!dataObject.TryGetValue("subs", out var subToken))
            {
                _logger.LogError("subscription response missing subs property");
                return new SubscriptionsData { Result = eSubscriptionResult.SubscriptionInfoMissing };
            }

            var subs = JsonUtils.Deserialize<List<SubscriptionContainer>>(dataObject.GetProperty("subs").ToString());
            if (subs == null)
            {
                _logger.LogError("subs property is in unexpected format");
                return new SubscriptionsData { Result = eSubscriptionResult.UnexpectedSubscriptionInfoFormat };
            }

            string pk = null;
            // The public key is required only when at least one subscription came back.
            if (subs.Count > 0)
            {
                if (!dataObject.TryGetValue("pk", out JToken pkToken))
                {
                    _logger.LogError("subscription response missing pk property");
                    return new SubscriptionsData { Result = eSubscriptionResult.PublicKeyInfoMissing };
                }

                pk = (string)dataObject["pk"];
                if (string.IsNullOrEmpty(pk))
                {
                    _logger.LogError("pk property is in unexpected format");
                    return new SubscriptionsData { Result = eSubscriptionResult.UnexpectedPublicKeyInfoFormat };
                }
            }

            return new SubscriptionsData { Result = eSubscriptionResult.OK, PublicKey = pk, Subscriptions = subs };
        }

        private List<Subscription> GenerateSubscriptionsFromData(string username, SubscriptionsData data)
        {
            List<Subscription> output = new List<Subscription>();
            // Returns an empty list without touching the repository when there is nothing to
            // convert.
            if (data == null || data.Subscriptions == null || data.Subscriptions.Count == 0)
            {
                return output;
            }
            // The key is stored for the user before any token is turned into a subscription.
            _repository.UpdatePublicKey(username, data.PublicKey);
            foreach (var subCont in data.Subscriptions)
            {
                var sub = _repository.GenerateSubscriptionFromToken(username, subCont.Token);
                // Entries that the repository cannot decode, or whose decoded Username differs
                // from the caller's, are dropped without logging.
                if (sub == null || sub.Username != username)
                {
                    continue;
                }
                // Plan info from the container replaces whatever the token carried, and Validate
                // then checks it.
                sub.Plan = subCont.Plan;
                if (sub.Validate())
                {
                    output.Add(sub);
                }
            }
            return output;
        }

        private async Task<string> GetToken(string urlFormat, int id)
        {
            // id fills {0}, which is a plan id for subscribe and a subscription id for renew; a
            // failed request logs the body and returns null, which Perform maps to
            // SubscriptionTokenError.
            var response = await _apiRequest.GetAsync(string.Format(urlFormat, id));
            if (!response.Key.Success)
            {
                _logger.LogError("Failed to get Ixnevia token: " + response.Value);
                return null;
            }
            return ParsePubSubToken(response.Value);
        }

        /// <summary>
        /// Returns null when the body is not an object or has no "token"; a value that cannot be
        /// cast to string is logged and also yields null.
        /// </summary>
        private static string ParsePubSubToken(string tokenString)
        {
            var dataObject = JsonUtils.Deserialize<JObject>(tokenString);
            if (dataObject == null || !dataObject.TryGetValue("token", out JToken pubSubToken))
            {
                return null;
            }

            string output = null;
            try
            {
                output = (string)pubSubToken;
            }
            catch (Exception e)
            {
                _logger.LogErrorEx("Failed to parse Ixnevia Token", e);
            }
            return output;
        }

        private bool DecodeTokenMessage(JToken subToken)
        {
            try
            {
                // "type" is read and its value discarded, while "data" becomes the Result string
                // passed to the callback.
                _ = (string)subToken["type"];
                var data = (string)subToken["data"];
                NotifyCallbackAndRelease(true, result: data);
                return true;
            }
            catch (Exception e)
            {
                // A missing or uncastable field reports PubSubError through the callback.
                _logger.LogErrorEx("Fail to decode subscription token message: " + subToken.ToString(), e);
                NotifyCallbackAndRelease(false, eSubscribeResult.PubSubError, "fail to decode token");
                return true;
            }
        }

        /// <summary>
        /// Exceptions thrown by the callback are swallowed, and the finally step clears it even
        /// then, so the callback fires at most once.
        /// </summary>
        private void NotifyCallbackAndRelease(bool success, eSubscribeResult? errorCode = null, string error = "", string result = "")
        {
            lock (_sync)
            {
                try
                {
                    _callback?.Invoke(this, new SubscriptionResultCallback
                    {
                        Error = error,
                        Success = success,
                        ErrorCode = errorCode,
                        Result = result,
                        Params = _params
                    });
                }
                catch
                {

                }
                finally
                {
                    _callback = null;
                }
            }
        }

        private bool OpenPage(string baseUrl, SubscriptionsParams param, string token)
        {
            // Both page URLs share the order {0} id, {1} token, {2} muid.
            string uri = string.Format(baseUrl, param.id, token, param.muid);
            return base.OpenUrlInDefaultBrowser(uri);
        }

        private void _loginService_LogActionPerformed(string username)
        {
            // Fires on any login action, but closes the socket only when the service reports no
            // logged-in user.
            if (!_loginService.LoggedIn)
            {
                base.CloseWebSocket();
            }
        }
    }
}
