// TutorialOverlay: spotlights the step's target and places #tutorial-popup beside it
// (top/bottom/left/right), or in the middle for "center" or no target.
const gap = 12, margin = 8;
let place = null;

function spotlight(rect) {
    let el = document.getElementById('tutorial-spotlight');
    if (!el) {
        el = document.createElement('div');
        el.id = 'tutorial-spotlight';
        el.style.cssText = 'position:fixed;z-index:19999;pointer-events:none;border-radius:8px;' +
            'box-shadow:0 0 0 9999px rgb(0 0 0 / .4);transition:all .2s';
        document.body.appendChild(el);
    }
    Object.assign(el.style, {
        left: rect.left - 6 + 'px', top: rect.top - 6 + 'px',
        width: rect.width + 12 + 'px', height: rect.height + 12 + 'px',
    });
}

export function updateTutorialHighlight(selector, position) {
    cleanup();
    const target = selector ? document.querySelector(selector) : null;
    target?.scrollIntoView({ block: 'nearest', inline: 'nearest' });
    place = () => {
        const popup = document.getElementById('tutorial-popup');
        if (!popup) return;
        const vw = window.innerWidth, vh = window.innerHeight;
        const pw = popup.offsetWidth, ph = popup.offsetHeight;
        let left = (vw - pw) / 2, top = (vh - ph) / 2;
        if (target && target.isConnected) {
            const r = target.getBoundingClientRect();
            spotlight(r);
            const cx = r.left + r.width / 2 - pw / 2, cy = r.top + r.height / 2 - ph / 2;
            ({
                top: () => { left = cx; top = r.top - ph - gap; },
                bottom: () => { left = cx; top = r.bottom + gap; },
                left: () => { left = r.left - pw - gap; top = cy; },
                right: () => { left = r.right + gap; top = cy; },
            })[position]?.();
        } else {
            document.getElementById('tutorial-spotlight')?.remove();
        }
        popup.style.left = Math.max(margin, Math.min(left, vw - pw - margin)) + 'px';
        popup.style.top = Math.max(margin, Math.min(top, vh - ph - margin)) + 'px';
    };
    place();
    window.addEventListener('resize', place);
    window.addEventListener('scroll', place, true);
}

export function cleanup() {
    if (place) {
        window.removeEventListener('resize', place);
        window.removeEventListener('scroll', place, true);
        place = null;
    }
    document.getElementById('tutorial-spotlight')?.remove();
}
