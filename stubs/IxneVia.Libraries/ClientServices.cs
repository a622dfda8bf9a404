// Stand-ins for the client's three services that its caller hands to SubscriptionManager: the settings store
// (in memory), sign-in (a plain stand-in: no accounts or passwords) and the server service (this machine's clock).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IxneVia.BL.Interfaces;
using IxneVia.BL.Interfaces.Services;
using IxneVia.Client.CommonUtils.Utils;
using Ixnevia.Login;

namespace Ixnevia.Client
{
	public class SettingManager : IGenericSettingManager
	{
		readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();

		public T Get<T>(string key)
		{
			return JsonUtils.Deserialize<T>(Get(key));
		}

		public string Get(string key)
		{
			return _values.TryGetValue(key, out string value) ? value : null;
		}

		public IEnumerable<string> GetKeys()
		{
			return _values.Keys.ToList();
		}

		public bool Put(string key, string value)
		{
			_values[key] = value;
			return true;
		}

		public void Delete(string key)
		{
			_values.TryRemove(key, out _);
		}
	}

	// Login gives the user a new token; the subscription service stand-in asks FindUser whose token it is.
	public class LoginService : ILoginService
	{
		static readonly ConcurrentDictionary<string, string> _usersByToken = new ConcurrentDictionary<string, string>();

		public event Action<string> LogActionPerformed;

		public bool LoggedIn => Username != null;
		public string Username { get; private set; }
		public string EncodedToken { get; private set; }

		public void Login(string username)
		{
			EncodedToken = Guid.NewGuid().ToString("N");
			_usersByToken[EncodedToken] = username;
			Username = username;
			LogActionPerformed?.Invoke(username);
		}

		public void Logout()
		{
			string username = Username;
			_usersByToken.TryRemove(EncodedToken ?? "", out _);
			Username = null;
			EncodedToken = null;
			LogActionPerformed?.Invoke(username);
		}

		public static string FindUser(string token)
		{
			return token != null && _usersByToken.TryGetValue(token, out string username) ? username : null;
		}
	}

	public class ServerService : IIxneviaServerService, IIxneviaApi
	{
		static readonly string kMachineGuid = Guid.NewGuid().ToString();

		public DateTime ServerNowDateTime => DateTime.UtcNow;
		public IIxneviaApi API => this;
		public string MachineGuid => kMachineGuid;
	}
}
