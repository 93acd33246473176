using System.Net.Http.Json;

namespace AlsaVik.Data;

/// <summary>
/// JSON over HTTP to the portal's app API. Its address is ALSAVIK_API_URL when set.
/// </summary>
public static class PortalClient
{
	static readonly HttpClient client = new();

	static Uri ApiUrl => new(Environment.GetEnvironmentVariable("ALSAVIK_API_URL") ?? "https://www.travel-portal.example/app/");

	public static HttpResponseMessage Post(string path, object body) =>
		client.PostAsJsonAsync(new Uri(ApiUrl, path), body).GetAwaiter().GetResult();
}
