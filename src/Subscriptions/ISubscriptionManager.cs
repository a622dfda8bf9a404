/*
 * Contract for listing active subscriptions and announcing each change through an event.
 */
using Ixnevia.Subscriptions.Model;
using System;
using System.Collections.Generic;

namespace Ixnevia.Subscriptions
{
	public interface ISubscriptionManager
	{
		event Action<Subscription> SubscriptionChanged;

		IEnumerable<Subscription> GetActiveSubscriptions();
	}
}
