// Small Leaflet maps of the geographic coverage controls: init(id, interactive, dotnet) makes
// the map in the element with that id, render(id, geometry) draws a point, a box or a polygon
// ([lng, lat] pairs), destroy(id) removes it. An interactive map reports clicks to OnMapPick.
window.geoControl = (function () {
    const maps = new Map();

    function init(id, interactive, dotnet) {
        destroy(id);
        const element = document.getElementById(id);
        if (!element || typeof L === "undefined") return false;
        const map = L.map(element, { attributionControl: false, worldCopyJump: true }).setView([20, 0], 1);
        const layer = L.layerGroup().addTo(map);
        if (interactive && dotnet)
            map.on("click", e => dotnet.invokeMethodAsync("OnMapPick", e.latlng.lat, e.latlng.lng));
        maps.set(id, { map, layer });
        return true;
    }

    function render(id, geometry) {
        const entry = maps.get(id);
        if (!entry) return;
        entry.layer.clearLayers();
        if (!geometry) return;
        let shape = null;
        if (geometry.bbox) {
            const b = geometry.bbox;
            shape = L.rectangle([[b.south, b.west], [b.north, b.east]], { weight: 2 });
        } else if (geometry.polygon && geometry.polygon.length > 1) {
            shape = L.polygon(geometry.polygon.map(p => [p[1], p[0]]), { weight: 2 });
        } else if (geometry.point) {
            shape = L.circleMarker([geometry.point.lat, geometry.point.lng], { radius: 6 });
        }
        if (!shape) return;
        shape.addTo(entry.layer);
        if (shape.getBounds) entry.map.fitBounds(shape.getBounds(), { maxZoom: 6 });
        else entry.map.setView(shape.getLatLng(), Math.max(entry.map.getZoom(), 4));
    }

    function destroy(id) {
        const entry = maps.get(id);
        if (entry) {
            entry.map.remove();
            maps.delete(id);
        }
    }

    return { init, render, destroy };
})();
