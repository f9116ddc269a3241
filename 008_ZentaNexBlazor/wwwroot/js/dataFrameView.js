// Reports the data grid's scroll position and visible size, from which the view loads the
// visible region of the sheet.
export function getScrollMetrics(element) {
    if (!element) return { scrollTop: 0, scrollLeft: 0, clientWidth: 0, clientHeight: 0 };
    return {
        scrollTop: element.scrollTop,
        scrollLeft: element.scrollLeft,
        clientWidth: element.clientWidth,
        clientHeight: element.clientHeight
    };
}
