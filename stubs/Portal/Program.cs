// Stand-in for the travel portal's app API (POST login, POST logout), which can't be had here.
// Accounts come from accounts.txt: a user name and the MD5 hex of the password, a line each.
// It listens on http://127.0.0.1:5080 unless --urls says otherwise.
var accounts = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "accounts.txt"))
	.Select(line => line.Split(' ')).ToDictionary(account => account[0], account => account[1]);
var devices = new Dictionary<string, HashSet<string>>();

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

app.MapPost("/login", (Account account) =>
{
	if (!accounts.TryGetValue(account.Username ?? "", out var hash) || hash != account.Password)
	{
		Console.WriteLine($"login refused: {account.Username}");
		return Results.Unauthorized();
	}
	lock (devices)
	{
		if (!devices.ContainsKey(account.Username))
			devices[account.Username] = [];
		devices[account.Username].Add(account.FirebaseToken);
	}
	Console.WriteLine($"login {account.Username}: device {account.FirebaseToken} registered");
	return Results.Ok(new { AccessToken = Guid.NewGuid().ToString("N") });
});

app.MapPost("/logout", (Account account) =>
{
	lock (devices)
	{
		if (devices.TryGetValue(account.Username ?? "", out var tokens) && tokens.Remove(account.FirebaseToken))
			Console.WriteLine($"logout {account.Username}: device {account.FirebaseToken} unregistered");
	}
	return Results.Ok();
});

app.Run(app.Configuration["urls"] == null ? "http://127.0.0.1:5080" : null);

record Account(string Username, string Password, string FirebaseToken);
