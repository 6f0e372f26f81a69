// Viewport size for WindowSizeService and InspectionQuestionField.
const listeners = [];
let timer;

function notify() {
    clearTimeout(timer);
    timer = setTimeout(() => listeners.forEach(ref =>
        ref.invokeMethodAsync('UpdateWindowWidth', window.innerWidth).catch(() => { })), 100);
}

export function getWindowSize() {
    return { width: window.innerWidth, height: window.innerHeight };
}

// Each initialising component adds one; removeResizeListener drops the latest.
export function addResizeListener(dotNetRef) {
    if (listeners.length === 0) window.addEventListener('resize', notify);
    listeners.push(dotNetRef);
}

export function removeResizeListener() {
    listeners.pop();
    if (listeners.length === 0) window.removeEventListener('resize', notify);
}
