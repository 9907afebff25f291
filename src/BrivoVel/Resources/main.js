// Shows the yes/no popup that list and detail pages include in place of __popup__. The program
// calls it through HtmlDocument.InvokeScript("showPopup").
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

// Selects with the class "select2" and inputs with the class "datedropper" get their widgets,
// when the libraries are loaded.
if (window.jQuery) {
    jQuery(function ($) {
        if ($.fn.select2) {
            $('select.select2').select2({ width: '100%' });
        }
        if ($.fn.dateDropper) {
            $('input.datedropper').dateDropper();
        }
    });
}
