// Module of PelbenorTree: F2 renames the active node (by its row index in the tree).
export function init(id, invoke) {
    const el = document.getElementById(id);
    if (el === null) {
        return;
    }
    el.pelbenorTreeKeydown = e => {
        const row = el.querySelector('.tree-content.active');
        if (e.key === 'F2' && row) {
            e.preventDefault();
            invoke.invokeMethodAsync('TriggerRename', parseInt(row.getAttribute('data-bb-tree-view-index')));
        }
    };
    el.addEventListener('keydown', el.pelbenorTreeKeydown);
}

export function dispose(id) {
    const el = document.getElementById(id);
    el?.removeEventListener('keydown', el.pelbenorTreeKeydown);
}
