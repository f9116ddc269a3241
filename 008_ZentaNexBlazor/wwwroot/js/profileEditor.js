// Opens a profile combo box's suggestion list (a manual popover) just below its input.
export function showList(input, list) {
    if (!input || !list) return;
    const box = input.getBoundingClientRect();
    list.style.position = "fixed";
    list.style.margin = "0";
    list.style.left = `${box.left}px`;
    list.style.top = `${box.bottom + 2}px`;
    list.style.minWidth = `${box.width}px`;
    if (typeof list.showPopover === "function" && !list.matches(":popover-open"))
        list.showPopover();
}
