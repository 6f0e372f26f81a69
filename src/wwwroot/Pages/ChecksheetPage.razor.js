// ChecksheetPage: the navigation panel bar, scroll direction of the form, the scroll hint flag and
// auto-sized text areas.
const hintKey = 'checksheetScrollHintSeen';
let onScroll;

function panelBarLinks() {
    return [...document.querySelectorAll('.k-panelbar .k-link')];
}

function open(link) {
    const item = link?.closest('.k-panelbar-item');
    if (link && !(item?.getAttribute('aria-expanded') === 'true' || item?.classList.contains('k-expanded'))) link.click();
}

export function clickFirstPanelBarItem() {
    open(panelBarLinks()[0]);
}

export function clickInspectionQuestionsItem() {
    open(panelBarLinks().find(link => link.querySelector('.k-panelbar-item-text')?.textContent.trim() === 'Inspection Questions'));
}

// The main form area is re-rendered at times, so scrolls are caught on the document.
export function setupScrollDetection(dotNetRef) {
    cleanupScrollDetection();
    let last = 0;
    onScroll = e => {
        const area = e.target;
        if (!area.classList?.contains('checksheet-main-scroll-area')) return;
        const delta = area.scrollTop - last;
        if (Math.abs(delta) < 10 && area.scrollTop > 0) return;
        last = area.scrollTop;
        dotNetRef.invokeMethodAsync('OnScrollDirectionChanged', delta > 0 && area.scrollTop > 0).catch(() => { });
    };
    document.addEventListener('scroll', onScroll, { capture: true, passive: true });
}

export function cleanupScrollDetection() {
    if (onScroll) document.removeEventListener('scroll', onScroll, { capture: true });
    onScroll = null;
}

export function hasSeenScrollHint() {
    return localStorage.getItem(hintKey) === 'true';
}

export function markScrollHintSeen() {
    localStorage.setItem(hintKey, 'true');
}

export function resizeTextArea() {
    document.querySelectorAll('.checksheet-main-scroll-area textarea').forEach(ta => {
        ta.style.height = 'auto';
        ta.style.height = ta.scrollHeight + ta.offsetHeight - ta.clientHeight + 'px';
    });
}
