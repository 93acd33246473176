using System.Net.Http.Json;
using AlsaVik.Data;
using AlsaVik.Model;

namespace AlsaVik.Structure;

public static class AppController
{
	/// <summary>
	/// Signs the user in. When the portal refuses, the User returned has no AccessToken.
	/// </summary>
	public static User LoginUser(User user)
	{
		using var response = PortalClient.Post("login", user);
		var loggedUser = new User { Username = user.Username, FirebaseToken = user.FirebaseToken };
		if (response.IsSuccessStatusCode)
			loggedUser.AccessToken = response.Content.ReadFromJsonAsync<User>().GetAwaiter().GetResult().AccessToken;
		return loggedUser;
	}

	/// <summary>
	/// Unregisters this device's token from the user, so the portal sends it no more messages.
	/// </summary>
	public static void LogoutUser(string username, string firebaseToken)
	{
		using var response = PortalClient.Post("logout", new User { Username = username, FirebaseToken = firebaseToken });
	}
}
