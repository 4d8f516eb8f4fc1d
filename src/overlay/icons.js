/* The record panel's button icons, inline SVG. */
(function (w) {
	function svg(body) {
		return '<svg viewBox="0 0 24 24" width="16" height="16" aria-hidden="true" fill="currentColor">' + body + '</svg>';
	}
	w.FSR_ICONS = {
		record: svg('<circle cx="12" cy="12" r="7"/>'),
		pause: svg('<rect x="6" y="5" width="4" height="14"/><rect x="14" y="5" width="4" height="14"/>'),
		resume: svg('<path d="M7 5l12 7-12 7z"/>'),
		stop: svg('<rect x="6" y="6" width="12" height="12"/>'),
		cancel: svg('<path d="M6 6l12 12M18 6L6 18" stroke="currentColor" stroke-width="2.5"/>'),
		headphones: svg('<path d="M4 14v-2a8 8 0 0116 0v2h-3v6h1a2 2 0 002-2M4 14h3v6H6a2 2 0 01-2-2z" fill="none" stroke="currentColor" stroke-width="2"/>')
	};
})(window);
