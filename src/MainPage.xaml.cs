/*
 * Sets up the main page: hides the navigation bar, broadcasts each size allocation through the
 * weak-reference messenger, closes the window on back press, and turns off the zoom control of the
 * Blazor web view once it is initialized.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Messages.UI;

namespace LorraTix;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();

        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetBackButtonTitle(this, null);
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        // Sent before the base call, carrying the new width, height and the window that owns this
        // page, so receivers can tell which window was resized.
        WeakReferenceMessenger.Default.Send(new OnSizeAllocatedMessage(new()
        {
            Width = width,
            Height = height,
            Window = this.GetParentWindow(),
        }));

        base.OnSizeAllocated(width, height);
    }

    protected override bool OnBackButtonPressed()
    {
        // Closes the whole window hosting this page rather than navigating back within it.
        Application.Current.CloseWindow(this.GetParentWindow());

        return base.OnBackButtonPressed();
    }
   /// <summary>
   /// Dieser Handler wird aufgerufen, nachdem Ihr BlazorWebView-Steuerelement das interne CoreWebView2 initialisiert hat.
   /// <see cref="Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView"/> Parameterklasseneigenschaften <see cref="BlazorWebViewInitializedEventArgs"/>
   /// </summary>
   /// <param name="sender"></param>
   /// <param name="e"></param>
    private void DisableZoomOnInitialized(object sender, Microsoft.AspNetCore.Components.WebView.BlazorWebViewInitializedEventArgs e)
    {
          // CoreWebView2 is the WebView2 control underneath the BlazorWebView, so this removes its
          // built-in zoom controls.
          e.WebView.CoreWebView2.Settings.IsZoomControlEnabled = false;
    }


  
}
