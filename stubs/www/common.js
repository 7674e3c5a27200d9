// The web server's script for its pages: shows the message's length as it is typed.
function smsTextChanged()
{
    document.getElementById('nbcharsSMS').textContent = document.getElementById('smsText').value.length + ' ' + txtCharacters;
}
