/*
 * Renders an iframe for PDF viewing and drives it through a JavaScript module. The module is
 * imported after the first render, and each later render pushes `PdfData` to its `loadPdf`
 * function once per distinct array. When the parameters bring a different array,
 * `OnParametersSetAsync` clears the viewer and re-arms loading for the next render. Disposal asks
 * the module to dispose before releasing the module reference.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace LorraTix.Components
{
    public class PdfViewer : ComponentBase, IAsyncDisposable {
        private bool _isJsLoaded = false;
        private bool _pdfLoaded = false;
        private byte[] _lastLoadedPdfData;
        private IJSObjectReference _pdfModule;
        
        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        [Parameter]
        public byte[] PdfData { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<div class=\"tw-flex-1 tw-h-full tw-w-full tw-overflow-hidden\" b-c8pdjy6q0v><iframe id=\"pdf-viewer-frame\" class=\"tw-w-full tw-h-full\" style=\"border: none;\" allow=\"fullscreen\" b-c8pdjy6q0v></iframe></div>");
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Load the project JavaScript module
                _pdfModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./Components/PdfViewer.razor.js");
                _isJsLoaded = true;
            }

            if (_isJsLoaded)
            {
                // `_pdfLoaded` stops the same array from being sent again on every re-render; null
                // or empty data sends nothing and leaves the flag false.
                if (PdfData is { Length: > 0 } && !_pdfLoaded)
                {
                    _pdfLoaded = true;
                    _lastLoadedPdfData = PdfData;
                    await _pdfModule.InvokeVoidAsync("loadPdf", PdfData);
                }
            }
        }
        
        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
        
            // Check if PDF data has changed
            if (PdfData != _lastLoadedPdfData)
            {
                // The comparison is by reference, so a new array with identical bytes still clears
                // and reloads; resetting the flag lets the next render send it.
                _pdfLoaded = false;
            
                // Clear the PDF viewer when data changes
                if (_isJsLoaded && _pdfModule != null)
                {
                    // Parameters can be set before the first render, so `clearPdf` is only called
                    // once the module exists.
                    await _pdfModule.InvokeVoidAsync("clearPdf");
                }
            }
        }
    
        public async ValueTask DisposeAsync()
        {
            if (_pdfModule != null)
            {
                try
                {
                    await _pdfModule.InvokeVoidAsync("dispose");
                }
                catch
                {
                    // Failures here are expected when the user navigates away from the page.
                    // We can safely ignore them.
                }
                finally
                {
                    // Sitting in `finally`, the reference is released even when the module's own
                    // dispose call throws.
                    await _pdfModule.DisposeAsync();
                }
            }
        }

    }
}
