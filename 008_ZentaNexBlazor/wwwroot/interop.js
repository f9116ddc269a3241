// Shared script of the component library, loaded by the host page. The components call the
// browser's own localStorage, navigator.clipboard and document.body, and import their modules
// from js/; nothing more is needed here.
