// Global helpers of the data screens: $.pelbenor_tree_toggle collapses the data tree beside a
// chromatogram view (the view's .pelbenor-data-button-collapse) or, with "reset", shows it again.
window.$ = window.$ || {};
$.pelbenor_tree_toggle = action => document.querySelectorAll('.pelbenor-data')
    .forEach(el => el.classList.toggle('is-collapsed', action !== 'reset' && !el.classList.contains('is-collapsed')));
document.addEventListener('click', e => {
    if (e.target.closest('.pelbenor-data-button-collapse')) {
        $.pelbenor_tree_toggle();
    }
});
