// Stand-in for the Plugin.Firebase.CloudMessaging package (push messaging), which is not served for
// net10.0: the device's registration token is made at random once a run.
using System.Security.Cryptography;

namespace Plugin.Firebase.CloudMessaging;

public static class CrossFirebaseCloudMessaging
{
	public static FirebaseCloudMessaging Current { get; } = new();
}

public class FirebaseCloudMessaging
{
	readonly string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)).Replace('+', '-').Replace('/', '_');

	public Task CheckIfValidAsync() => Task.CompletedTask;

	public Task<string> GetTokenAsync() => Task.FromResult(token);
}
