// Dashboard layout of the workbook editor: drag a tile by its grip to move it, drag its corner
// to resize it; the new grid cell is reported to .NET (OnTileGeometryChanged), which applies it.

let state = null;

function cell(options, grid) {
    const width = grid.clientWidth;
    const column = (width - options.gap * (options.columns - 1)) / options.columns;
    return { column, stepX: column + options.gap, stepY: options.rowHeight + options.gap };
}

function reportWidth() {
    if (!state) return;
    const { column } = cell(state.options, state.grid);
    state.dotnet.invokeMethodAsync("OnGridWidthChanged", column);
}

function onPointerDown(event) {
    if (!state) return;
    const handle = event.target.closest("[data-wb-grip], [data-wb-resize]");
    if (!handle || !state.grid.contains(handle)) return;
    const tile = handle.closest("[data-wb-tile]");
    if (!tile) return;
    event.preventDefault();
    const start = {
        tile,
        resize: handle.hasAttribute("data-wb-resize"),
        pointerX: event.clientX,
        pointerY: event.clientY,
        x: +tile.dataset.x, y: +tile.dataset.y, w: +tile.dataset.w, h: +tile.dataset.h
    };
    const { stepX, stepY } = cell(state.options, state.grid);
    const columns = state.options.columns;
    let next = { x: start.x, y: start.y, w: start.w, h: start.h };
    const move = e => {
        const dx = Math.round((e.clientX - start.pointerX) / stepX);
        const dy = Math.round((e.clientY - start.pointerY) / stepY);
        next = start.resize
            ? { x: start.x, y: start.y, w: Math.min(columns - start.x, Math.max(1, start.w + dx)), h: Math.max(1, start.h + dy) }
            : { x: Math.min(columns - start.w, Math.max(0, start.x + dx)), y: Math.max(0, start.y + dy), w: start.w, h: start.h };
        tile.style.gridColumn = `${next.x + 1} / span ${next.w}`;
        tile.style.gridRow = `${next.y + 1} / span ${next.h}`;
    };
    const up = () => {
        window.removeEventListener("pointermove", move);
        window.removeEventListener("pointerup", up);
        if (next.x !== start.x || next.y !== start.y || next.w !== start.w || next.h !== start.h)
            state?.dotnet.invokeMethodAsync("OnTileGeometryChanged", tile.dataset.wbTile,
                next.x, next.y, next.w, next.h, start.resize);
    };
    window.addEventListener("pointermove", move);
    window.addEventListener("pointerup", up);
}

export function initDashboard(grid, dotnet, options) {
    if (state && state.grid === grid) {
        state.dotnet = dotnet;
        state.options = options;
        reportWidth();
        return;
    }
    disposeDashboard();
    // The state is kept only once the grid has been set up, so a failed init leaves none behind.
    grid.style.display = "grid";
    grid.style.gridTemplateColumns = `repeat(${options.columns}, 1fr)`;
    grid.style.gridAutoRows = `${options.rowHeight}px`;
    grid.style.gap = `${options.gap}px`;
    grid.addEventListener("pointerdown", onPointerDown);
    state = { grid, dotnet, options, observer: new ResizeObserver(reportWidth) };
    state.observer.observe(grid);
    reportWidth();
}

export function disposeDashboard() {
    if (!state) return;
    state.grid.removeEventListener("pointerdown", onPointerDown);
    state.observer.disconnect();
    state = null;
}
