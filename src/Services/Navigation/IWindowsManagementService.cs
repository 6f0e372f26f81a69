/*
 * Contract for MAUI windows: finding a parent window, opening and closing windows, and starting or
 * closing a camera for a checksheet; the using after the namespace resolves relative to LorraTix.
 */
namespace LorraTix.Services.Navigation;

using Inspection.Manager.Models.Workpack;
using Microsoft.AspNetCore.Components;

public interface IWindowsManagementService
{
    Microsoft.Maui.Controls.Window GetParentWindow(NavigationManager navigationManager);
    void OpenWindow(string url);
    void CloseWindow(NavigationManager navManager);
    void StartCamera(Checksheet checksheet, string url);
    void CloseCamera();
    void AssignNavigationManager(NavigationManager navigationManager);
}
