// Shows the yes/no popup (the element with the id "popup" in the main layout). The program calls
// it through HtmlDocument.InvokeScript("showPopup").
function showPopup() {
    var popup = document.getElementById('popup');
    if (popup) {
        popup.style.display = 'block';
    }
}

// Hides the yes/no popup; called by the program after the answer and by the popup's No button.
function hidePopup() {
    var popup = document.getElementById('popup');
    if (popup) {
        popup.style.display = 'none';
    }
}
