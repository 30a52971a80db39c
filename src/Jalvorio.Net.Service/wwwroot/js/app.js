// addTooltips, which the M2M page calls after each render: each element marked data-bs-toggle="tooltip" shows its
// title as a tooltip beside it (css/app.css [data-tooltip]) at once, instead of the browser's delayed title box.
window.addTooltips = () => {
    for (const element of document.querySelectorAll('[data-bs-toggle="tooltip"][title]')) {
        element.dataset.tooltip = element.title;
        element.removeAttribute('title');
    }
};
