// Scroll position of the variables list, kept across remounts: the top row's id and how far
// (as a fraction of its height) it is scrolled past the list's top edge.

function scroller(list) {
    let element = list;
    while (element && element !== document.body) {
        const style = getComputedStyle(element);
        if (/(auto|scroll)/.test(style.overflowY) && element.scrollHeight > element.clientHeight) return element;
        element = element.parentElement;
    }
    return list;
}

function rows(list) {
    return Array.from(list.querySelectorAll("[data-variable-id]"));
}

export function capturePosition(list) {
    if (!list) return null;
    const top = scroller(list).getBoundingClientRect().top;
    for (const row of rows(list)) {
        const box = row.getBoundingClientRect();
        if (box.bottom > top) {
            const offset = box.height > 0 ? Math.max(0, (top - box.top) / box.height) : 0;
            return { id: row.dataset.variableId, index: 0, offset };
        }
    }
    return null;
}

export function afterRender() {
    return new Promise(resolve => requestAnimationFrame(() => resolve()));
}

export function restoreOffset(list, id, index, offset) {
    if (!list) return;
    const all = rows(list);
    const row = (id && all.find(r => r.dataset.variableId === id)) || all[index];
    if (!row) return;
    const container = scroller(list);
    const box = row.getBoundingClientRect();
    const top = container.getBoundingClientRect().top;
    container.scrollTop += box.top - top + (offset || 0) * box.height;
}

export function scrollToSection(sectionId) {
    const section = document.getElementById(sectionId);
    if (section) section.scrollIntoView({ behavior: "smooth", block: "start" });
}

// Scrolls the list so the row at `index` (rows are `itemSize` px high) is at the top, for the virtualiser
// to load the rows around it.
export function scrollToIndex(list, index, itemSize) {
    if (!list) return;
    const container = scroller(list);
    const listTop = list.getBoundingClientRect().top - container.getBoundingClientRect().top + container.scrollTop;
    container.scrollTop = listTop + index * itemSize;
}
