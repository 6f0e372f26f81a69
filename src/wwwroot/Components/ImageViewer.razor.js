// Pan and zoom of the image in .zoomable-image-container (DocumentPage, PhotosPage, ImageViewer).
// Sets window.imageViewer; input is taken on the document, so the image may come and go.
const min = 0.25, max = 10;
const s = { ref: null, scale: 1, x: 0, y: 0, pointers: new Map(), bound: false };

const image = () => document.querySelector('.zoomable-image-container .zoomable-image');
const inViewer = e => e.target.closest?.('.zoomable-image-container');
const clamp = v => Math.min(max, Math.max(min, v));

function apply() {
    if (s.scale <= 1) s.x = s.y = 0;
    const img = image();
    if (img) img.style.transform = `translate(${s.x}px, ${s.y}px) scale(${s.scale})`;
}

function zoomTo(level, report) {
    s.scale = Math.round(clamp(level) * 100) / 100;
    apply();
    if (report) s.ref?.invokeMethodAsync('SetZoomLevel', s.scale).catch(() => { });
}

function bind() {
    document.addEventListener('wheel', e => {
        if (!inViewer(e)) return;
        e.preventDefault();
        zoomTo(s.scale * (e.deltaY < 0 ? 1.1 : 1 / 1.1), true);
    }, { passive: false });
    document.addEventListener('pointerdown', e => {
        if (!inViewer(e)) return;
        e.target.setPointerCapture?.(e.pointerId);
        s.pointers.set(e.pointerId, { x: e.clientX, y: e.clientY });
    });
    document.addEventListener('pointermove', e => {
        const last = s.pointers.get(e.pointerId);
        if (!last) return;
        const others = [...s.pointers].filter(([id]) => id !== e.pointerId).map(([, p]) => p);
        if (others.length === 1) {
            const o = others[0], before = Math.hypot(last.x - o.x, last.y - o.y);
            if (before > 0) zoomTo(s.scale * Math.hypot(e.clientX - o.x, e.clientY - o.y) / before, true);
        } else if (others.length === 0) {
            s.x += e.clientX - last.x;
            s.y += e.clientY - last.y;
            apply();
        }
        s.pointers.set(e.pointerId, { x: e.clientX, y: e.clientY });
    });
    const up = e => s.pointers.delete(e.pointerId);
    document.addEventListener('pointerup', up);
    document.addEventListener('pointercancel', up);
    s.bound = true;
}

window.imageViewer = {
    initializeImageViewer(dotNetRef) {
        s.ref = dotNetRef;
        if (!s.bound) bind();
        s.scale = 1;
        apply();
    },
    // A new image: back to 100 %, centred; .NET hears of it only when the zoom was changed.
    reinitialize() {
        s.pointers.clear();
        zoomTo(1, s.scale !== 1);
    },
    // Level from the zoom buttons (1.0 = 100 %); a level out of range is clamped and reported back.
    setZoom(level) {
        zoomTo(Number(level), clamp(Number(level)) !== Number(level));
    },
};
