using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Storage;
using LorraTix.Components.Common;
using LorraTix.Components.Workpacks;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Serialization;
using LorraTix.Models.Inspections;
using LorraTix.Services.IO;
using LorraTix.Services.UI;
using LorraTix.Services.Workpack;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Task = System.Threading.Tasks.Task;

namespace LorraTix.Components
{
    public class IndexMenu : ComponentBase
    {
        private bool _isPopupVisible = false;
        private Guid _anotherCatalogId;
        private int _currentProjectGroupId;
        
        private MobileDialog backupDialog;
        
        [CascadingParameter]
        public DialogFactory Dialogs { get; set; }

        [Parameter]
        public Guid SelectedCatalogId { get; set; }
        
        [Parameter]
        public EventCallback OnExampleWorkpackReloaded { get; set; }

        [Inject]
        private Services.Device.IKeepAwakeService KeepAwakeService { get; set; }

        [Inject]
        private ExampleWorkpackPreloadService ExampleWorkpackPreloadService { get; set; }
        
        [Inject]
        private TutorialService TutorialService { get; set; }

        [Inject] 
        private NavigationManager Navigation { get; set; }
        
        [Inject]
        private WorkpackMergeService WorkpackMergeService { get; set; }
        
        [Inject]
        private Microsoft.EntityFrameworkCore.IDbContextFactory<InspectionContext> DbFactory { get; set; }
        
        [Inject]
        private IPathService PathSvc { get; set; }

        private string LoadingText { get; set; } = "";

