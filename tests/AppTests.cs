using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Xunit;

namespace AlsaVik.Tests;

public class AppTests
{
	[Fact]
	public void AppStartsWithAppShell()
	{
		var app = MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();

		Assert.IsType<AppShell>(Assert.IsType<App>(app).MainPage);
	}
}
