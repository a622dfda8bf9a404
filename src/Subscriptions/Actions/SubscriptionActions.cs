/*
 * Defines the outcomes that subscription calls report: error-code enums, ApiStatus-based result
 * classes that carry a success flag with an optional code, a settable callback record, and a
 * parameter struct that bundles user data with a completion delegate.
 */
using IxneVia.Client.CommonUtils.Web;
using Ixnevia.Subscriptions.Model;
using System;
using System.Collections.Generic;

namespace Ixnevia.Subscriptions.Actions
{
	public enum eSubscribeResult
	{
		InvalidToken,
		SubscriptionTokenError,
		PubSubConnectionFailure,
		PubSubDisconnected,
		PubSubError,
		PubSubServerError,
		OpenSubscriptionPageError
	};

	public sealed class SubscribeResult : ApiStatus<eSubscribeResult>
	{
		public string Error { get; private set; }

		/// <summary>
		/// With the defaults this is a success with no code and empty error text; a failure passes
		/// false plus a code.
		/// </summary>
		public SubscribeResult(bool success = true, eSubscribeResult? errorCode = null, string error = "")
		{
			Success = success;
			ErrorCode = errorCode;
			Error = error;
		}
	}

	public class SubscriptionResult : ApiStatus<eSubscriptionResult>
	{
		public List<Subscription> Subscriptions { get; set; }
		public string PublicKey { get; set; }

		/// <summary>
		/// With the defaults this is a success whose subscription list and public key are both
		/// null.
		/// </summary>
		public SubscriptionResult(
			bool success = true,
			List<Subscription> subscriptions = null,
			string publicKey = null,
			eSubscriptionResult? errorCode = null)
		{
			Success = success;
			ErrorCode = errorCode;
			Subscriptions = subscriptions;
			PublicKey = publicKey;
		}
	}

	/// <summary>
	/// OK is the first member, so it is also the enum's default value.
	/// </summary>
	public enum eSubscriptionResult
	{
		OK,
		WebRequestFailure,
		SubscriptionInfoMissing,
		PublicKeyInfoMissing,
		UnexpectedSubscriptionInfoFormat,
		UnexpectedPublicKeyInfoFormat
	}

	/// <summary>
	/// Mirrors SubscribeResult's fields in settable form, and adds the raw Result text and the
	/// Params that produced it.
	/// </summary>
	class SubscriptionResultCallback
	{
		public bool Success { get; set; }
		public eSubscribeResult? ErrorCode { get; set; }
		public string Error { get; set; }
		public string Result { get; set; }
		public SubscriptionsParams Params { get; set; }
	}

	/// <summary>
	/// Being a struct, each assignment copies it; Callback receives a subscription together with a
	/// string.
	/// </summary>
	struct SubscriptionsParams
	{
		public string encodedUserToken { get; set; }
		public string userName { get; set; }
		public string muid { get; set; }
		public string extensionId { get; set; }
		public Action<Subscription, string> Callback { get; set; }
		public int id { get; set; }
	};
}
