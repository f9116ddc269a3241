// Keyboard shortcuts of the curation view: n (next finding), p (previous), d (dismiss),
// Enter (apply the primary fix) and Escape, handed to OnCurationKeyAsync.
const keys = new Set(["n", "p", "d", "Enter", "Escape"]);
let registration = null;

export function register(root, dotnet) {
    unregister();
    const handler = event => {
        if (!keys.has(event.key) || event.ctrlKey || event.metaKey || event.altKey) return;
        const target = event.target;
        if (target && (target.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(target.tagName))) return;
        if (root && !root.isConnected) return;
        dotnet.invokeMethodAsync("OnCurationKeyAsync", event.key);
    };
    document.addEventListener("keydown", handler);
    registration = handler;
}

export function unregister() {
    if (registration) document.removeEventListener("keydown", registration);
    registration = null;
}
