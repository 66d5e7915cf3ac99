// Builds the greeting that the example page shows.
function greet(name) {
    var message = "Hello, " + name + "!";
    return message;
}
