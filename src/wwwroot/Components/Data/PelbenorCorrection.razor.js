export function init(id) {
}

/// Scrolls the selected row of the table with this id into view.
export function scroll(id) {
    document.getElementById(id)?.querySelector('tbody tr.active')?.scrollIntoView({ block: 'nearest' });
}

export function dispose(id) {
}
