// Stand-in for the phone (Android and MAUI's platform, which are not here): it starts the app on one
// UI thread, gives it preferences kept in a file, a browser, a mail app and alerts, stands in for the
// web view, and passes on typed commands: type NAME TEXT, tap NAME, go URL, back, quit.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace AlsaVik.Host;

public class Phone : SynchronizationContext, IDispatcher, IDispatcherProvider, IBrowser, IEmail, IKeyedServiceProvider
{
	readonly TextReader input;
	readonly TextWriter output;
	readonly BlockingCollection<(SendOrPostCallback, object)> queue = [];
	readonly Dictionary<WebView, string> loaded = [];
	int pending;
	bool quit;
	Thread uiThread;
	IServiceProvider services;
	MauiContext context;
	Shell shell;

	public Phone(string preferencesFile, TextReader input, TextWriter output)
	{
		this.input = input;
		this.output = output;
		SetDefault(typeof(Preferences), new FilePreferences(preferencesFile));
		SetDefault(typeof(Browser), this);
		SetDefault(typeof(Email), this);
	}

	static void SetDefault(Type essentials, object implementation) =>
		essentials.GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [implementation]);

	/// <summary>
	/// Starts the app, then runs each command line until quit, the end of the input or the app's Quit.
	/// </summary>
	public void Run()
	{
		var previous = Current;
		SetSynchronizationContext(this);
		DispatcherProvider.SetCurrent(this);
		uiThread = Thread.CurrentThread;
		Do(Start);
		for (string line; !quit && (line = input.ReadLine()) != null;)
			Do(() => Command(line.Split(' ', 3)));
		SetSynchronizationContext(previous);
	}

	void Start()
	{
		services = MauiProgram.CreateMauiApp().Services;
		context = new MauiContext(this);
		var app = (Application)services.GetRequiredService<IApplication>();
		app.Handler = new Handler(context, command => quit = command == "Terminate");
		var window = (Window)((IApplication)app).CreateWindow(new ActivationState(context));
		window.Handler = new Handler(context);
		shell = (Shell)window.Page;
		shell.Handler = new Handler(context);
		((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
		shell.CurrentPage.SendAppearing();
	}

	void Command(string[] words)
	{
		var page = shell.CurrentPage;
		var view = words.Length > 1 ? page.FindByName(words[1]) : null;
		var webView = page.GetVisualTreeDescendants().OfType<WebView>().FirstOrDefault();
		switch (words[0])
		{
			case "type" when view is Entry entry:
				entry.Text = words.Length > 2 ? words[2] : "";
				break;
			case "tap" when view is Button button:
				((IButtonController)button).SendClicked();
				break;
			case "go" when webView != null && words.Length > 1:
				Navigate(webView, words[1]);
				break;
			case "back":
				shell.SendBackButtonPressed();
				break;
			case "quit":
				quit = true;
				break;
			default:
				output.WriteLine("? type NAME TEXT | tap NAME | go URL | back | quit");
				break;
		}
	}

	/// <summary>
	/// Runs an action on the UI thread and waits until the work that it started has ended, then shows the screen.
	/// </summary>
	void Do(Action action)
	{
		action();
		Pump();
		if (quit)
		{
			output.WriteLine("(app closed)");
			return;
		}
		var page = shell.CurrentPage;
		if (page.Handler == null)
		{
			page.Handler = new Handler(context);
			foreach (var webView in page.GetVisualTreeDescendants().OfType<WebView>())
			{
				webView.PropertyChanged += (_, e) =>
				{
					if (e.PropertyName == nameof(WebView.Source))
						Dispatch(() => Load(webView));
				};
				Load(webView);
			}
			Pump();
		}
		Print(shell.CurrentPage);
	}

	void Pump()
	{
		while (pending > 0 || queue.Count > 0)
		{
			var (callback, state) = queue.Take();
			callback(state);
		}
	}

	void Load(WebView webView)
	{
		if (webView.Source is UrlWebViewSource source)
			Navigate(webView, source.Url);
	}

	void Navigate(WebView webView, string url)
	{
		var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
		((IWebViewController)webView).SendNavigating(args);
		if (!args.Cancel)
			loaded[webView] = url;
	}

	void Print(Page page)
	{
		output.WriteLine($"[{page.GetType().Name}] {page.Title}");
		foreach (var view in page.GetVisualTreeDescendants())
		{
			switch (view)
			{
				case Label label:
					output.WriteLine($"  {label.Text}");
					break;
				case Entry entry:
					output.WriteLine($"  {entry.StyleId}: [{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}]");
					break;
				case Button button:
					output.WriteLine($"  ({button.StyleId}) {button.Text}{(Hidden(button) ? " (hidden)" : "")}{(button.IsEnabled ? "" : " (disabled)")}");
					break;
				case WebView webView:
					output.WriteLine($"  web: {loaded.GetValueOrDefault(webView)}");
					break;
			}
		}
	}

	static bool Hidden(VisualElement view) => view != null && (!view.IsVisible || Hidden(view.Parent as VisualElement));

	Task<bool> Alert(Page page, AlertArguments alert)
	{
		var buttons = alert.Accept == null ? alert.Cancel : $"{alert.Accept} (y) / {alert.Cancel} (n)";
		output.WriteLine($"alert: {$"{alert.Title} {alert.Message}".Trim()} [{buttons}]");
		return Task.FromResult(alert.Accept != null && input.ReadLine()?.Trim() == "y");
	}

	public override void Post(SendOrPostCallback callback, object state) => queue.Add((callback, state));

	public override void OperationStarted() => Interlocked.Increment(ref pending);

	public override void OperationCompleted()
	{
		Interlocked.Decrement(ref pending);
		queue.Add((_ => { }, null));
	}

	public bool IsDispatchRequired => Thread.CurrentThread != uiThread;

	public bool Dispatch(Action action)
	{
		Post(_ => action(), null);
		return true;
	}

	/// <summary>
	/// Throws here, whereas MAUI's dispatcher runs the action after the delay.
	/// </summary>
	public bool DispatchDelayed(TimeSpan delay, Action action) => throw new NotSupportedException();

	/// <summary>
	/// Throws here, whereas MAUI's dispatcher returns a timer that ticks on the UI thread.
	/// </summary>
	public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

	public IDispatcher GetForCurrentThread() => IsDispatchRequired ? null : this;

	/// <summary>
	/// Only writes the address and returns true, whereas MAUI's Browser opens the address in a
	/// browser.
	/// </summary>
	public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
	{
		output.WriteLine($"browser: {uri}");
		return Task.FromResult(true);
	}

	/// <summary>
	/// Always true here, whereas MAUI's Email reports whether the device can compose mail.
	/// </summary>
	public bool IsComposeSupported => true;

	/// <summary>
	/// Only writes the recipients and subject, whereas MAUI's Email opens a composer with the
	/// message.
	/// </summary>
	public Task ComposeAsync(EmailMessage message)
	{
		output.WriteLine($"mail to {string.Join(", ", message.To)}: {message.Subject}");
		return Task.CompletedTask;
	}

	public object GetService(Type serviceType) => services.GetService(serviceType);

	public object GetKeyedService(Type serviceType, object serviceKey) =>
		serviceKey is "Microsoft.Maui.Controls.DisplayAlert"
			? (Func<Page, AlertArguments, Task<bool>>)Alert
			: ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey);

	public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
		GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} {serviceKey}");

	/// <summary>
	/// A handler with no platform view: it gives the element the phone's MauiContext and passes on commands.
	/// </summary>
	class Handler(IMauiContext context, Action<string> commands = null) : IViewHandler, IWindowHandler
	{
		public IElement VirtualView { get; private set; }
		IView IViewHandler.VirtualView => VirtualView as IView;
		IWindow IWindowHandler.VirtualView => VirtualView as IWindow;
		public IMauiContext MauiContext => context;
		public object PlatformView => null;
		public object ContainerView => null;
		public bool HasContainer { get; set; }
		public void SetVirtualView(IElement view) => VirtualView = view;
		public void Invoke(string command, object args = null) => commands?.Invoke(command);
		public void SetMauiContext(IMauiContext mauiContext) { }
		public void UpdateValue(string property) { }
		public void DisconnectHandler() { }
		public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
		public void PlatformArrange(Rect frame) { }
	}

	/// <summary>
	/// Preferences kept in a JSON file, so that the next start finds them. Set with null removes the key.
	/// </summary>
	class FilePreferences(string path) : IPreferences
	{
		readonly Dictionary<string, string> values =
			File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : [];

		/// <summary>
		/// The sharedName argument is ignored throughout, so all keys share one store, unlike MAUI,
		/// where each shared name has a store of its own.
		/// </summary>
		public bool ContainsKey(string key, string sharedName = null) => values.ContainsKey(key);

		public void Remove(string key, string sharedName = null) => Set<string>(key, null);

		/// <summary>
		/// Throws here, whereas MAUI's Preferences removes every key.
		/// </summary>
		public void Clear(string sharedName = null) => throw new NotSupportedException();

		public void Set<T>(string key, T value, string sharedName = null)
		{
			lock (values)
			{
				if (value == null)
					values.Remove(key);
				else
					values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
				File.WriteAllText(path, JsonSerializer.Serialize(values));
			}
		}

		public T Get<T>(string key, T defaultValue, string sharedName = null)
		{
			lock (values)
				return values.TryGetValue(key, out var value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
		}
	}
}
