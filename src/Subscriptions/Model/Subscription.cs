/*
 * Represents one subscription decoded from JSON. Server fields have private setters, while the
 * plan info, the token and the expired flag can be set by other code. Validate requires a
 * username, an extension id and a positive plan id, plus a title, a description and a positive
 * period when plan info is present, and logs the ToString dump on failure. Equality, the operators
 * and the hash code all compare only Username, ExtensionId and PlanId, so subscriptions with
 * different ids, states or expiries compare equal.
 */
using System;
using Newtonsoft.Json;
using IxneVia.Client.CommonUtils.Logging;
using Ixnevia.Subscriptions.Logic;

namespace Ixnevia.Subscriptions.Model
{
    [Serializable]
    public class Subscription
    {
        [JsonProperty("id")]
        public int SubscriptionID { get; private set; }

        [JsonProperty("pid")]
        public int PlanId { get; private set; }

        [JsonProperty("uid")]
        public string Username { get; private set; }

        [JsonProperty("extid")]
        public string ExtensionId { get; private set; }

        [JsonProperty("muid")]
        public string MUID { get; private set; }

        /// <summary>
        /// Expiry and Grace are raw numbers from "exp" and "grc", and nothing here converts them.
        /// </summary>
        [JsonProperty("exp")]
        public long Expiry { get; private set; }

        [JsonProperty("grc")]
        public long Grace { get; private set; }

        [JsonProperty("state")]
        public eState State { get; private set; }

        [JsonProperty("planInfo")]
        public Info Plan { get; set; }

        /// <summary>
        /// JsonIgnore keeps the token out of both serialization and deserialization.
        /// </summary>
        [JsonIgnore] public string Token { get; set; }

        [JsonProperty("expired")]
        public bool Expired { get; set; }

        /// <summary>
        /// Example: PlanId 3 with Plan.PeriodMonths 0 is invalid even when the other fields are
        /// set, while a null Plan skips the plan checks entirely.
        /// </summary>
        internal bool Validate()
        {
            bool extraValidation = true;
            if (Plan != null)
            {
                extraValidation = !string.IsNullOrEmpty(Plan.Description) && !string.IsNullOrEmpty(Plan.Title) && Plan.PeriodMonths > 0;
            }
            bool valid = !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(ExtensionId) && PlanId > 0 && extraValidation;
            if (!valid)
            {
                LogHelper.GetLogger().LogError("Invalid subscription", ToString());
            }
            return valid;
        }

        /// <summary>
        /// Multi-line dump used in the validation error log; it leaves out SubscriptionID, MUID and
        /// Grace.
        /// </summary>
        public override string ToString()
        {
            string str = $"\r\nPlanId: {PlanId},\r\n" +
                         $"Username: {Username},\r\n" +
                         $"ExtensionId: {ExtensionId},\r\n" +
                         $"Expiry: {Expiry},\r\n" +
                         $"State: {State}";
            if (Plan != null)
            {
                str += $"\r\nPlan.Title: {Plan.Title},\r\n" +
                            $"Plan.Description: {Plan.Description},\r\n" +
                            $"Plan.PeriodMonths: {Plan.PeriodMonths},\r\n" +
                            $"Plan.Price: {Plan.Price}";
            }
            return str;
        }

        public static bool operator ==(Subscription a, Subscription b)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return a.Username == b.Username && a.ExtensionId == b.ExtensionId && a.PlanId == b.PlanId;
        }

        public static bool operator !=(Subscription a, Subscription b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            // Requires the exact runtime type, so an instance of a subclass never equals a base
            // instance.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var other = (Subscription)obj;

            return this == other;
        }

        public override int GetHashCode()
        {
            // XORs the same three fields that equality compares, so equal subscriptions produce
            // equal hashes.
            return Username.GetHashCode() ^ ExtensionId.GetHashCode() ^ PlanId.GetHashCode();
        }

        [Serializable]
        public class Info
        {
            [JsonProperty("title")]
            public string Title { get; private set; }

            [JsonProperty("description")]
            public string Description { get; private set; }

            [JsonProperty("periodMonths")]
            public int PeriodMonths { get; private set; }

            [JsonProperty("price")]
            public double Price { get; private set; }
        }

        public enum eState
        {
            Active,
            Cancelled,
            Revoked,
        }
    }
}
