using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using LorraTix.Helpers;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Messages.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorraTix.Services.Navigation;

/// <summary>
/// Maps each app window to the NavigationManager of its page, and holds at most one camera window.
/// </summary>
public class WindowsManagementService : IWindowsManagementService
{
    #region fields

    /// <summary>
    /// A window is added only after its page sends WindowStartedMessage, so a window that is still
    /// opening is not in this map.
    /// </summary>
    private readonly Dictionary<Window, NavigationManager> _windows = new Dictionary<Window, NavigationManager>();
    private readonly IServiceProvider _serviceProvider;
    private Window _cameraWindow = null;
    /// <summary>
    /// The url that the window still opening shows once its page starts; null while no window is
    /// opening.
    /// </summary>
    private string _pendingUrl = null;
    #endregion


    #region constructor

    public WindowsManagementService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;

        // Register for Nav request messages
        WeakReferenceMessenger.Default.Register<PageChangeRequestMessage>(this, HandlePageChangeRequest);
    }

    #endregion

    /// <summary>
    /// Can be used as in the Index.razor file 
    /// to find the window that is responsible for showing that page.
    /// </summary>
    /// <param name="navigationManager">The navigation manager for the blazor page.</param>
    /// <returns>The window that show's the page corresponding to the navigationManager</returns>
    public Window GetParentWindow(NavigationManager navigationManager)
    {
        // Returns null when no tracked window owns this manager, because the default pair has a
        // null key.
        return _windows.FirstOrDefault(w => w.Value == navigationManager).Key;
    }


    // Opens the given url in a window
    // If there already exists an open window, open the url in the existing window
    public void OpenWindow(string url)
    {
        // Any url goes to the first tracked window; a new window opens only when none is tracked or
        // opening.
        if (_windows.Count > 0)
        {
            NavigationManager navManager = _windows[_windows.First().Key];
            navManager.NavigateTo(url);
            WeakReferenceMessenger.Default.Send(new LocationChangedMessage(new LocationChangedEventArgs(url, false)));
            return;
        }
        else if (_pendingUrl != null)
        {
            // A window is still opening: it shows the latest url once its page starts.
            _pendingUrl = url;
        }
        else
        {
            Window newWindow = new Window(new MainPage());
            newWindow.Destroying += WindowOnDestroying;
            _pendingUrl = url;

            try
            {
                // Registered before OpenWindow so the start message cannot be missed. The handler
                // unregisters itself, so it runs for this window only.
                WeakReferenceMessenger.Default.Register<WindowStartedMessage>(this, (r, m) =>
                {
                    NavigationManager navigation = (m.Value as LorraTix.Pages.Index).Navigation;
                    navigation.LocationChanged += NavigationOnLocationChanged;
                   navigation.NavigateTo(_pendingUrl);
                    _pendingUrl = null;
                    _windows.Add(newWindow, navigation);

                    WeakReferenceMessenger.Default.Unregister<WindowStartedMessage>(this);
                });
                // Register throws InvalidOperationException if an earlier registration is still
                // there; the window is then not opened.
                Microsoft.Maui.Controls.Application.Current.OpenWindow(newWindow);
            } catch(System.InvalidOperationException e) { }
        }

    }

    /// <summary>
    /// Only one camera window at a time; calls while one is open are ignored. Windows 10 or older
    /// gets the legacy page.
    /// </summary>
    public void StartCamera(Checksheet checksheet, string url)
    {
        if (_cameraWindow != null)
        {
            return;
        }
        ContentPage cameraPage;
        if(WindowsVersionHelper.IsWindows10OrOlder)
        {
            var legacy = _serviceProvider.GetService<Legacy.LegacyCameraPage>();
            legacy.AttachChecksheet(checksheet);
            cameraPage = legacy;
        }
        else
        {
            var cam = _serviceProvider.GetService<CameraPage>();
            cam.AttachChecksheet(checksheet);
            cameraPage = cam;
        }

        Window win = new Window(cameraPage);

        // Runs when the camera window is closed. The identity check leaves the field alone if
        // CloseCamera already cleared it, so the page may see Dispose twice.
        win.Destroying += (_, _) =>
        {
            if (_cameraWindow == win)
                _cameraWindow = null;

            if (cameraPage is IDisposable disposable)
                disposable.Dispose();
        };
        _cameraWindow = win; 
        Microsoft.Maui.Controls.Application.Current.OpenWindow(_cameraWindow);
    }

    public void CloseCamera()
    {
        var win = _cameraWindow;
        if(win == null)
            return;
        // Cleared before closing so that StartCamera can open a new camera window straight away.
        _cameraWindow = null;
        if (win.Page is IDisposable disposable)
            disposable.Dispose();
        Microsoft.Maui.Controls.Application.Current.CloseWindow(win);
    }
    private static void NavigationOnLocationChanged(object sender, LocationChangedEventArgs e)
    {
        WeakReferenceMessenger.Default.Send(new LocationChangedMessage(e));
    }

    public void CloseWindow(NavigationManager navManager)
    {
        Window win = _windows.FirstOrDefault(w => w.Value == navManager).Key;
        if (win != null)
        {
            Microsoft.Maui.Controls.Application.Current?.CloseWindow(win);
        }
    }

    public void AssignNavigationManager(NavigationManager navigationManager)
    {
    }


    // Handles the page change request by calling a specified page
    private void HandlePageChangeRequest(object recipient, PageChangeRequestMessage message)
    {
        // Needs at least one tracked window; First throws on an empty map.
        NavigationManager navManager = _windows[_windows.First().Key];
        navManager.NavigateTo(message.Value);
    }

    /// <summary>
    /// Once the last window is removed, the next OpenWindow creates a new one. A window closed
    /// before its page started drops its start registration and url.
    /// </summary>
    private void WindowOnDestroying(object sender, EventArgs e)
    {
        if (!_windows.Remove((Window) sender))
        {
            WeakReferenceMessenger.Default.Unregister<WindowStartedMessage>(this);
            _pendingUrl = null;
        }
    }
}
