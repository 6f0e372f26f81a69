// Pan and zoom of the image in .zoomable-image-container (DocumentPage, PhotosPage, ImageViewer).
// Sets window.imageViewer; input is taken on the document, so the image may come and go.
const min = 0.25, max = 10;
const state = { ref: null, scale: 1, x: 0, y: 0, pointers: new Map(), bound: false };

const image = () => document.querySelector('.zoomable-image-container .zoomable-image');
const inViewer = e => e.target.closest?.('.zoomable-image-container');
const clamp = v => Math.min(max, Math.max(min, v));

function apply() {
    if (state.scale <= 1) state.x = state.y = 0;
    const img = image();
    if (img) img.style.transform = `translate(${state.x}px, ${state.y}px) scale(${state.scale})`;
}

function zoomTo(level, report) {
    state.scale = Math.round(clamp(level) * 100) / 100;
    apply();
    if (report) state.ref?.invokeMethodAsync('SetZoomLevel', state.scale).catch(() => { });
}

function bind() {
    document.addEventListener('wheel', e => {
        if (!inViewer(e)) return;
        e.preventDefault();
        zoomTo(state.scale * (e.deltaY < 0 ? 1.1 : 1 / 1.1), true);
    }, { passive: false });
    document.addEventListener('pointerdown', e => {
        if (!inViewer(e)) return;
        e.target.setPointerCapture?.(e.pointerId);
        state.pointers.set(e.pointerId, { x: e.clientX, y: e.clientY });
    });
    document.addEventListener('pointermove', e => {
        const last = state.pointers.get(e.pointerId);
        if (!last) return;
        const others = [...state.pointers].filter(([id]) => id !== e.pointerId).map(([, p]) => p);
        if (others.length === 1) {
            const o = others[0], before = Math.hypot(last.x - o.x, last.y - o.y);
            if (before > 0) zoomTo(state.scale * Math.hypot(e.clientX - o.x, e.clientY - o.y) / before, true);
        } else if (others.length === 0) {
            state.x += e.clientX - last.x;
            state.y += e.clientY - last.y;
            apply();
        }
        state.pointers.set(e.pointerId, { x: e.clientX, y: e.clientY });
    });
    const up = e => state.pointers.delete(e.pointerId);
    document.addEventListener('pointerup', up);
    document.addEventListener('pointercancel', up);
    state.bound = true;
}

window.imageViewer = {
    initializeImageViewer(dotNetRef) {
        state.ref = dotNetRef;
        if (!state.bound) bind();
        state.scale = 1;
        apply();
    },
    // A new image: back to 100 %, centred; .NET hears of it only when the zoom was changed.
    reinitialize() {
        state.pointers.clear();
        zoomTo(1, state.scale !== 1);
    },
    // Level from the zoom buttons (1.0 = 100 %); a level out of range is clamped and reported back.
    setZoom(level) {
        zoomTo(Number(level), clamp(Number(level)) !== Number(level));
    },
};
