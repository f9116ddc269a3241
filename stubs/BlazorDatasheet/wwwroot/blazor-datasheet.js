// Stand-in for BlazorDatasheet's script. The stand-in grid (Datasheet.cs) is drawn wholly on the
// server and needs no script of its own; the host page loads this file, so it exists.
