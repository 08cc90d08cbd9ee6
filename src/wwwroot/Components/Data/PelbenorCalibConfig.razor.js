export function init(id) {
}

export function dispose(id) {
}
