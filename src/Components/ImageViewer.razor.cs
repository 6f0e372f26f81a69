/*
 * Shows a checksheet's photos in a movable, resizable Telerik window with zoom buttons and a
 * read-only zoom percentage. The photo file is read from disk and embedded in the img tag as a
 * base64 data URL. After the first render, a script module is imported and given a reference to
 * this component. Zoom then flows both ways: the buttons push the level to the script, and the
 * script can push a level back through SetZoomLevel. Dispose releases that reference.
 */
using LorraTix.Inspection.Manager.Models.Workpack;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Telerik.Blazor.Components;
using Telerik.FontIcons;

namespace LorraTix.Components
{
	public class ImageViewer : ComponentBase, IDisposable
	{
		[Inject] private IJSRuntime JSRuntime { get; set; } = null!;

		[Parameter] public Checksheet? ImageContainer { get; set; }

		private string _imageSource = "";
		private decimal _zoomLevel = 1m;

		/// <summary>
		/// Window geometry is two-way bound in BuildRenderTree, so a size or position the user sets
		/// survives later re-renders.
		/// </summary>
		public string Width { get; set; } = "800px";
		public string Height { get; set; } = "600px";
		public string Top { get; set; } = "40%";
		public string Left { get; set; } = "45%";

		private bool _visible;

		[Parameter]
		public bool Visible
		{
			get { return _visible; }
			// Raises VisibleChanged only on a real change, including when the window's own Close
			// action sets this through its binding, so a parent's bound flag follows.
			set
			{
				if (_visible == value)
					return;

				_visible = value;
				VisibleChanged.InvokeAsync(value);
			}
		}

		[Parameter] public EventCallback<bool> VisibleChanged { get; set; }

