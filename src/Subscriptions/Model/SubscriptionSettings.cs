/*
 * Holds one stored subscription entry, a signed token plus its plan info, serialized to JSON under
 * the keys "token" and "planInfo".
 */
using System;

using Newtonsoft.Json;

namespace Ixnevia.Subscriptions.Model
{
    [Serializable]
    public class SubscriptionSettings
    {
        [JsonProperty("planInfo")]
        public Subscription.Info Plan { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        public SubscriptionSettings(string token, Subscription.Info plan)
        {
            Token = token;
            Plan = plan;
        }
    }
}
