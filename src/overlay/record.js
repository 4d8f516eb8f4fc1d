/* The record panel: lists the inputs, records them through the window's Recorder and opens each
   finished take in the editor. Messages go to the window as {id, cmd, ...} and come back as
   {id, ok, result} or {id, ok: false, error}; {event: "devices"} is a fresh device list. */
(function (w, d) {
	var host = w.chrome && w.chrome.webview;
	var t = w.FSR_I18N.t, icons = w.FSR_ICONS;
	var pending = {}, nextId = 1, state = 'idle', polling = null, waves = {};

	function call(cmd, args) {
		return new Promise(function (resolve, reject) {
			if (!host) return reject(new Error(t('noHost')));
			var message = Object.assign({ id: nextId++, cmd: cmd }, args || {});
			pending[message.id] = { resolve: resolve, reject: reject };
			host.postMessage(message);
		});
	}

	function el(tag, props, children) {
		var node = Object.assign(d.createElement(tag), props || {});
		(children || []).forEach(function (child) { node.append(child); });
		return node;
	}

	function button(name, action) {
		return el('button', { type: 'button', className: 'fsr-' + name + '-button', onclick: action });
	}

	var inputs = el('ul');
	var warmup = el('input', { type: 'checkbox' });
	var listen = el('input', { type: 'checkbox', onchange: function () { if (state !== 'idle') run('listen', { on: listen.checked }); } });
	var record = button('record', function () { state === 'arming' ? run('commit') : run('start', chosen()); });
	var pause = button('pause', function () { run('pause'); });
	var stop = button('stop', finish);
	var cancel = button('cancel', function () { run('cancel'); });
	var status = el('span'), time = el('span', { className: 'fsr-time' });
	var note = el('div', { className: 'fsr-note' }), error = el('div', { className: 'fsr-error' });
	var takes = el('ol');
	var panel = el('section', { id: 'fsr-record' }, [
		el('h2', { textContent: t('title') }), inputs,
		el('div', { className: 'fsr-row' }, [
			el('label', {}, [warmup, ' ' + t('warmup')]),
			el('label', {}, [listen, ' ', el('span', { innerHTML: icons.headphones }), ' ' + t('headphones')])
		]),
		el('div', { className: 'fsr-row' }, [record, pause, stop, cancel]),
		el('div', { className: 'fsr-row' }, [status, time]), note, error,
		el('div', { className: 'fsr-note', textContent: t('takes') }), takes
	]);

	function label(b, name, icon) { b.innerHTML = icons[icon || name] + ' ' + t(name); }

	function show(next) {
		state = next.state;
		status.textContent = t(state);
		var busy = state !== 'idle';
		label(record, state === 'arming' ? 'start' : 'record', 'record');
		label(pause, state === 'paused' ? 'resume' : 'pause');
		label(stop, 'stop');
		label(cancel, 'cancel');
		record.disabled = busy && state !== 'arming';
		pause.disabled = state !== 'recording' && state !== 'paused';
		stop.disabled = cancel.disabled = !busy;
		warmup.disabled = busy;
		var seconds = next.elapsed || 0;
		time.textContent = Math.floor(seconds / 60) + ':' + ('0' + (seconds % 60).toFixed(1)).slice(-4);
		note.textContent = next.listen && next.listenBlocked ? t('listenBlocked') : (next.listenError || '');
		(next.lanes || []).forEach(lane);
		if (busy && !polling) polling = setInterval(function () { call('status').then(show, fail); }, 100);
		if (!busy && polling) { clearInterval(polling); polling = null; }
	}

	// A lane's meter, and its running waveform drawn from the tail of peaks that each status adds.
	function lane(info) {
		var row = inputs.querySelector('[data-id="' + CSS.escape(info.id) + '"]');
		if (!row) return;
		row.querySelector('.fsr-meter div').style.width = Math.min(100, info.peak * 100) + '%';
		var wave = (waves[info.id] = (waves[info.id] || []).concat(info.peaks || []).slice(-300));
		var canvas = row.querySelector('canvas'), g = canvas.getContext('2d');
		g.clearRect(0, 0, canvas.width, canvas.height);
		g.fillStyle = getComputedStyle(row).color;
		wave.forEach(function (p, i) {
			var h = Math.max(1, Math.min(1, p) * canvas.height);
			g.fillRect(i, (canvas.height - h) / 2, 1, h);
		});
	}

	function devices(list) {
		var old = {};
		inputs.querySelectorAll('li').forEach(function (li) {
			old[li.dataset.id] = { on: li.querySelector('input[type=checkbox]').checked, gain: li.querySelector('input[type=range]').value };
		});
		inputs.textContent = '';
		if (!list.length) inputs.append(el('li', { textContent: t('noInputs') }));
		list.forEach(function (device) {
			var was = old[device.id] || { on: device.isDefault && device.kind === 'capture', gain: 1 };
			var gain = el('input', { type: 'range', min: 0, max: 3, step: 0.05, value: was.gain, title: t('gain') });
			gain.oninput = function () { if (state !== 'idle') run('gain', { device: device.id, gain: +gain.value }); };
			var li = el('li', { className: 'fsr-lane' }, [
				el('label', {}, [el('input', { type: 'checkbox', checked: was.on }), ' ' + device.name + ' ',
					el('span', { className: 'fsr-default', textContent: (device.kind === 'loopback' ? t('output') : t('microphone')) + (device.isDefault ? ', ' + t('default') : '') })]),
				gain, el('div', { className: 'fsr-meter' }, [el('div')]), el('canvas', { width: 300, height: 24 })
			]);
			li.dataset.id = device.id;
			li.dataset.kind = device.kind;
			inputs.append(li);
		});
	}

	function chosen() {
		waves = {};
		var list = [];
		inputs.querySelectorAll('li[data-id]').forEach(function (li) {
			if (li.querySelector('input[type=checkbox]').checked)
				list.push({ id: li.dataset.id, kind: li.dataset.kind, gain: +li.querySelector('input[type=range]').value });
		});
		return { devices: list, warmup: warmup.checked, listen: listen.checked };
	}

	function finish() {
		call('stop').then(function (result) {
			result.tracks.forEach(function (track) {
				var url = '/take?token=' + encodeURIComponent(track.token);
				if (w.PKAudioEditor && w.PKAudioEditor.openUrl) w.PKAudioEditor.openUrl(url, track.name);
				takes.append(el('li', {}, [el('a', { href: url, textContent: track.name, download: track.name })]));
			});
			show(result);
		}, fail);
	}

	function run(cmd, args) { error.textContent = ''; return call(cmd, args).then(show, fail); }
	function fail(e) { error.textContent = e.message; }

	if (host) host.addEventListener('message', function (e) {
		var m = e.data;
		if (m.event === 'devices') return devices(m.result);
		var p = pending[m.id];
		if (!p) return;
		delete pending[m.id];
		m.ok ? p.resolve(m.result) : p.reject(new Error(m.error));
	});

	d.body.append(panel);
	show({ state: 'idle' });
	call('devices').then(devices, fail);
	call('status').then(show, fail);
})(window, document);
