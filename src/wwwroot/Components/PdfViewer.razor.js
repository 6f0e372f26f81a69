// PdfViewer: shows the PDF bytes in iframe#pdf-viewer-frame through a blob URL.
let url = null;

const frame = () => document.getElementById('pdf-viewer-frame');

export function loadPdf(bytes) {
    clearPdf();
    url = URL.createObjectURL(new Blob([bytes], { type: 'application/pdf' }));
    const f = frame();
    if (f) f.src = url;
}

export function clearPdf() {
    const f = frame();
    if (f) f.src = 'about:blank';
    if (url) URL.revokeObjectURL(url);
    url = null;
}

export function dispose() {
    clearPdf();
}
