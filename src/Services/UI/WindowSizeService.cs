/*
 * Keeps the browser window size and reports width changes. InitializeAsync imports
 * ./js/getWindowSize.js, reads the starting size and hands the script a .NET reference, after
 * which the script calls UpdateWindowWidth. _module is null until InitializeAsync finishes, so it
 * must run first.
 */
using LorraTix.Models.UI;
using Microsoft.JSInterop;


namespace LorraTix.Services.UI
{
    public class WindowSizeService
    {
        private IJSRuntime _jsRuntime;
        private IJSObjectReference? _module;
        private int _windowWidth;
        private int _windowHeight;

        public WindowSizeService(IJSRuntime jsRuntime)
        {
            _jsRuntime = jsRuntime;
        }

        /// <summary>
        /// Strict comparison: 800 is narrow, 801 is wide.
        /// </summary>
        public bool IsWideWindow => _windowWidth > 800;
        public event Action<bool, WindowDimensions>? OnResize;

        public async Task InitializeAsync()
        {
            _module = await _jsRuntime.InvokeAsync<IJSObjectReference>("import", "./js/getWindowSize.js");
            var dimensions = await GetWindowDimensionsAsync();
            _windowWidth = dimensions.Width;
            _windowHeight = dimensions.Height;
            await AddResizeListenerAsync(DotNetObjectReference.Create(this));
        }

        public async Task<WindowDimensions> GetWindowDimensionsAsync()
        {
            return await _module.InvokeAsync<WindowDimensions>("getWindowSize");
        }

        public async Task AddResizeListenerAsync<T>(DotNetObjectReference<T> dotNetObjectReference) where T : class
        {
            await _module.InvokeVoidAsync("addResizeListener", dotNetObjectReference);
        }

        public async Task RemoveResizeListenerAsync()
        {
            await _module.InvokeVoidAsync("removeResizeListener");
        }

        [JSInvokable]
        public void UpdateWindowWidth(int width)
        {
            _windowWidth = width;
            // Height keeps the last stored value because this callback receives only the width;
            // handlers get the recomputed wide flag, so a width of 1024 gives true.
            var dimensions = new WindowDimensions { Width = _windowWidth, Height = _windowHeight };
            OnResize?.Invoke(IsWideWindow, dimensions);
        }
    }
}
