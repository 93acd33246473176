#if ANDROID
using Microsoft.Maui.LifecycleEvents;
using Plugin.Firebase.Core.Platforms.Android;
#endif

namespace AlsaVik;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder.UseMauiApp<App>();
#if ANDROID
		// Firebase must be up before LoginPage asks for the device token.
		builder.ConfigureLifecycleEvents(events =>
			events.AddAndroid(android => android.OnCreate((activity, _) => CrossFirebase.Initialize(activity))));
#endif
		return builder.Build();
	}
}
