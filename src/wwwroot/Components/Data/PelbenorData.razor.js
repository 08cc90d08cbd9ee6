// Module of PelbenorData (history table) and PelbenorCurve (trend): asks for the next page when the
// table is scrolled to its end, opens a run, and shows or hides the plot mask.
export function init(id, invoke, method) {
    const el = document.getElementById(id);
    if (el) {
        el.pelbenorScroll = e => {
            const t = e.target;
            if (t.scrollHeight > t.clientHeight && t.scrollTop + t.clientHeight >= t.scrollHeight - 2) {
                invoke.invokeMethodAsync(method);
            }
        };
        el.addEventListener('scroll', el.pelbenorScroll, true);
    }
}

export function dispose(id) {
    const el = document.getElementById(id);
    if (el?.pelbenorScroll) {
        el.removeEventListener('scroll', el.pelbenorScroll, true);
    }
}

export function nav(injectTime) {
    Blazor.navigateTo('history?time=' + encodeURIComponent(injectTime));
}

export function toggleMask(show) {
    document.querySelectorAll('.pelbenor-cruve-mask').forEach(m => m.classList.toggle('show', show));
}
