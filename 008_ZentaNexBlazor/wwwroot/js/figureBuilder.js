// Figure export (SVG, PNG, clipboard) and the Leaflet choropleth of the figure builder.

function save(blob, fileName) {
    const url = URL.createObjectURL(blob);
    const link = document.createElement("a");
    link.href = url;
    link.download = fileName;
    document.body.appendChild(link);
    link.click();
    link.remove();
    setTimeout(() => URL.revokeObjectURL(url), 1000);
}

function svgSize(svg) {
    const doc = new DOMParser().parseFromString(svg, "image/svg+xml").documentElement;
    const box = (doc.getAttribute("viewBox") || "").split(/[\s,]+/).map(Number);
    const width = parseFloat(doc.getAttribute("width")) || box[2] || 800;
    const height = parseFloat(doc.getAttribute("height")) || box[3] || 600;
    return { width, height };
}

function toPng(svg, scale) {
    return new Promise((resolve, reject) => {
        const { width, height } = svgSize(svg);
        const image = new Image();
        image.onload = () => {
            const canvas = document.createElement("canvas");
            canvas.width = Math.round(width * scale);
            canvas.height = Math.round(height * scale);
            const context = canvas.getContext("2d");
            context.fillStyle = "#fff";
            context.fillRect(0, 0, canvas.width, canvas.height);
            context.drawImage(image, 0, 0, canvas.width, canvas.height);
            canvas.toBlob(blob => blob ? resolve(blob) : reject(new Error("PNG encoding failed")), "image/png");
        };
        image.onerror = () => reject(new Error("The SVG could not be drawn"));
        image.src = "data:image/svg+xml;charset=utf-8," + encodeURIComponent(svg);
    });
}

export function downloadSvg(svg, fileName) {
    save(new Blob([svg], { type: "image/svg+xml" }), fileName);
}

export async function downloadPng(svg, fileName, scale) {
    save(await toPng(svg, scale || 1), fileName);
}

export async function copyPng(svg, scale) {
    if (!navigator.clipboard || typeof ClipboardItem === "undefined")
        return false;
    const blob = await toPng(svg, scale || 1);
    await navigator.clipboard.write([new ClipboardItem({ "image/png": blob })]);
    return true;
}

const maps = new Map();

function color(t) {
    // Light to dark blue.
    const from = [222, 235, 247], to = [8, 81, 156];
    const c = from.map((v, i) => Math.round(v + (to[i] - v) * t));
    return `rgb(${c[0]},${c[1]},${c[2]})`;
}

export function renderMap(elementId, payload) {
    destroyMap(elementId);
    const element = document.getElementById(elementId);
    if (!element || typeof L === "undefined")
        return false;
    const map = L.map(element, { attributionControl: false });
    const range = (payload.max - payload.min) || 1;
    const layers = [];
    for (const feature of payload.features || []) {
        const rings = (feature.rings || []).map(ring => ring.map(p => [p[1], p[0]]));
        if (rings.length === 0)
            continue;
        const t = feature.has ? (feature.value - payload.min) / range : 0;
        if (payload.symbol) {
            const bounds = L.polygon(rings).getBounds();
            layers.push(L.circleMarker(bounds.getCenter(), {
                radius: feature.has ? 4 + 16 * t : 0, color: "#08519c", weight: 1, fillOpacity: 0.6
            }).bindTooltip(String(feature.value)));
            layers.push(L.polygon(rings, { color: "#999", weight: 1, fill: false }));
        } else {
            layers.push(L.polygon(rings, {
                color: "#666", weight: 1, fillOpacity: feature.has ? 0.8 : 0.1,
                fillColor: feature.has ? color(t) : "#eee"
            }).bindTooltip(feature.has ? String(feature.value) : "no data"));
        }
    }
    const group = L.featureGroup(layers).addTo(map);
    if (layers.length > 0)
        map.fitBounds(group.getBounds());
    else
        map.setView([0, 0], 1);
    maps.set(elementId, map);
    return true;
}

export function destroyMap(elementId) {
    const map = maps.get(elementId);
    if (map) {
        map.remove();
        maps.delete(elementId);
    }
}
