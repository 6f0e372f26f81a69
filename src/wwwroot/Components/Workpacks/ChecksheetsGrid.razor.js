// ChecksheetsGrid: a status-filter button and a select-all checkbox in the header of the grid in
// #checksheets-grid-root (first and second column), put back whenever a render drops them.
// Its functions are reached by name, so they are set on window.
const selectAll = window.checksheetsSelectAll;
let observer = null;

function headerCells() {
    const row = document.querySelector('#checksheets-grid-root .k-grid-header tr:not(.k-filter-row)');
    return row ? row.children : [];
}

function inject() {
    const cells = headerCells();
    if (cells.length < 2) return;
    if (!cells[0].querySelector('.grid-status-filter')) {
        const button = document.createElement('button');
        button.type = 'button';
        button.className = 'grid-status-filter';
        button.title = 'Filter by status';
        button.innerHTML = '<svg width="18" height="18" viewBox="0 0 24 24" fill="none" stroke="currentColor" ' +
            'stroke-width="2"><path d="M3 4h18l-7 8v6l-4 2v-8z"/></svg>';
        button.addEventListener('click', e => {
            e.stopPropagation();
            DotNet.invokeMethodAsync('LorraTix', 'ShowStatusFilter');
        });
        cells[0].appendChild(button);
    }
    if (!cells[1].querySelector('.grid-select-all')) {
        const box = document.createElement('input');
        box.type = 'checkbox';
        box.className = 'k-checkbox k-checkbox-md k-rounded-md grid-select-all';
        box.title = 'Select all';
        box.checked = selectAll.checked;
        box.indeterminate = selectAll.indeterminate;
        box.addEventListener('click', e => e.stopPropagation());
        box.addEventListener('change', () => DotNet.invokeMethodAsync('LorraTix', 'SelectAllChecksheets', box.checked));
        cells[1].appendChild(box);
    }
}

window.injectButtons = function () {
    inject();
    if (!observer) {
        observer = new MutationObserver(inject);
        observer.observe(document.body, { childList: true, subtree: true });
    }
};
