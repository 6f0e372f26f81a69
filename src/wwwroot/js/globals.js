// Global functions that the components call by name (loaded by index.html).
window.hideLoadingScreen = function () {
    document.getElementById('loading-screen')?.remove();
};

// DocumentPage: re-check its state when the window gets the focus back.
window.documentPage = {
    handler: null,
    registerFocusHandler(dotNetRef) {
        this.removeFocusHandler();
        this.handler = () => dotNetRef.invokeMethodAsync('OnWindowFocused').catch(() => { });
        window.addEventListener('focus', this.handler);
    },
    removeFocusHandler() {
        if (this.handler) window.removeEventListener('focus', this.handler);
        this.handler = null;
    },
};

// Keeps a touch scroll of a grid's body inside the body: at either end it is moved one pixel in,
// so the overscroll does not carry the page (iOS).
window.attachIOSGridScrollClamp = function (selector) {
    const root = document.querySelector(selector);
    if (!root || root.dataset.scrollClamp) return;
    root.dataset.scrollClamp = 'on';
    root.addEventListener('touchstart', e => {
        const body = e.target.closest('.k-grid-content');
        const end = body ? body.scrollHeight - body.clientHeight : 0;
        if (end <= 1) return;
        if (body.scrollTop <= 0) body.scrollTop = 1;
        else if (body.scrollTop >= end) body.scrollTop = end - 1;
    }, { passive: true });
};

// After rows render: line the header up with the scroll body (its scrollbar and horizontal
// scroll) and force a reflow, which Safari otherwise skips.
window.telerikGridSafariFix = function (selector) {
    const root = document.querySelector(selector);
    const body = root?.querySelector('.k-grid-content');
    if (!body) return;
    const header = () => root.querySelector('.k-grid-header');
    if (header() && !body.contains(header())) {
        header().style.paddingRight = body.offsetWidth - body.clientWidth + 'px';
        if (!body.dataset.headerSync) {
            body.dataset.headerSync = 'on';
            body.addEventListener('scroll', () => { if (header()) header().scrollLeft = body.scrollLeft; }, { passive: true });
        }
    }
    body.style.transform = 'translateZ(0)';
    void body.offsetHeight;
    body.style.transform = '';
};

// The select-all checkbox that ChecksheetsGrid.razor.js injects into the grid header. Its state is
// kept here, so the grid can report it before that module is loaded.
window.checksheetsSelectAll = { checked: false, indeterminate: false };

window.updateCustomSelectAllCheckbox = function (isAllSelected, isIndeterminate) {
    window.checksheetsSelectAll.checked = isAllSelected;
    window.checksheetsSelectAll.indeterminate = isIndeterminate;
    const box = document.querySelector('#checksheets-grid-root .grid-select-all');
    if (box) {
        box.checked = isAllSelected;
        box.indeterminate = isIndeterminate;
    }
};
