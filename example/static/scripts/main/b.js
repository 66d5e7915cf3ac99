/* Runs once the page has loaded. */
window.onload = function () {
    document.title = greet("static site");
};
