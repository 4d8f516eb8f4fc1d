/* What the editor page takes from window.__FSR_BRAND at run time: the brand name as the page
   title, and an About entry that opens /about.html in a popup. */
(function (w, d) {
	var brand = w.__FSR_BRAND || {};
	d.addEventListener('DOMContentLoaded', function () {
		if (brand.name) d.title = brand.name;
		var about = d.createElement('a');
		about.id = 'fsr-about';
		about.href = '/about.html';
		about.textContent = w.FSR_I18N.t('about') + ' ' + (brand.name || '');
		about.onclick = function (e) {
			e.preventDefault();
			w.open('/about.html', 'fsr-about', 'width=460,height=320');
		};
		d.body.appendChild(about);
	});
})(window, document);
