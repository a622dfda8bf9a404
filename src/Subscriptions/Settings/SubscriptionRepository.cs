/*
 * Stores a user's subscriptions in a key-value settings store and rebuilds Subscription objects
 * from signed tokens. Each extension has two keys: a legacy key holding raw token strings, and a
 * v2 key holding JSON entries of token plus plan info. Reads merge both formats, and v2 entries
 * win when two entries share a PlanId. Writes go only to the v2 key. Tokens are verified against a
 * per-user public key kept in the store and cached in a static dictionary, and each subscription's
 * Expired flag is computed at read time.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Linq;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.JWT;
using IxneVia.Client.CommonUtils.Utils;
using Ixnevia.Subscriptions.Model;
using Ixnevia.Subscriptions.Logic;
using IxneVia.BL.Interfaces;
using IxneVia.BL.Interfaces.Services;

namespace Ixnevia.Subscriptions.Settings
{
    internal class SubscriptionRepository
    {
        public SubscriptionRepository(IGenericSettingManager settings, IIxneviaServerService serverService)
        {
            _settings = settings;
            _serverService = serverService;
        }

        /// <summary>
        /// Returns false, with subs left null, when settings are missing, the username is empty or
        /// the v2 key holds nothing; in that last case the legacy key is never read. Otherwise it
        /// returns true, listing v2 entries first and then legacy tokens whose PlanId is not yet
        /// present. With checkExpiration true, expired subscriptions from either key are dropped,
        /// and entries that fail to parse are skipped.
        /// </summary>
        public bool GetExtensionSubscriptions(string username, string extensionId, bool checkExpiration, out List<Subscription> subs)
        {
            subs = null;
            if (IsRequiredServiceUnavailable())
            {
                return false;
            }

            if (string.IsNullOrEmpty(username))
            {
                return false;
            }

            string subsSettingsKeyV2 = GetExtensionSubscriptionSettingsKeyV2(username, extensionId);
            IEnumerable<SubscriptionSettings> subList = _settings.Get<IEnumerable<SubscriptionSettings>>(subsSettingsKeyV2);
            
            if (subList == null)
            {
                return false;
            }

            subs = new List<Subscription>();
            foreach (SubscriptionSettings subSettings in subList)
            {
                Subscription sub = GenerateSubscriptionFromSubscriptionSettings(username, subSettings);
                if (sub != null && (!checkExpiration || !sub.Expired))
                {
                    subs.Add(sub);
                }
            }

            string subsSettingsKey = GetExtensionSubscriptionSettingsKey(username, extensionId);
            IEnumerable<string> validSubList = _settings.Get<IEnumerable<string>>(subsSettingsKey);
            
            // Need to verify list is not null, else will fail on exception at Subscription validation.
            if(validSubList == null)
            {
                return true;
            }

            foreach(string token in validSubList)
            { 
                Subscription sub = GenerateSubscriptionFromToken(username, token);
                // A legacy token is kept only if no v2 entry has the same PlanId. Example: v2
                // holds plan 7 and legacy holds tokens for plans 7 and 9; only the plan 9 token is
                // added, so the v2 copy with its stored plan info wins.
                if (sub != null && !subs.Exists(newSub => newSub.PlanId == sub.PlanId) && (!checkExpiration || !sub.Expired))
                {
                    subs.Add(sub);
                }
            }

            return true;
        }

        /// <summary>
        /// Collects the user's subscriptions across all extensions by scanning every setting key
        /// instead of looking them up by extension id. A failure while reading one key is logged
        /// and skipped, so it drops only that key's subscriptions.
        /// </summary>
        public bool GetAllSubscriptions(string username, out List<Subscription> subs)
        {
            subs = null;
            if (IsRequiredServiceUnavailable())
            {
                return false;
            }

            // Get ALL subscription tokens
            IEnumerable<string> allKeys = _settings.GetKeys();
            
            if (allKeys == null)
            {
                return false;
            }

            subs = new List<Subscription>();

            // Get "new" valid subs
            string pattern = kSubscriptionSettingsNamespace + "\\." + username + "\\.[a-z]+.v2$";
            IEnumerable<string> subKeys = allKeys.Where(key => Regex.IsMatch(key, pattern) && !key.EndsWith(".publickey")).ToList();
            foreach (string subsKey in subKeys)
            {
                try
                {
                    IEnumerable<SubscriptionSettings> subList = _settings.Get<IEnumerable<SubscriptionSettings>>(subsKey);

                    foreach (SubscriptionSettings subSettings in subList)
                    {
                        Subscription sub = GenerateSubscriptionFromSubscriptionSettings(username, subSettings);
                        if (sub != null)
                        {
                            subs.Add(sub);
                        }
                    }
                }
                catch(Exception e)
                {
                    _logger.LogErrorEx("Failed to get and deserialize subscriptions for" + subsKey, e);
                }
            }

            // Get "valid" token subscriptions
            try
            {
                // Keys are fetched again for the legacy pass. A null result throws inside this
                // try, which ends only the legacy pass and keeps the v2 results.
                allKeys = _settings.GetKeys();
                pattern = kSubscriptionSettingsNamespace + "\\." + username + "\\.[a-z]+$";
                // The pattern matches legacy keys such as subs.alice.notes but not
                // subs.alice.notes.v2. It also matches subs.alice.publickey, so the .publickey
                // exclusion is what keeps the stored key from being parsed as a token list.
                subKeys = allKeys.Where(key => Regex.IsMatch(key, pattern) && !key.EndsWith(".publickey")).ToList();
                foreach (string subsKey in subKeys)
                {
                    List<Subscription> userSubs = GenerateSubscriptionsFromKey(subsKey, username);
                    if (userSubs != null)
                    {
                        foreach (Subscription oldSub in userSubs)
                        {
                            // Legacy tokens are added only for PlanIds not yet present, so a v2
                            // entry wins over a legacy one for the same plan, even when they
                            // belong to different extensions.
                            if (!subs.Exists(sub => sub.PlanId == oldSub.PlanId))
                            {
                                subs.Add(oldSub);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogErrorEx($"Failed to get and deserialize old subscriptions info {e?.ToString()}");
            }

            return subs != null;
        }

        /// <summary>
        /// Turns one legacy key's token list into subscriptions. A read or deserialization failure
        /// is logged and returns whatever was built before it, never null; tokens that fail
        /// verification are skipped.
        /// </summary>
        private List<Subscription> GenerateSubscriptionsFromKey(string key, string username)
        {
            List<Subscription> subs = new List<Subscription>();

            try
            {
                IEnumerable<string> tokenList = _settings.Get<IEnumerable<string>>(key);

                foreach (string token in tokenList)
                {
                    Subscription sub = GenerateSubscriptionFromToken(username, token);
                    if (sub != null)
                    {
                        subs.Add(sub);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogErrorEx("Failed to get and deserialize subscriptions for" + key, e);
            }

            return subs;
        }

        /// <summary>
        /// Applies UpdateSubscription to each item and returns true whatever the individual
        /// results, so per-item failures show only in the log.
        /// </summary>
        public bool UpdateSubscriptions(string username, List<Subscription> subscriptions)
        {
            if (IsRequiredServiceUnavailable())
            {
                return false;
            }

            if (subscriptions == null || string.IsNullOrEmpty(username))
            {
                _logger.LogError("Cannot update null subscriptions or empty username");
                return false;
            }

            subscriptions.ForEach(sub => UpdateSubscription(username, sub));

            return true;
        }

        /// <summary>
        /// Inserts or replaces one subscription in its extension's list, then rewrites the whole
        /// list to the v2 key. The list is read with checkExpiration false, so expired entries are
        /// kept in the rewrite.
        /// </summary>
        public bool UpdateSubscription(string username, Subscription subscription)
        {
            if (IsRequiredServiceUnavailable())
            {
                return false;
            }

            if (subscription == null || string.IsNullOrEmpty(username))
            {
                _logger.LogError("Cannot update null subscription or empty username");
                return false;
            }

            List <Subscription> existingUserSubscriptions;

            // The return value is ignored. If the read fails, the list is replaced by an empty one
            // and the stored list becomes just this subscription. If the v2 key exists,
            // subscriptions read from the legacy key are in the list and get written to the v2 key
            // too.
            GetExtensionSubscriptions(username, subscription.ExtensionId, false, out existingUserSubscriptions);

            if(existingUserSubscriptions == null)
            {
                existingUserSubscriptions = new List<Subscription>();
            }

            Subscription dupSub = null;
            // Finds an entry equal to the new one using the == operator on Subscription. If none
            // matches, dupSub stays null and Remove(null) removes nothing.
            existingUserSubscriptions.ForEach(sub =>
            {
                if(sub == subscription)
                {
                    dupSub = sub;
                }
            });

            existingUserSubscriptions.Remove(dupSub);
            existingUserSubscriptions.Add(subscription);

            return UpdateExtensionSubscriptions(username, subscription.ExtensionId, existingUserSubscriptions);
        }

        public bool RemoveSubscriptions(string username, List<Subscription> subscriptions)
        {
            if (IsRequiredServiceUnavailable())
            {
                return false;
            }

            if (subscriptions == null || string.IsNullOrEmpty(username))
            {
                _logger.LogError("Cannot remove null subscriptions or empty username");
                return false;
            }

            subscriptions.ForEach(sub => RemoveSubscription(username, sub));

            return true;
        }

        /// <summary>
        /// Removes every entry that compares equal under ==. If none remain, both the legacy and v2
        /// keys are deleted; otherwise the rest is rewritten to the v2 key only.
        /// </summary>
        public bool RemoveSubscription(string username, Subscription subscription)
        {
            if (IsRequiredServiceUnavailable())
            {
                return false;
            }

            if (subscription == null || string.IsNullOrEmpty(username))
            {
                _logger.LogError("Cannot remove null subscription or empty username");
                return false;
            }

            List<Subscription> existingUserSubscriptions;

            GetExtensionSubscriptions(username, subscription.ExtensionId, false, out existingUserSubscriptions);
            string msg = $"Did not find subscription for extension {subscription.ExtensionId} when trying to delete subscription plan {subscription.PlanId}";

            if (existingUserSubscriptions == null)
            {
                _logger.LogError(msg);
                return false;
            }

            int count = existingUserSubscriptions.RemoveAll(sub => sub == subscription);
            if (count <= 0)
            {
                _logger.LogError(msg);
                return false;
            }

            return existingUserSubscriptions.Count == 0 ?
                DeleteExtensionSubscriptions(username, subscription.ExtensionId) :
                UpdateExtensionSubscriptions(username, subscription.ExtensionId, existingUserSubscriptions);
        }

        /// <summary>
        /// Stores the user's public key, then refreshes the shared cache. If the store write fails,
        /// the cache is untouched and false is returned. An unchanged key skips rebuilding, and an
        /// empty key is stored but leaves any cached key in place. A key that fails to parse is
        /// logged, yet the method still returns true.
        /// </summary>
        public bool UpdatePublicKey(string username, string publicKey)
        {
            if (IsRequiredServiceUnavailable())
            {
                return false;
            }

            string publicKeyKey = string.Format(kSubscriptionsPublicKey, username);
            if (!_settings.Put(publicKeyKey, publicKey))
            {
                return false;
            }

            if(_cachedPublicKeys.ContainsKey(username) && _cachedPublicKeys[username].PublicKey == publicKey)
            {
                return true;
            }
            
            try
            {
                if(!string.IsNullOrEmpty(publicKey))
                {
                    _cachedPublicKeys[username] = new RSAPublicKey(publicKey);
                }
            }
            catch(Exception e)
            {
                _logger.LogErrorEx("Failed to create rsa public key", e);
            }

            return true;
        }

        /// <summary>
        /// Replaces the v2 key's content with the whole list as JSON token-plus-plan pairs and
        /// leaves the legacy key alone. Only an exception from serialization or the store makes
        /// this return false.
        /// </summary>
        private bool UpdateExtensionSubscriptions(string username, string extensionId, List<Subscription> subs)
        {
            string subsKeyV2 = GetExtensionSubscriptionSettingsKeyV2(username, extensionId);
            IEnumerable<SubscriptionSettings> subPlans = subs.Select(sub => new SubscriptionSettings(sub.Token, sub.Plan));

            try
            {
                _settings.Put(subsKeyV2, JsonConvert.SerializeObject(subPlans));
            }
            catch (Exception e)
            {
                _logger.LogErrorEx("Failed to insert subscription", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes both key formats so that legacy tokens do not reappear in later reads for the
        /// extension.
        /// </summary>
        private bool DeleteExtensionSubscriptions(string username, string extensionId)
        {
            string subsKey = GetExtensionSubscriptionSettingsKey(username, extensionId);
            string subsKeyV2 = GetExtensionSubscriptionSettingsKeyV2(username, extensionId);

            try
            {
                _settings.Delete(subsKey);
                _settings.Delete(subsKeyV2);
            }
            catch (Exception e)
            {
                _logger.LogErrorEx("Failed to delete extension subscriptions", e);
                return false;
            }

            return true;
        }

        private string GetPublicKey(string username)
        {
            if (IsRequiredServiceUnavailable())
            {
                return null;
            }

            string publicKeyKey = string.Format(kSubscriptionsPublicKey, username);
            return _settings.Get(publicKeyKey);
        }

        /// <summary>
        /// Verifies a JWT with the user's public key, deserializes its payload, and attaches the
        /// raw token and an Expired flag computed against the server service. A cached key is used
        /// when present. Otherwise the stored key string goes to JwtToken.Create, and the key
        /// object it returns is cached by username. Only TokenVerficationException becomes null;
        /// other exceptions reach the caller.
        /// </summary>
        public Subscription GenerateSubscriptionFromToken(string username, string token)
        {
            try
            {
                IPublicKey cachedPublicKey = null;
                JwtToken t = null;
                if(_cachedPublicKeys.TryGetValue(username , out cachedPublicKey) && cachedPublicKey != null)
                {
                    t = JwtToken.Create(token, cachedPublicKey);
                }
                else
                {
                    t = JwtToken.Create(token, GetPublicKey(username), out cachedPublicKey);
                    if (cachedPublicKey != null)
                    {
                        _cachedPublicKeys[username] = cachedPublicKey;
                    }
                }

                Subscription sub = JsonUtils.Deserialize<Subscription>(t.Payload);
                sub.Token = token;
                sub.Expired = SubscriptionUtils.IsSubscriptionExpired(sub, _serverService);
                return sub;
            }
            catch (TokenVerficationException e)
            {
                _logger.LogErrorEx("Failed to create token for " + token, e);
                return null;
            }
        }

        /// <summary>
        /// Builds the subscription from the stored token, then overrides its Plan with the plan
        /// info stored beside it. Any exception, including one from a token that yields no
        /// subscription, is logged and becomes null.
        /// </summary>
        private Subscription GenerateSubscriptionFromSubscriptionSettings(string username, SubscriptionSettings subSettings)
        {
            try
            {
                Subscription sub = GenerateSubscriptionFromToken(username, subSettings.Token);
                sub.Plan = subSettings.Plan;
                return sub;
            }
            catch (Exception e)
            {
                _logger.LogErrorEx("Failed to create subscription " + e?.ToString());
                return null;
            }
        }

        private bool IsRequiredServiceUnavailable()
        {
            return _settings == null;
        }

        private string GetExtensionSubscriptionSettingsKey(string username, string extensionId)
        {
            return string.Format(kExtensionSubscriptionSettings, username, extensionId);
        }

        private string GetExtensionSubscriptionSettingsKeyV2(string username, string extensionId)
        {
            return string.Format(kExtensionSubscriptionSettingsV2, username, extensionId);
        }

        /// <summary>
        /// Key layout for user alice and extension notes: public key at subs.alice.publickey,
        /// legacy tokens at subs.alice.notes, v2 entries at subs.alice.notes.v2. The scanning
        /// regexes build on this namespace prefix.
        /// </summary>
        private const string kSubscriptionSettingsNamespace = "subs";

        private const string kUserSubscriptionSettingsPrefix = "subs.{0}";      // (*username)

        private const string kSubscriptionsPublicKey = "subs.{0}.publickey";          // (*username)
        private const string kExtensionSubscriptionSettings = "subs.{0}.{1}";      // (*username, *extensionId)
        private const string kExtensionSubscriptionSettingsV2 = "subs.{0}.{1}.v2"; // (*username, *extensionId)

        private static readonly ILogger _logger = LogHelper.GetLogger();
        /// <summary>
        /// Static, so parsed keys are shared by every repository instance for the life of the
        /// process, keyed by username.
        /// </summary>
        private static Dictionary<string, IPublicKey> _cachedPublicKeys = new Dictionary<string, IPublicKey>();


        private readonly IGenericSettingManager _settings;
        private readonly IIxneviaServerService _serverService;
    }
}
