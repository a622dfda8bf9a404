// Stand-in for the maker's IxneVia.BL.Interfaces, IxneVia.BL.Interfaces.Services and Ixnevia.Login: the services
// that the client hands to SubscriptionManager.
using System;
using System.Collections.Generic;

namespace IxneVia.BL.Interfaces
{
	public interface IGenericSettingManager
	{
		T Get<T>(string key);
		string Get(string key);
		IEnumerable<string> GetKeys();
		bool Put(string key, string value);
		void Delete(string key);
	}
}

namespace IxneVia.BL.Interfaces.Services
{
	public interface IIxneviaServerService
	{
		DateTime ServerNowDateTime { get; }
		IIxneviaApi API { get; }
	}

	public interface IIxneviaApi
	{
		string MachineGuid { get; }
	}
}

namespace Ixnevia.Login
{
	public interface ILoginService
	{
		bool LoggedIn { get; }
		string Username { get; }
		string EncodedToken { get; }
		event Action<string> LogActionPerformed;
	}
}
