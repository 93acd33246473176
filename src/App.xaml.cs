/*
 * Creates the application and shows the shell as its main page.
 */
namespace AlsaVik;

public partial class App : Application
{
	public App()
	{
		InitializeComponent();

		MainPage = new AppShell();
	}
}
