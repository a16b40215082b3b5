// System page: the load history dialog (api/system/history), drawn as an SVG line of the bucket averages.
const state = new WeakMap();

function part(dialog, name) { return dialog.querySelector(`[data-history="${name}"]`); }

function number(value, culture) {
    return value == null ? '—' : value.toLocaleString(culture, { maximumFractionDigits: 1 }) + ' %';
}

async function load(dialog) {
    const s = state.get(dialog);
    if (!s) return;
    const status = part(dialog, 'status');
    if (status) status.textContent = s.texts.loading;
    let data;
    try {
        let url = `api/system/history?metric=${s.metric}&hours=24`;
        if (s.range) url = `api/system/history?metric=${s.metric}&from=${s.range[0]}&to=${s.range[1]}`;
        const r = await fetch(url, { credentials: 'same-origin', cache: 'no-store' });
        if (!r.ok) throw new Error(r.status);
        data = await r.json();
    } catch (e) {
        if (status) status.textContent = s.texts.autoFailed;
        return;
    }
    if (status) status.textContent = s.texts.auto;
    const culture = s.texts.culture;
    const set = (name, text) => { const el = part(dialog, name); if (el) el.textContent = text; };
    set('average', number(data.average, culture));
    set('peak', number(data.maximum, culture));
    set('coverage', `${data.samples} ${s.texts.samples}`);
    set('resolution', `${s.texts.resolution}: ${data.bucketSeconds} s`);
    draw(dialog, data);
}

function draw(dialog, data) {
    const win = part(dialog, 'window');
    if (!win) return;
    const points = data.points.filter(p => p.average != null);
    if (points.length === 0) { win.textContent = state.get(dialog).texts.empty; return; }
    const w = 600, h = 200, span = Math.max(1, data.to - data.from);
    const xy = points.map(p => `${((p.timestamp - data.from) / span * w).toFixed(1)},${(h - p.average / 100 * h).toFixed(1)}`);
    win.innerHTML = `<svg viewBox="0 0 ${w} ${h}" preserveAspectRatio="none" class="system-history-plot">` +
        `<polyline fill="none" stroke="currentColor" stroke-width="1.5" points="${xy.join(' ')}"/></svg>`;
    const svg = win.firstChild;
    svg.onpointerdown = e => {
        const r = svg.getBoundingClientRect(), x0 = e.clientX;
        svg.onpointerup = ev => {
            svg.onpointerup = null;
            const a = Math.min(x0, ev.clientX), b = Math.max(x0, ev.clientX);
            if (b - a < 5) return;
            const t = x => Math.round(data.from + (x - r.left) / r.width * span);
            state.get(dialog).range = [t(a), t(b)];
            load(dialog);
        };
    };
}

export function show(dialog, metric, texts) {
    const old = state.get(dialog);
    if (old) clearInterval(old.timer);
    const s = { metric, texts, range: null, timer: null };
    state.set(dialog, s);
    if (!dialog.open && dialog.showModal) dialog.showModal();
    load(dialog);
    s.timer = setInterval(() => { if (!s.range) load(dialog); }, 30000);
}

export function selectMetric(dialog, metric) {
    const s = state.get(dialog);
    if (!s) return;
    s.metric = metric;
    load(dialog);
}

export function resetZoom(dialog) {
    const s = state.get(dialog);
    if (!s) return;
    s.range = null;
    load(dialog);
}

export function close(dialog) {
    const s = state.get(dialog);
    if (s) clearInterval(s.timer);
    if (dialog.open) dialog.close();
}

export function destroy(dialog) {
    close(dialog);
    state.delete(dialog);
}
