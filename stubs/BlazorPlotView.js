// Module of the BlazorPlotView stand-in (stubs/BlazorPlotView.cs): reports the element's size to
// .NET, keeps the wheel from scrolling the page, and copies text to the clipboard.
export function init(element, view) {
    element.plotViewObserver = new ResizeObserver(() => view.invokeMethodAsync('Resize', element.clientWidth, element.clientHeight));
    element.plotViewObserver.observe(element);
    element.addEventListener('wheel', e => e.preventDefault(), { passive: false });
}

export function dispose(element) {
    element?.plotViewObserver?.disconnect();
}

export function copy(text) {
    return navigator.clipboard.writeText(text);
}
