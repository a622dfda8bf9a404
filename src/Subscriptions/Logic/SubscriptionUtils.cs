/*
 * Decides whether a subscription has expired. Its millisecond expiry is reduced to Unix seconds
 * and compared with local UTC time and with the server clock, and expiry by either clock counts.
 * Errors are swallowed and leave the earlier verdict in place.
 */
using IxneVia.BL.Interfaces.Services;
using IxneVia.Client.CommonUtils.SharedFramework;
using Ixnevia.Subscriptions.Model;
using System;

namespace Ixnevia.Subscriptions.Logic
{
	static class SubscriptionUtils
	{
		public static bool IsSubscriptionExpired(Subscription subscription, IIxneviaServerService serverService)
		{
			bool isExpired = false;

			// local expiration check
			try
			{
				isExpired = DateHelper.ConvertUnixTimeToUTC(subscription.Expiry / 1000) < DateTime.UtcNow;
			}
			catch
			{
				// don't change isExpired
			}

			// server expiration check
			try
			{
				if (GetServerUniversalDateTime(serverService) != DateTime.MaxValue)
				{
					// Server time is read a second time here, and this second read is the value
					// that is compared.
					isExpired |= DateHelper.ConvertUnixTimeToUTC(subscription.Expiry / 1000) < GetServerUniversalDateTime(serverService);
				}
			}
			catch
			{
				// don't change isExpired
			}

			return isExpired;
		}

		static DateTime GetServerUniversalDateTime(IIxneviaServerService serverService)
		{
			DateTime serverTime;

			// get the server (UTC) time, and
			// convert it (to UTC)
			try
			{
				serverTime = serverService.ServerNowDateTime;
				serverTime = serverTime.ToUniversalTime();
			}
			catch
			{
				// MaxValue signals that server time is unavailable, so the caller skips the server
				// check.
				serverTime = DateTime.MaxValue;
			}

			return serverTime;
		}
	}
}
