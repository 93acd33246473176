/*
 * Shows the given URL in its web view, under the given title.
 */
namespace AlsaVik.Pages;

public partial class SubView : ContentPage
{
    public SubView(string url, string title)
    {
        InitializeComponent();
        Title = title;
        subWebView.Source = url;
    }
}
