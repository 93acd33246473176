/*
 * Runs the login screen: it reads the username and password, hashes the password, fetches the
 * push-notification token and sends all three to AppController.LoginUser on a background thread.
 * On success it stores the returned access token, username and push token in Preferences and pops
 * this page. On failure it shows an alert and re-enables the form. The back button is captured to
 * offer quitting the app, and links open sub-pages or the external browser.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using AlsaVik.Data;
using AlsaVik.Model;
using AlsaVik.Structure;
using Plugin.Firebase.CloudMessaging;
using System.Security.Cryptography;
using System.Text;
namespace AlsaVik.Pages;

public partial class LoginPage : ContentPage
{
    public LoginPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Titles the yes/no dialog with the running assembly's name, and quits the whole application
    /// only on "Sí".
    /// </summary>
    async void AskForQuit()
    {
        string appName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
        bool answer = await DisplayAlert($"Salir de {appName}", $"¿Desea salir de {appName}?", "Sí", "No");

        if (answer)
        {
            Microsoft.Maui.Controls.Application.Current.Quit();
        }
    }

    /// <summary>
    /// Returning true consumes the back press, so this page is never popped by back navigation;
    /// only a successful login leaves it.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        AskForQuit();
        return true;
    }

    /// <summary>
    /// Pushes a SubView page titled "Recuperar contraseña" for a URL with the r=FP parameter.
    /// </summary>
    private void LinkRememberPassword_Clicked(object sender, EventArgs e)
    {
        SubView newPage = new SubView("https://www.agency-portal.example/extranet/autolog.asp?r=FP&mobileapp=1", "Recuperar contraseña");
        Navigation.PushAsync(newPage);
    }

    /// <summary>
    /// Shows the busy indicator and disables the button until there is a result, and every failure
    /// path restores both. The push token is fetched and saved before the fields are checked, so it
    /// is stored even when they are empty.
    /// </summary>
    private async void LoginButtonSubmit_Clicked(object sender, EventArgs e)
    {
        LoginWorkStatus.IsVisible = true;
        LoginButtonSubmit.IsEnabled = false;
        await CrossFirebaseCloudMessaging.Current.CheckIfValidAsync();
        string firebaseToken = await CrossFirebaseCloudMessaging.Current.GetTokenAsync();
        Preferences.Set("Firebase-Token", firebaseToken);

        if (string.IsNullOrEmpty(LoginEntryUsername.Text) || string.IsNullOrEmpty(LoginEntryPassword.Text))
        {
            await DisplayAlert("", "Parámetros de inicio de sesión inválidos.", "Aceptar");
            LoginWorkStatus.IsVisible = false;
            LoginButtonSubmit.IsEnabled = true;
            return;
        }

        string hashedPassword = GetHashedPassword(LoginEntryPassword.Text);

        User userData = new User { Username = LoginEntryUsername.Text, Password = hashedPassword, FirebaseToken = firebaseToken };

        // LoginUser runs off the UI thread, and its result is marshalled back through Dispatcher
        // because alerts, navigation and control state must be changed on the UI thread.
        await Task.Run(() =>
        {
            User loggedUser = AppController.LoginUser(userData);

            this.Dispatcher.Dispatch(async () =>
            {
                // A null user, or one without an access token, counts as a failed login. On
                // success the controls stay disabled because the page is popped.
                if (!string.IsNullOrEmpty(loggedUser?.AccessToken))
                {
                    Preferences.Set("Access-Token", loggedUser.AccessToken);
                    Preferences.Set("Username", loggedUser.Username);
                    Preferences.Set("FirebaseToken", loggedUser.FirebaseToken);
                    await Navigation.PopAsync();
                }
                else
                {
                    await DisplayAlert("", "Parámetros de inicio de sesión inválidos.", "Aceptar");
                    LoginWorkStatus.IsVisible = false;
                    LoginButtonSubmit.IsEnabled = true;
                }
            });
        });
    }

    /// <summary>
    /// Same as the password-recovery link, but the URL has no r parameter and the title is
    /// "Registro".
    /// </summary>
    private void LinkRegister_Clicked(object sender, EventArgs e)
    {
        SubView newPage = new SubView("https://www.agency-portal.example/extranet/autolog.asp?mobileapp=1", "Registro");
        Navigation.PushAsync(newPage);
    }

    /// <summary>
    /// Unlike the other links, this opens the system browser outside the app instead of a SubView.
    /// </summary>
    private async void LinkPoliticaPrivacidad_Clicked(object sender, EventArgs e)
    {
        var uri = "https://www.agency-portal.example/politica-privacidad--2";
        await Browser.Default.OpenAsync(uri, BrowserLaunchMode.External);
    }

    /// <summary>
    /// Returns the MD5 digest as lowercase hex with two characters per byte, so the result is
    /// always 32 characters long; for example, the byte 0x0A becomes "0a".
    /// </summary>
    private string GetHashedPassword(string plainPassw)
    {
        MD5 md5 = MD5.Create();
        byte[] inputBytes = Encoding.Default.GetBytes(plainPassw);
        byte[] hash = md5.ComputeHash(inputBytes);
        StringBuilder sb = new StringBuilder();

        foreach (byte b in hash)
        {
            sb.Append(b.ToString("x2")); // Add hexadecimal format
        }
        return sb.ToString();
    }
}
