// Scrolling to an element by id (checksheet sections and questions, the device form).
export function ChecksheetScrollToSection(id) {
    const el = document.getElementById(id);
    const area = el?.closest('.checksheet-main-scroll-area');
    if (!area) return el?.scrollIntoView({ behavior: 'smooth', block: 'start' });
    const top = el.getBoundingClientRect().top - area.getBoundingClientRect().top + area.scrollTop;
    area.scrollTo({ top, behavior: 'smooth' });
}

export function WindowScrollToId(id) {
    document.getElementById(id)?.scrollIntoView({ behavior: 'smooth', block: 'start' });
}