        private bool IsLoading { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikLoaderContainer>(0);
            builder.AddComponentParameter(1, "Visible", IsLoading);
            builder.AddComponentParameter(2, "Text", LoadingText);
            builder.AddComponentParameter(3, "LoaderPosition", LoaderPosition.Start);
            builder.AddComponentParameter(4, "LoaderType", LoaderType.ConvergingSpinner);
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\r\n\r\n");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "tw-bg-bg-gray tw-flex tw-flex-col tw-min-w-[200px] p-2 tw-overflow-y-auto tw-h-full");

            builder.OpenComponent<TelerikButton>(8);
            builder.AddComponentParameter(9, "FillMode", "flat");
            builder.AddComponentParameter(10, "Size", "large");
            builder.AddComponentParameter(11, "Class", "tw-py-2");
            builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateBackup_OnClicked));
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(14, "\r\n        Backup\r\n    ")));
            builder.CloseComponent();
            builder.AddMarkupContent(15, "\r\n    ");

            builder.OpenComponent<TelerikButton>(16);
            builder.AddComponentParameter(17, "FillMode", "flat");
            builder.AddComponentParameter(18, "Size", "large");
            builder.AddComponentParameter(19, "Class", "tw-py-2");
            builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMergeWorkpackSelector));
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(22, "\r\n        Merge\r\n    ")));
            builder.CloseComponent();
            builder.AddMarkupContent(23, "\r\n    ");

            builder.OpenComponent<TelerikButton>(24);
            builder.AddComponentParameter(25, "FillMode", "flat");
            builder.AddComponentParameter(26, "Size", "large");
            builder.AddComponentParameter(27, "Class", "tw-py-2");
            builder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartTutorial_OnClicked));
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(30, "\r\n        Tutorial\r\n    ")));
            builder.CloseComponent();
            builder.AddMarkupContent(31, "\r\n    ");

            builder.OpenComponent<TelerikButton>(32);
            builder.AddComponentParameter(33, "FillMode", "flat");
            builder.AddComponentParameter(34, "Size", "large");
            builder.AddComponentParameter(35, "Class", "tw-py-2");
            builder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadExampleWorkpack_OnClicked));
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(38, "\r\n        Reload Example\r\n    ")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.AddMarkupContent(39, "\r\n\r\n");

            builder.OpenComponent<CatalogSelectionPopup>(40);
            builder.AddComponentParameter(41, "CurrentCatalogId", SelectedCatalogId);
            builder.AddComponentParameter(42, "ProjectGroupId", _currentProjectGroupId);
            builder.AddComponentParameter(43, "OnCatalogSelected", EventCallback.Factory.Create<Guid>(this, OnCatalogSelected));
            builder.AddComponentParameter(44, "Visible", _isPopupVisible);
            builder.AddComponentParameter(45, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _isPopupVisible = value));
            builder.CloseComponent();
            builder.AddMarkupContent(46, "\r\n\r\n");

            builder.OpenComponent<MobileDialog>(47);
            builder.AddComponentReferenceCapture(48, value => backupDialog = (MobileDialog)value);
            builder.CloseComponent();
        }
        
        private async Task CreateBackup_OnClicked()
        {
            Stream workpackZipStream = null;
            try
            {
                using var keepActive = KeepAwakeService.RequestActive();
                IsLoading = true;
                LoadingText = "Preparing metadata...";
                await InvokeAsync(StateHasChanged);

                var catalog = await Task.Run(() =>
                {
                    return CreateCatalog(SelectedCatalogId);
                });

                var token = new CancellationTokenSource().Token;
                LoadingText = "Creating backup workpack file...";
                await InvokeAsync(StateHasChanged);
                workpackZipStream = await Task.Run(() =>
                {
                    return DirectoryService.CreateZipAsync(PathSvc.GetWorkpackPath(SelectedCatalogId));
                }, token);

                LoadingText = "Waiting for user to save...";
                await InvokeAsync(StateHasChanged);
                var result = await FileSaver.Default.SaveAsync($"backup_{catalog.Name}_{DateTime.Now:yy-MM-dd_HH-mm-ss-ff}.iwb", workpackZipStream, token);
                if (result.IsSuccessful)
                {
                    IsLoading = false;
                    await InvokeAsync(StateHasChanged);
                    await backupDialog.AlertAsync($"Backup created at\n`{result.FilePath}`", "Backup created", MobileDialog.DialogStatus.Success);
                }
                else if (result.FilePath != null)
                {
                    IsLoading = false;
                    await InvokeAsync(StateHasChanged);
                    await backupDialog.AlertAsync($"Could not save backup:\n{result.Exception.Message}", "Backup failed", MobileDialog.DialogStatus.Failed);
#if DEBUG
                    Console.WriteLine(result.Exception.ToString());
#endif
                }
                else
                {
                    IsLoading = false;
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception e)
            {
                IsLoading = false;
                await InvokeAsync(StateHasChanged);
                await backupDialog.AlertAsync($"Could not create backup:\n{e.Message}", "Backup failed", MobileDialog.DialogStatus.Failed);
            }
            finally
            {
                workpackZipStream?.Close();
            }
        }

        private async Task OpenMergeWorkpackSelector()
        {
            await using var db = await DbFactory.CreateDbContextAsync();
            
            var currentCatalog = await db.Catalogs.FirstOrDefaultAsync(c => c.Id == SelectedCatalogId);
            if (currentCatalog != null)
            {
                _currentProjectGroupId = currentCatalog.Project.GroupId;
                _isPopupVisible = true;
            }
        }

        private void CloseMergeWorkpackSelector()
        {
            _isPopupVisible = false;
        }

        private async Task OnCatalogSelected(Guid selectedCatalogId)
        {
            _isPopupVisible = false;
            IsLoading = true;
            LoadingText = "Loading workpack data...";
            
            var progress = new Progress<string>(value =>
            {
                LoadingText = value;
                StateHasChanged();
            });
            
            try
            {
                await Task.Run(() =>
                {
                   return WorkpackMergeService.CompareWorkpacksAsync(SelectedCatalogId, selectedCatalogId, progress);
                });
            }
            catch (Exception e)
            {
                IsLoading = false;
                await InvokeAsync(StateHasChanged);
                await backupDialog.AlertAsync($"Could not compare the workpacks:\n{e.Message}", "Merge failed", MobileDialog.DialogStatus.Failed);
                return;
            }
            
            IsLoading = false;
            Navigation.NavigateTo("/merge");
        }

        private async Task<Catalog> CreateCatalog(Guid catalogId)
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            db.ChangeTracker.LazyLoadingEnabled = false;
            
            var catalog = db.Catalogs.Include(cat => cat.Adhd).First(cat => cat.Id == catalogId);
            db.Entry(catalog).State = EntityState.Detached;

            catalog.Checksheets = new List<Checksheet>();
            catalog.Checksheets.AddRange(GetChecksheets(db));

            var serializedCatalog = JsonSerializer.Serialize(catalog);
            await File.WriteAllTextAsync(Path.Combine(PathSvc.GetWorkpackPath(SelectedCatalogId), Catalog.Filename), serializedCatalog);

            return catalog;
        }

        private async Task StartTutorial_OnClicked()
        {
            await TutorialService.ResetTutorialAsync("main");
            await TutorialService.StartTutorialAsync("main", true);
        }
        
        private async Task ReloadExampleWorkpack_OnClicked()
        {
            try
            {
                IsLoading = true;
                LoadingText = "Resetting example workpack...";
                await InvokeAsync(StateHasChanged);

                // Reset the preload flag to allow fresh injection
                await ExampleWorkpackPreloadService.ResetPreloadFlagAsync();
                
                LoadingText = "Loading fresh example workpack...";
                await InvokeAsync(StateHasChanged);

                // Force reinject the example workpack
                await ExampleWorkpackPreloadService.PreloadExampleWorkpackAsync();

                IsLoading = false;
                await InvokeAsync(StateHasChanged);
                
                // Notify parent component to refresh workpack data
                await OnExampleWorkpackReloaded.InvokeAsync();
                
                await backupDialog.AlertAsync("Example workpack has been reloaded and selected!", "Example Workpack Reloaded", MobileDialog.DialogStatus.Success);
            }
            catch (Exception e)
            {
                IsLoading = false;
                await InvokeAsync(StateHasChanged);
                await backupDialog.AlertAsync($"Failed to reload example workpack:\n{e.Message}", "Reload Failed", MobileDialog.DialogStatus.Failed);
#if DEBUG
                Console.WriteLine($"Failed to reload example workpack: {e.Message}");
#endif
            }
        }

        private Checksheet[] GetChecksheets(InspectionContext db)
        {
            return db.Checksheets
                .Include(ics => ics.Photos)
                .Include(ics => ics.Documents)
                .Include(ics => ics.Sections.OrderBy(section => section.ItemNo))
                    .ThenInclude(section => section.Fields.OrderBy(field => field.ItemNo)) 
                .Include(ics => ics.Sections.OrderBy(section => section.ItemNo))
                    .ThenInclude(section => section.Sections.OrderBy(subSection => subSection.ItemNo))
                    .ThenInclude(section => section.Fields.OrderBy(field => field.ItemNo))
                .Include(ics => ics.AssociatedDevices)
                .Where(ics => ics.WorkpackId == SelectedCatalogId)
                .ToArray();
        }
    }
}
