/* Applies the theme that the host sets in window.__FSR_THEME, and offers a light/dark switch that
   applies at once and tells the window, which keeps the choice. */
(function (w, d) {
	function apply(theme) { d.documentElement.setAttribute('data-theme', theme === 'light' ? 'light' : 'dark'); }
	function current() { return d.documentElement.getAttribute('data-theme'); }
	apply(w.__FSR_THEME);
	d.addEventListener('DOMContentLoaded', function () {
		var button = d.createElement('button');
		button.id = 'fsr-theme';
		button.type = 'button';
		function label() {
			button.textContent = current() === 'dark' ? '\u2600' : '\u263E';
			button.title = current() === 'dark' ? 'Light' : 'Dark';
		}
		button.onclick = function () {
			var next = current() === 'dark' ? 'light' : 'dark';
			apply(next);
			label();
			if (w.chrome && w.chrome.webview) w.chrome.webview.postMessage({ cmd: 'theme', theme: next });
		};
		label();
		d.body.appendChild(button);
	});
})(window, document);
