// Stand-in for the maker's IxneVia.Client.CommonUtils.Utils and IxneVia.Client.CommonUtils.SharedFramework helpers.
using System;
using System.Threading;
using Newtonsoft.Json;

namespace IxneVia.Client.CommonUtils.Utils
{
	public sealed class SleepAwareTimer : IDisposable
	{
		readonly Timer _timer;

		public SleepAwareTimer(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period)
		{
			_timer = new Timer(callback, state, dueTime, period);
		}

		public void Dispose()
		{
			_timer.Dispose();
		}
	}

	public static class JsonUtils
	{
		// Null or malformed JSON gives default: the callers test for null.
		public static T Deserialize<T>(string json)
		{
			if (json == null)
			{
				return default;
			}

			try
			{
				return JsonConvert.DeserializeObject<T>(json);
			}
			catch (JsonException)
			{
				return default;
			}
		}

		public static string Serialize(object value)
		{
			return JsonConvert.SerializeObject(value);
		}
	}
}

namespace IxneVia.Client.CommonUtils.SharedFramework
{
	public static class DateHelper
	{
		public static DateTime ConvertUnixTimeToUTC(long seconds)
		{
			return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
		}
	}
}
