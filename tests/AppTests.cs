using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AlsaVik.Host;
using Xunit;

namespace AlsaVik.Tests;

/// <summary>
/// The portal stand-in on a free loopback port, with the app's API address pointed at it.
/// </summary>
public sealed class Portal : IDisposable
{
	readonly Process process;
	readonly StringBuilder log = new();

	public Portal()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		// Port 0 lets the system pick a free port, and the listener is stopped so that the portal
		// process can bind that port.
		var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
		listener.Stop();
		process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Portal.dll"), "--urls", url]) { RedirectStandardOutput = true });
		Task.Run(() =>
		{
			for (string line; (line = process.StandardOutput.ReadLine()) != null;)
				lock (log) log.AppendLine(line);
		});
		Log("Now listening");
		// PortalClient reads this variable on every post, so setting it here sends the app's calls
		// to this portal.
		Environment.SetEnvironmentVariable("ALSAVIK_API_URL", url);
	}

	/// <summary>
	/// Waits up to ten seconds for the text, then returns the whole log whether or not it appeared,
	/// which leaves the check to the caller.
	/// </summary>
	public string Log(string expected)
	{
		SpinWait.SpinUntil(() => { lock (log) return log.ToString().Contains(expected); }, 10000);
		lock (log) return log.ToString();
	}

	public void Dispose() => process.Kill();
}

public class AppTests(Portal portal) : IClassFixture<Portal>
{
	const string SignIn = "type LoginEntryUsername agente\ntype LoginEntryPassword viaje\ntap LoginButtonSubmit\n";
	const string SignOut = "go https://www.travel-portal.example/extranet/login.asp?s=close\n";
	const string TokenPage = "https://www.travel-portal.example/app/inc_identificacion.asp?token=";
	/// <summary>
	/// xUnit builds one instance per test, so each test gets a new file; calling Start twice in one
	/// test shares the file, like a restart.
	/// </summary>
	readonly string preferences = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

	/// <summary>
	/// Starts the app as a new process on the phone would, runs the commands and gives each screen
	/// printed, with the lines printed before the next one.
	/// </summary>
	string[] Start(string commands)
	{
		// Static state would live on between runs in this one process, so it is cleared, leaving
		// the preferences file as the only thing a restart keeps.
		MainPage.LoggedInUser = null;
		var output = new StringWriter();
		new Phone(preferences, new StringReader(commands), output).Run();
		// A screen begins at a line starting with "[", and the empty piece before the first one is
		// dropped, so "[LoginPage] a\nalert: x\n[MainPage] b" gives "LoginPage] a\nalert: x\n" and
		// "MainPage] b".
		return Regex.Split(output.ToString(), @"^\[", RegexOptions.Multiline)[1..];
	}

	Dictionary<string, string> Saved() => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(preferences));

	[Fact]
	public void FirstStartShowsLoginPage()
	{
		Assert.StartsWith("LoginPage]", Start("")[0]);
	}

	[Fact]
	public void SignInLoadsThePortalWithItsToken()
	{
		var screens = Start(SignIn);
		var saved = Saved();

		Assert.Equal($"MainPage] \n  web: {TokenPage}{saved["Access-Token"]}\n", screens[^1]);
		Assert.Equal("agente", saved["Username"]);
		Assert.Contains($"login agente: device {saved["FirebaseToken"]} registered", portal.Log("login agente"));
	}

	[Fact]
	public void EmptyOrWrongCredentialsAreRefused()
	{
		var screens = Start("type LoginEntryUsername vacio\ntap LoginButtonSubmit\ntype LoginEntryUsername agente\ntype LoginEntryPassword mala\ntap LoginButtonSubmit\n");

		Assert.Equal(2, screens.Count(screen => screen.EndsWith("alert: Parámetros de inicio de sesión inválidos. [Aceptar]\n")));
		Assert.StartsWith("LoginPage]", screens[^1]);
		Assert.Contains("(LoginButtonSubmit) Iniciar sesión\n", screens[^1]);
		Assert.Equal(["Firebase-Token"], Saved().Keys);
		// The second refusal is logged after the first attempt would have been, and vacio never
		// appearing shows that the attempt without a password never reached the portal.
		Assert.DoesNotContain("vacio", portal.Log("login refused: agente"));
	}

	[Fact]
	public void SavedSessionStartsOnMainPage()
	{
		Start(SignIn);

		Assert.Equal($"MainPage] \n  web: {TokenPage}{Saved()["Access-Token"]}\n", Start("")[0]);
	}

	[Fact]
	public void PortalPagesStayInTheAppOtherLinksGoOutside()
	{
		var screens = Start(SignIn + "go https://www.travel-portal.example/extranet/login.asp?s=other\n"
			+ "go https://www.travel-portal.example/OpenFileForm.asp?id=3\ngo https://example.org/\ngo mailto:ventas@travel-portal.example\n");

		// Screens 1 to 3 follow the three sign-in commands, so screen 4 follows the first go and
		// ends with the browser line printed by the second.
		Assert.EndsWith("web: https://www.travel-portal.example/extranet/login.asp?s=other\nbrowser: https://www.travel-portal.example/OpenFileForm.asp?id=3\n", screens[4]);
		Assert.EndsWith("browser: https://example.org/\n", screens[5]);
		Assert.EndsWith("web: https://www.travel-portal.example/extranet/login.asp?s=other\nmail to ventas@travel-portal.example: \n", screens[6]);
		Assert.EndsWith("web: https://www.travel-portal.example/extranet/login.asp?s=other\n", screens[^1]);
	}

	[Fact]
	public void SignOutLinkEndsTheSession()
	{
		var screens = Start(SignIn + SignOut + SignIn);

		Assert.StartsWith("LoginPage]", screens[4]);
		Assert.EndsWith($"web: {TokenPage}{Saved()["Access-Token"]}\n", screens[^1]);

		Assert.StartsWith("LoginPage]", Start(SignOut)[^1]);
		var saved = Saved();
		Assert.False(saved.ContainsKey("Access-Token"));
		Assert.Contains($"logout agente: device {saved["FirebaseToken"]} unregistered", portal.Log("logout agente"));
	}

	[Fact]
	public void LoginLinksOpenSubViewOrTheBrowser()
	{
		var screens = Start("tap LinkRememberPassword\nback\ntap LinkRegister\nback\ntap LinkPoliticaPrivacidad\n");

		Assert.Equal("SubView] Recuperar contraseña\n  web: https://www.agency-portal.example/extranet/autolog.asp?r=FP&mobileapp=1\n", screens[1]);
		Assert.StartsWith("LoginPage]", screens[2]);
		Assert.Equal("SubView] Registro\n  web: https://www.agency-portal.example/extranet/autolog.asp?mobileapp=1\n", screens[3]);
		Assert.EndsWith("browser: https://www.agency-portal.example/politica-privacidad--2\n", screens[4]);
	}

	[Fact]
	public void BackOnLoginPageAsksToQuit()
	{
		// Each y or n is read by the alert, not run as a command; after y the loop ends, so the
		// last tap never runs.
		var screens = Start("back\nn\nback\ny\ntap LoginButtonSubmit\n");

		Assert.EndsWith("alert: Salir de AlsaVik ¿Desea salir de AlsaVik? [Sí (y) / No (n)]\n", screens[0]);
		Assert.EndsWith("alert: Salir de AlsaVik ¿Desea salir de AlsaVik? [Sí (y) / No (n)]\n(app closed)\n", screens[1]);
		Assert.Equal(2, screens.Length);
	}
}
