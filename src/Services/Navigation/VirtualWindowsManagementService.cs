/*
 * Emulates separate windows inside one Blazor view. Opening a window pushes the current URI onto a
 * stack and navigates away; closing pops it back, or goes to the root path when the stack is
 * empty. The camera is a native page pushed on the MAUI navigation page, and a flag allows only
 * one camera page at a time. AssignNavigationManager must be called before OpenWindow, which reads
 * the stored manager. Location changes are rebroadcast as messages through the weak-reference
 * messenger.
 */
using CommunityToolkit.Mvvm.Messaging;

using LorraTix.Helpers;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Legacy;
using LorraTix.Messages.Navigation;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;

using Sentry;

namespace LorraTix.Services.Navigation;

public class VirtualWindowsManagementService(IServiceProvider serviceProvider) : IWindowsManagementService
{
    private NavigationManager _navManager = null!;
    private readonly Stack<string> _navigationStack = new();
    private bool _isCameraOnStack = false;

    public Microsoft.Maui.Controls.Window? GetParentWindow(NavigationManager navigationManager)
    {
        // Always null, because windows here are routes within the same view.
        return null;
    }

    public void OpenWindow(string url)
    {
        // Record the current page
        _navigationStack.Push(_navManager.Uri);
        _navManager.NavigateTo(url);
    }

    public void CloseWindow(NavigationManager navManager)
    {
        var currentPageUrl = _navigationStack.Count > 0 ? _navigationStack.Pop() : "/";
        navManager.NavigateTo(currentPageUrl);
    }

    public void AssignNavigationManager(NavigationManager navigationManager)
    {
        _navManager = navigationManager;
        _navManager.LocationChanged += NavigationOnLocationChanged;
    }

    public void StartCamera(Checksheet checksheet, string startedFrom)
    {
        if (_isCameraOnStack)
        {
            return;
        }

        // The camera's starting page goes onto the same stack that CloseWindow pops.
        _navigationStack.Push(startedFrom);
        _isCameraOnStack = true;

        ContentPage cameraPage;

        if (WindowsVersionHelper.IsWindows10OrOlder)
        {
            var legacyCameraPage = serviceProvider.GetService<LegacyCameraPage>()!;
            legacyCameraPage.AttachChecksheet(checksheet);
            cameraPage = legacyCameraPage;
        }
        else
        {
            var page = serviceProvider.GetService<CameraPage>()!;
            page.AttachChecksheet(checksheet);
            cameraPage = page;
        }

        // The flag is set before the push is queued, so a second call that arrives before the page
        // appears returns early.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                // Open a new camera page
                await ((NavigationPage)Application.Current!.MainPage!).PushAsync(cameraPage);
            }
            catch (Exception ex)
            {
                // If the push fails, the flag is cleared and the top stack entry is popped, so the
                // camera can be started again.
                _isCameraOnStack = false;
                _navigationStack.TryPop(out _);
                SentrySdk.CaptureException(ex);
            }
        });
    }

    public void CloseCamera()
    {
        if (!_isCameraOnStack)
        {
            return;
        }

        // The flag is cleared before the pop is queued, so repeated calls pop only one page.
        _isCameraOnStack = false;
        // Use MainThread.BeginInvokeOnMainThread to ensure the operation is executed on the UI thread
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await ((NavigationPage)Application.Current!.MainPage!).PopAsync();
            }
            catch (Exception ex)
            {
                // Capture the exception and report it to Sentry
                SentrySdk.CaptureException(ex);
            }
        });
    }

    private static void NavigationOnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        WeakReferenceMessenger.Default.Send(new LocationChangedMessage(e));
    }
}
