/*
 * Hosts the signed-in web portal in a web view and keeps session state around it. When the page
 * appears, it reuses the static logged-in user, rebuilds one from tokens saved in preferences, or
 * opens the login page if no token is saved. The token is passed to the portal's entry URL in its
 * query string. The navigation handler watches web view requests. A portal logout link clears the
 * session and returns to login, ordinary portal pages load in place, and other links are cancelled
 * and sent to the mail composer or the external browser.
 */
using AlsaVik.Model;
using AlsaVik.Pages;
using AlsaVik.Structure;

namespace AlsaVik;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Shared by all instances; null means no active session, so OnAppearing falls back to saved
    /// preferences.
    /// </summary>
    public static User LoggedInUser;
    /// <summary>
    /// Keeps OnAppearing from reloading the web view each time the page reappears; it is reset on
    /// logout so a later appearance loads again.
    /// </summary>
    public bool pageLoaded = false;

    public MainPage()
    {
        InitializeComponent();

    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        if(LoggedInUser != null)
        {
            if(!pageLoaded)
                LoadPage(LoggedInUser.AccessToken);
        }
        else
        {
            // Obtener el token de acceso guardado y otros datos
            string accessToken = Preferences.Get("Access-Token", null);
            string username = Preferences.Get("Username", null);
            string firebaseToken = Preferences.Get("FirebaseToken", null);

            if (accessToken == null)
            {
                // Redirigir al login si no hay token guardado
                var loginPage = new LoginPage();
                Navigation.PushAsync(loginPage);
                return;
            }


            // The password is not kept in preferences, so the rebuilt user carries an empty one.
            LoggedInUser = new User
            {
                AccessToken = accessToken,
                Username = username,
                Password = "",
                FirebaseToken = firebaseToken
            };

            // Si tenemos el token, cargamos la página web con el token
            if(!pageLoaded)
                LoadPage(accessToken);
        }
    }

    private void LoadPage(string accessToken)
    {

        // URL a la que se añadirá el token de acceso
        string url = $"https://www.travel-portal.example/app/inc_identificacion.asp?token={accessToken}";

        mainWebView.Source = new Uri(url);
        
        pageLoaded = true;
    }

    private void DoLogout()
    {
        string username = Preferences.Get("Username", null);
        string firebaseToken = Preferences.Get("FirebaseToken", null);

        AppController.LogoutUser(username, firebaseToken);
    }

    private async void mainWebView_Navigating(object sender, WebNavigatingEventArgs e)
    {
        Uri uri = new Uri(e.Url);

        if (uri.Host == "www.travel-portal.example")
        {
            if (uri.LocalPath == "/extranet/login.asp")
            {
                var queryParams = System.Web.HttpUtility.ParseQueryString(uri.Query);
                // Extraer el parámetro 's'
                string s = queryParams["s"]?.ToLower();

                // Si 's' es igual a "close", abre LoginPage
                if (s == "close")
                {
                    DoLogout();

                    // With the saved token removed and the static user cleared, the next
                    // appearance of this page goes back to login instead of reloading.
                    Preferences.Remove("Access-Token");
                    pageLoaded = false;
                    LoggedInUser = null;

                    var loginPage = new LoginPage();
                    await Navigation.PushAsync(loginPage);
                }
            }

            // Portal pages, including the logout page, load normally in the web view; only
            // OpenFileForm.asp goes on to be opened outside.
            if (uri.LocalPath != "/OpenFileForm.asp")
                return;
        }

        e.Cancel = true;

        if (e.Url.ToLower().StartsWith("mailto:"))
        {
            var emailAddress = e.Url.Substring(7);
            var message = new Microsoft.Maui.ApplicationModel.Communication.EmailMessage
            {
                Subject = "",
                Body = "",
                BodyFormat = Microsoft.Maui.ApplicationModel.Communication.EmailBodyFormat.PlainText,
                To = new List<string>()
            };
            message.To.Add(emailAddress);

            await Microsoft.Maui.ApplicationModel.Communication.Email.Default.ComposeAsync(message);
            return;
        }

        await Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync(uri, Microsoft.Maui.ApplicationModel.BrowserLaunchMode.External);
    }
}
