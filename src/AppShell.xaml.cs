/*
 * Builds the application shell from its markup.
 */
namespace AlsaVik;

public partial class AppShell : Shell
{
	public AppShell()
	{
		InitializeComponent();
	}
}
