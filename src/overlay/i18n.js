/* The overlay's strings, in the OS language that the host sets in window.__FSR_OS_LANG,
   falling back to English. */
(function (w) {
	var strings = {
		en: {
			title: 'Record', microphone: 'Microphone', output: 'Output (loopback)',
			default: 'default', gain: 'Gain', warmup: 'Warm-up', headphones: 'Headphones',
			record: 'Record', start: 'Start', pause: 'Pause', resume: 'Resume', stop: 'Stop', cancel: 'Cancel',
			idle: 'Ready', arming: 'Warming up', recording: 'Recording', paused: 'Paused', stopping: 'Stopping',
			listenBlocked: 'Headphones are off while the default output is being recorded.',
			noInputs: 'No inputs found.', noHost: 'The recorder is not available.', takes: 'Takes', about: 'About'
		},
		de: {
			title: 'Aufnahme', microphone: 'Mikrofon', output: 'Ausgabe (Loopback)',
			default: 'Standard', gain: 'Verstärkung', warmup: 'Vorlauf', headphones: 'Kopfhörer',
			record: 'Aufnehmen', start: 'Starten', pause: 'Pause', resume: 'Fortsetzen', stop: 'Stopp', cancel: 'Abbrechen',
			idle: 'Bereit', arming: 'Vorlauf', recording: 'Aufnahme läuft', paused: 'Angehalten', stopping: 'Wird beendet',
			listenBlocked: 'Kopfhörer sind aus, solange die Standardausgabe aufgenommen wird.',
			noInputs: 'Keine Eingänge gefunden.', noHost: 'Der Rekorder ist nicht verfügbar.', takes: 'Aufnahmen', about: 'Über'
		}
	};
	var lang = String(w.__FSR_OS_LANG || 'en').toLowerCase().slice(0, 2);
	var table = strings[lang] || strings.en;
	w.FSR_I18N = { t: function (key) { return table[key] || strings.en[key] || key; } };
})(window);
