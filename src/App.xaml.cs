/*
 * Brings the database schema up to date through the injected InspectionContext, then shows
 * MainPage inside a NavigationPage.
 */
using CommunityToolkit.Maui.Alerts;

namespace LorraTix;

using LorraTix.Inspection.Manager.Data;
using Microsoft.EntityFrameworkCore;

public partial class App : Microsoft.Maui.Controls.Application
{
    public App( InspectionContext db)
    {
        InitializeComponent();
       // Migration runs before MainPage is set, so a failed migration throws during startup.
       Migrate(db);
        MainPage = new NavigationPage(new MainPage());
    
    }

    protected override Microsoft.Maui.Controls.Window CreateWindow(Microsoft.Maui.IActivationState? activationState)
    {
        // Returns the first existing window rather than creating another.
        if (Windows.Count > 0)
        {
            return Windows[0]; 
        }
        return base.CreateWindow(activationState);
    }
    static void Migrate(InspectionContext db)
    {
        db.Database.Migrate();
    }
}