		/// <summary>
		/// Index into ImageContainer.Photos of the photo that LoadPhoto shows; the two click
		/// handlers move it one step and wrap at either end.
		/// </summary>
		int _currentPhotoIndex;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<TelerikWindow>(0);
			builder.AddComponentParameter(1, "Class", "tw-max-w-[95vw] tw-max-h-[95vh]");
			builder.AddComponentParameter(2, "Width", Width);
			builder.AddComponentParameter(3, "WidthChanged", EventCallback.Factory.Create<string>(this, value => Width = value));
			builder.AddComponentParameter(4, "Height", Height);
			builder.AddComponentParameter(5, "HeightChanged", EventCallback.Factory.Create<string>(this, value => Height = value));
			builder.AddComponentParameter(6, "Top", Top);
			builder.AddComponentParameter(7, "TopChanged", EventCallback.Factory.Create<string>(this, value => Top = value));
			builder.AddComponentParameter(8, "Left", Left);
			builder.AddComponentParameter(9, "LeftChanged", EventCallback.Factory.Create<string>(this, value => Left = value));
			builder.AddComponentParameter(10, "Visible", Visible);
			builder.AddComponentParameter(11, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => Visible = value));
			builder.AddAttribute(12, "WindowTitle", (RenderFragment)(titleBuilder =>
			{
				titleBuilder.AddMarkupContent(13, "<strong>Photos</strong>");
			}));
			builder.AddAttribute(14, "WindowActions", (RenderFragment)(actionsBuilder =>
			{
				actionsBuilder.OpenComponent<WindowAction>(15);
				actionsBuilder.AddComponentParameter(16, "Name", "Maximize");
				actionsBuilder.CloseComponent();

				actionsBuilder.OpenComponent<WindowAction>(18);
				actionsBuilder.AddComponentParameter(19, "Name", "Close");
				actionsBuilder.CloseComponent();
			}));
			builder.AddAttribute(20, "WindowContent", (RenderFragment)(contentBuilder =>
			{
				contentBuilder.OpenElement(21, "div");
				contentBuilder.AddAttribute(22, "class", "tw-p-2 tw-flex tw-justify-between");
				contentBuilder.OpenElement(23, "div");
				contentBuilder.AddAttribute(24, "class", "tw-flex");

				contentBuilder.OpenComponent<TelerikButton>(25);
				contentBuilder.AddComponentParameter(26, "Icon", FontIcon.ZoomOut);
				contentBuilder.AddComponentParameter(27, "ThemeColor", "primary");
				contentBuilder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomOut));
				contentBuilder.CloseComponent();

				contentBuilder.OpenElement(30, "input");
				contentBuilder.AddAttribute(31, "class", "form-control tw-text-xs sm:tw-text-base");
				// Shows the level as a whole percentage, so 1.25 gives (int)125, shown as "125%".
				contentBuilder.AddAttribute(32, "value", ((int)(_zoomLevel * 100)).ToString() + "%");
				contentBuilder.AddAttribute(33, "readonly");
				contentBuilder.CloseElement();

				contentBuilder.OpenComponent<TelerikButton>(35);
				contentBuilder.AddComponentParameter(36, "Icon", FontIcon.ZoomIn);
				contentBuilder.AddComponentParameter(37, "ThemeColor", "primary");
				contentBuilder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomIn));
				contentBuilder.CloseComponent();

				contentBuilder.CloseElement();
				contentBuilder.CloseElement();

				contentBuilder.OpenElement(40, "div");
				contentBuilder.AddAttribute(41, "class", "zoomable-image-container tw-overflow-hidden tw-h-full tw-flex tw-items-center tw-justify-center");
				// touch-action: none turns off the browser's own touch panning and zooming on this
				// container, and contain: strict isolates its size, layout and paint from the
				// image inside.
				contentBuilder.AddAttribute(42, "style", "touch-action: none; contain: strict;");
				contentBuilder.OpenElement(43, "img");
				contentBuilder.AddAttribute(44, "src", _imageSource);
				contentBuilder.AddAttribute(45, "class", "zoomable-image tw-transition-transform tw-origin-center");
				contentBuilder.AddAttribute(46, "style", "max-width: 100%; max-height: 90%; will-change: transform;");
				contentBuilder.CloseElement();
				contentBuilder.CloseElement();
			}));
			builder.CloseComponent();
		}

		protected override void OnInitialized()
		{
			LoadPhoto();

			base.OnInitialized();
		}

		private void PreviousButton_OnClicked()
		{
			_currentPhotoIndex += 1;

			// Going past the last index wraps to 0; with ImageContainer null the lifted comparison
			// is false and the index is kept.
			if (_currentPhotoIndex > ImageContainer?.Photos.Count - 1)
				_currentPhotoIndex = 0;

			LoadPhoto();
		}

		private void NextButton_OnClicked()
		{
			_currentPhotoIndex -= 1;

			if (_currentPhotoIndex < 0)
				_currentPhotoIndex = (ImageContainer?.Photos.Count - 1) ?? 0;

			LoadPhoto();
		}

		void LoadPhoto()
		{
			// Returns early and keeps the previous image source when there is no container, no
			// photo or no file at the path.
			if (ImageContainer is null || !ImageContainer.Photos.Any())
				return;

			var selectedPhoto = ImageContainer.Photos[_currentPhotoIndex].Filename;
			// Looks for the file at <WorkpackPath>/photos/<Filename> under the catalog's
			// WorkpackPath.
			var photoPath = Path.Combine(ImageContainer.Catalog.WorkpackPath, "photos", selectedPhoto);
			if (!File.Exists(photoPath))
				return;

			var imageData = File.ReadAllBytes(photoPath);

			_imageSource = Convert.ToBase64String(imageData);
			_imageSource = $"data:image/png;base64,{_imageSource}";
		}
		private bool _isJsLoaded = false;
		private DotNetObjectReference<ImageViewer>? _dotNetRef;

		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (firstRender)
			{
				await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./Components/ImageViewer.razor.js");
				_dotNetRef = DotNetObjectReference.Create(this);
				// Later calls reach the script functions through the global name imageViewer, and
				// the reference passed here lets the script call SetZoomLevel on this instance.
				await JSRuntime.InvokeVoidAsync("imageViewer.initializeImageViewer", _dotNetRef);
				_isJsLoaded = true;
			}
		}

		private async Task ZoomIn()
		{
			// Each click moves the level by 0.25; as an event callback on this component, the
			// handler is followed by a re-render that refreshes the percentage.
			_zoomLevel += 0.25m;
			await JSRuntime.InvokeVoidAsync("imageViewer.setZoom", _zoomLevel);
		}

		private async Task ZoomOut()
		{
			_zoomLevel -= 0.25m;
			await JSRuntime.InvokeVoidAsync("imageViewer.setZoom", _zoomLevel);
		}

		[JSInvokable]
		public void SetZoomLevel(decimal zoom)
		{
			// Called from script with a new level; StateHasChanged is needed because a script call
			// does not re-render the component by itself.
			_zoomLevel = zoom;
			StateHasChanged();
		}

		public void Dispose() => _dotNetRef?.Dispose();
	}
}
