/*
 * Starts the app on Android by handing off to the shared MAUI setup.
 */
using Android.App;
using Android.Runtime;

namespace AlsaVik;

[Application]
public class MainApplication : MauiApplication
{
	public MainApplication(IntPtr handle, JniHandleOwnership ownership)
		: base(handle, ownership)
	{
	}

	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
