export function init(id) {
}

/** Shows or hides the loading state of the sequence table. */
export function load(id, state) {
    document.getElementById(id)?.classList.toggle('loading', state)
}

export function dispose(id) {
}
