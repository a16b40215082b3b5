// TorveRia web UI: the global functions the Blazor pages call through IJSRuntime
// (postLogin, saveLanguage, triggerGrid, sceneView, lsProjects), the theme and the asset-version watch.
(function () {
    'use strict';

    async function postJson(url, body) {
        return fetch(url, {
            method: 'POST', credentials: 'same-origin',
            headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body)
        });
    }

    // Login page: the browser posts the form itself, so the auth cookie lands in the browser.
    window.postLogin = async function (username, password) {
        const r = await postJson('api/auth/login', { username: username, password: password });
        return r.ok;
    };

    // Settings page: the culture cookie is set on the browser's own request.
    window.saveLanguage = async function (culture) {
        await postJson('api/settings/language', { culture: culture });
    };

    // Theme: dark or light, as stored in the settings.
    window.theme = {
        apply: function (dark) { document.documentElement.dataset.theme = dark ? 'dark' : 'light'; },
        load: async function () {
            try {
                const r = await fetch('api/settings/theme', { credentials: 'same-origin' });
                if (r.ok) window.theme.apply((await r.json()).darkTheme);
            } catch (e) { }
        }
    };
    window.theme.load();

    // Asset versions: a changed stylesheet is swapped in place, any other changed asset reloads the page.
    let versions = null;
    setInterval(async function () {
        try {
            const r = await fetch('api/assets/version', { cache: 'no-store' });
            if (!r.ok) return;
            const v = await r.json();
            if (versions && v.app !== versions.app) { location.reload(); return; }
            if (versions && v.css !== versions.css) {
                document.querySelectorAll('link[rel=stylesheet]').forEach(function (l) {
                    l.href = l.href.replace(/([?&]v=)[^&]*/, '$1' + v.css);
                });
            }
            versions = v;
        } catch (e) { }
    }, 5000);

    function pointerDrag(e, move, end) {
        e.preventDefault();
        function onMove(ev) { move(ev); }
        function onUp(ev) {
            window.removeEventListener('pointermove', onMove);
            window.removeEventListener('pointerup', onUp);
            if (end) end(ev);
        }
        window.addEventListener('pointermove', onMove);
        window.addEventListener('pointerup', onUp);
    }

    function hsvToHex(h, s, v) {
        const f = function (n) {
            const k = (n + h / 60) % 6;
            const c = v - v * s * Math.max(0, Math.min(k, 4 - k, 1));
            return Math.round(c * 255).toString(16).padStart(2, '0');
        };
        return '#' + f(5) + f(3) + f(1);
    }

    // Trigger board: context menu, knobs, colour picker, tile drag and resize, column count.
    let gridRef = null, gridHandlers = null, gridObserver = null;
    window.triggerGrid = {
        init: function (dotnet) {
            window.triggerGrid.dispose();
            gridRef = dotnet;
            gridHandlers = {
                contextmenu: function (e) {
                    if (!e.target.closest('[data-tgrid], .tg-page')) return;
                    e.preventDefault();
                    const tile = e.target.closest('[data-tkey]');
                    gridRef.invokeMethodAsync('OnContextMenu', tile ? tile.dataset.tkey : '', e.clientX, e.clientY, innerWidth, innerHeight);
                },
                pointerdown: function (e) {
                    const knob = e.target.closest('[data-knob]');
                    if (knob) return knobDrag(e, knob);
                    const cp = e.target.closest('[data-cp-part]');
                    if (cp) return colorDrag(e, cp);
                    const rs = e.target.closest('[data-rs]');
                    if (rs) return resizeDrag(e, rs);
                    const grab = e.target.closest('.tg-grab');
                    if (grab) return tileDrag(e, grab.closest('[data-tkey]'));
                }
            };
            document.addEventListener('contextmenu', gridHandlers.contextmenu);
            document.addEventListener('pointerdown', gridHandlers.pointerdown);
            gridObserver = new ResizeObserver(reportCols);
            window.triggerGrid.ensure();
        },
        ensure: function () {
            if (!gridObserver) return;
            document.querySelectorAll('[data-tgrid]').forEach(function (g) { gridObserver.observe(g); });
            reportCols();
        },
        dispose: function () {
            if (gridHandlers) {
                document.removeEventListener('contextmenu', gridHandlers.contextmenu);
                document.removeEventListener('pointerdown', gridHandlers.pointerdown);
            }
            if (gridObserver) gridObserver.disconnect();
            gridRef = gridHandlers = gridObserver = null;
        }
    };

    function reportCols() {
        const g = document.querySelector('[data-tgrid]');
        if (!g || !gridRef) return;
        const n = Math.max(1, Math.floor(g.clientWidth / 150));
        if (String(n) !== g.dataset.cols) gridRef.invokeMethodAsync('SetCols', n);
    }

    function knobDrag(e, knob) {
        const min = parseFloat(knob.dataset.min), max = parseFloat(knob.dataset.max), step = parseFloat(knob.dataset.step) || 1;
        const start = parseFloat(knob.dataset.val), y0 = e.clientY;
        pointerDrag(e, function (ev) {
            let v = start + (y0 - ev.clientY) / 200 * (max - min);
            v = Math.min(max, Math.max(min, Math.round(v / step) * step));
            knob.dataset.val = v;
            gridRef.invokeMethodAsync('OnKnob', knob.dataset.knob, v);
        });
    }

    function colorDrag(e, part) {
        const root = part.closest('[data-cp]');
        let hue = parseFloat(root.dataset.hue) || 0, s = 1, v = 1;
        function pick(ev) {
            const r = part.getBoundingClientRect();
            const x = Math.min(1, Math.max(0, (ev.clientX - r.left) / r.width));
            const y = Math.min(1, Math.max(0, (ev.clientY - r.top) / r.height));
            if (part.dataset.cpPart === 'hue') hue = y * 360; else { s = x; v = 1 - y; }
            root.dataset.hue = hue;
            gridRef.invokeMethodAsync('OnColorPick', root.dataset.cp, hsvToHex(hue, s, v), hue);
        }
        pick(e);
        pointerDrag(e, pick);
    }

    function resizeDrag(e, handle) {
        const tile = handle.closest('[data-tkey]'), grid = tile.closest('[data-tgrid]');
        const colW = grid.clientWidth / (parseInt(grid.dataset.cols) || 1), rowH = parseFloat(grid.dataset.rowh) || 112;
        const r = tile.getBoundingClientRect(), dir = handle.dataset.rs;
        gridRef.invokeMethodAsync('SetDragging', true);
        pointerDrag(e, function (ev) {
            const w = dir === 's' ? Math.round(r.width / colW) : Math.max(1, Math.round((ev.clientX - r.left) / colW));
            const h = dir === 'e' ? Math.round(r.height / rowH) : Math.max(1, Math.round((ev.clientY - r.top) / rowH));
            gridRef.invokeMethodAsync('OnTileResized', tile.dataset.tkey, w, h);
        }, async function () {
            await gridRef.invokeMethodAsync('OnResizeEnd');
            gridRef.invokeMethodAsync('SetDragging', false);
        });
    }

    function tileDrag(e, tile) {
        if (!tile) return;
        tile.classList.add('dragging');
        gridRef.invokeMethodAsync('SetDragging', true);
        pointerDrag(e, function () { }, async function (ev) {
            tile.classList.remove('dragging');
            const over = document.elementFromPoint(ev.clientX, ev.clientY);
            const grid = over && over.closest('[data-tgrid]');
            if (grid) {
                const others = Array.from(grid.querySelectorAll('[data-tkey]')).filter(function (t) { return t !== tile; });
                let index = others.findIndex(function (t) {
                    const r = t.getBoundingClientRect();
                    return ev.clientY < r.top + r.height / 2 || (ev.clientY < r.bottom && ev.clientX < r.left + r.width / 2);
                });
                await gridRef.invokeMethodAsync('OnTileDropped', tile.dataset.tkey, grid.dataset.tgrid, index);
            }
            gridRef.invokeMethodAsync('SetDragging', false);
        });
    }

    // Scene view: client of /ws/scene. JPEG frames are drawn on the canvas; each frame is acknowledged.
    const sv = { ws: null, canvas: null, status: null, stats: null, presets: null, presetList: [], source: 'map', quality: null, bytes: 0, frames: 0, timer: null };
    function svEl(id) { return id ? document.getElementById(id) : null; }
    function svSend(msg) { if (sv.ws && sv.ws.readyState === 1) sv.ws.send(JSON.stringify(msg)); }
    function svStatus(text) {
        if (!sv.status) return;
        sv.status.hidden = !text;
        sv.status.textContent = text || '';
    }
    // The 3D view's camera presets (from the server's hello) as buttons in the given container.
    function svPresets() {
        if (!sv.presets) return;
        sv.presets.replaceChildren();
        sv.presetList.forEach(function (p) {
            const b = document.createElement('button');
            b.type = 'button'; b.className = 'ls-btn'; b.textContent = p.title;
            b.onclick = function () { svSend({ t: 'preset', id: p.id }); };
            sv.presets.appendChild(b);
        });
    }
    function svHost() { return sv.canvas && sv.canvas.closest('[data-connecting]'); }
    function svSize() {
        if (!sv.canvas) return;
        const w = Math.max(1, sv.canvas.clientWidth), h = Math.max(1, sv.canvas.clientHeight);
        svSend({ t: 'size', w: w, h: h });
    }
    function svBind(canvas) {
        canvas.onpointerdown = function (e) {
            let x = e.clientX, y = e.clientY;
            const kind = e.button === 2 || e.shiftKey ? 'pan' : (e.ctrlKey ? 'look' : 'orbit');
            svSend({ t: 'active', v: 1 });
            pointerDrag(e, function (ev) {
                svSend({ t: kind, dx: ev.clientX - x, dy: ev.clientY - y });
                x = ev.clientX; y = ev.clientY;
            }, function () { svSend({ t: 'active', v: 0 }); });
        };
        canvas.oncontextmenu = function (e) { e.preventDefault(); };
        canvas.onwheel = function (e) { e.preventDefault(); svSend({ t: 'zoom', f: e.deltaY > 0 ? 1.1 : 1 / 1.1 }); };
    }
    // Keys in the 3D view: W/S forward, A/D right, Q/E up (fly), 1-9 the camera presets.
    const svFly = { w: [1, 0, 0], s: [-1, 0, 0], d: [0, 1, 0], a: [0, -1, 0], e: [0, 0, 1], q: [0, 0, -1] };
    document.addEventListener('keydown', function (e) {
        if (!sv.ws || !sv.canvas || !sv.canvas.isConnected || e.target.closest('input, textarea, select')) return;
        const fly = svFly[e.key.toLowerCase()];
        if (fly) svSend({ t: 'fly', f: fly[0], r: fly[1], u: fly[2], dt: 0.05 });
        else if (e.key >= '1' && e.key <= '9' && sv.presetList[e.key - 1]) svSend({ t: 'preset', id: sv.presetList[e.key - 1].id });
    });

    window.sceneView = {
        savedMode: function () { return localStorage.getItem('sv.mode') || 'map'; },
        savedCollapsed: function () { return localStorage.getItem('sv.collapsed') === '1'; },
        savedQuality: function () { return localStorage.getItem('sv.quality') || 'medium'; },
        rememberCollapsed: function (on) { localStorage.setItem('sv.collapsed', on ? '1' : '0'); },
        start: function (canvasId, presetsId, statusId, statsId, source) {
            window.sceneView.stop();
            sv.source = source || 'map';
            localStorage.setItem('sv.mode', sv.source);
            window.sceneView.attach(canvasId, presetsId, statusId, statsId);
            const host = svHost();
            svStatus(host ? host.dataset.connecting : '');
            const ws = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + '/ws/scene');
            ws.binaryType = 'arraybuffer';
            sv.ws = ws;
            ws.onopen = function () {
                svSend({ t: 'codec', v: 'jpeg' });
                svSend({ t: 'source', v: sv.source });
                svSend({ t: 'quality', v: window.sceneView.savedQuality() });
                svSize();
            };
            ws.onmessage = function (m) {
                if (typeof m.data === 'string') {
                    const msg = JSON.parse(m.data);
                    if (msg.t === 'hello') { sv.presetList = msg.presets || []; svPresets(); }
                    if (msg.t === 'unavailable') { const h = svHost(); svStatus(h ? h.dataset.unavailable : 'Unavailable'); }
                    return;
                }
                const data = new Uint8Array(m.data);
                sv.bytes += data.length; sv.frames++;
                if (data[0] === 1) {
                    createImageBitmap(new Blob([data.subarray(8)], { type: 'image/jpeg' })).then(function (img) {
                        if (sv.canvas) {
                            sv.canvas.width = img.width; sv.canvas.height = img.height;
                            sv.canvas.getContext('2d').drawImage(img, 0, 0);
                            svStatus('');
                        }
                    }).catch(function () { }).finally(function () { svSend({ t: 'ack' }); });
                } else {
                    svSend({ t: 'ack' });
                }
            };
            ws.onclose = function () { if (sv.ws === ws) { const h = svHost(); svStatus(h ? h.dataset.unavailable : ''); } };
            sv.timer = setInterval(function () {
                if (sv.stats) {
                    const h = svHost();
                    sv.stats.hidden = false;
                    sv.stats.textContent = (sv.bytes * 8 / 1e6).toFixed(1) + ' ' + (h ? h.dataset.mbps : 'Mbps') + ' · ' + sv.frames + ' ' + (h ? h.dataset.fps : 'fps');
                }
                sv.bytes = 0; sv.frames = 0;
            }, 1000);
        },
        attach: function (canvasId, presetsId, statusId, statsId) {
            sv.canvas = svEl(canvasId); sv.presets = svEl(presetsId); sv.status = svEl(statusId); sv.stats = svEl(statsId);
            svPresets();
            if (sv.canvas) svBind(sv.canvas);
            svSize();
        },
        setSource: function (source) {
            sv.source = source;
            localStorage.setItem('sv.mode', source);
            svSend({ t: 'source', v: source });
        },
        setQuality: function (quality) {
            localStorage.setItem('sv.quality', quality);
            svSend({ t: 'quality', v: quality });
        },
        stop: function () {
            if (sv.ws) { const ws = sv.ws; sv.ws = null; ws.close(); }
            if (sv.timer) clearInterval(sv.timer);
            sv.timer = null;
        }
    };

    // Projects page: confirm dialog, download, upload with progress.
    let projRef = null, projInput = null;
    window.lsProjects = {
        init: function (dotnet) {
            projRef = dotnet;
            if (!projInput) {
                projInput = document.createElement('input');
                projInput.type = 'file';
                projInput.accept = '.ls,.zip';
                projInput.hidden = true;
                projInput.onchange = function () {
                    const file = projInput.files[0];
                    projInput.value = '';
                    if (file) upload(file);
                };
                document.body.appendChild(projInput);
            }
        },
        confirm: function (title, message, ok, cancel) {
            return window.confirm(title + '\n\n' + message);
        },
        download: function (url, filename) {
            const a = document.createElement('a');
            a.href = url; a.download = filename || '';
            document.body.appendChild(a); a.click(); a.remove();
        },
        pick: function () { if (projInput) projInput.click(); },
        dispose: function () {
            if (projInput) projInput.remove();
            projInput = null; projRef = null;
        }
    };

    function upload(file) {
        const ref = projRef;
        if (!ref) return;
        ref.invokeMethodAsync('UploadStarted', file.name, file.size);
        const xhr = new XMLHttpRequest();
        xhr.open('POST', 'api/projects/upload?name=' + encodeURIComponent(file.name));
        xhr.upload.onprogress = function (e) {
            if (e.lengthComputable) ref.invokeMethodAsync('UploadProgress', Math.round(e.loaded * 100 / e.total));
        };
        xhr.onload = function () { ref.invokeMethodAsync('UploadFinished', xhr.status, xhr.responseText || ''); };
        xhr.onerror = function () { ref.invokeMethodAsync('UploadFinished', 0, ''); };
        xhr.send(file);
    }
})();
