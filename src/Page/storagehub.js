/*
 * Storage Hub page script, run inside the game's web page by WebPage (C#). It draws the HUD chest
 * button, the panel (Items / Rotting soon / Keep in bag), the Home storage pop-up and the station
 * Home list, and posts the player's clicks as "slmod|storagehub|<op>|..." lines through
 * window.vuplex.postMessage (the wire PageCommand.Parse reads). The C# side calls window.__storagehub.*;
 * every visible text comes from window.__storagehubWords, read at draw time. Running the script
 * again replaces the previous install.
 */
(function () {
    'use strict';
    const PREFIX = 'slmod|storagehub|';
    const FLOOR = '-9223372036854775808';
    const ROOT_ID = 'storagehub-root';
    const MAX_ADD = 30;

    const old = window.__storagehub;
    if (old && typeof old.destroy === 'function') {
        try { old.destroy(); } catch (e) { /* a broken old install must not stop this one */ }
    }
    const stale = document.getElementById(ROOT_ID);
    if (stale) stale.remove();

    // ---- words, posting, small DOM helpers ----

    function W(key, ...args) {
        const words = window.__storagehubWords || {};
        const text = typeof words[key] === 'string' ? words[key] : key;
        return text.replace(/\{(\d+)\}/g, (m, i) => (i < args.length ? String(args[i]) : m));
    }

    const queue = [];
    function flush() {
        const v = window.vuplex;
        if (!v || typeof v.postMessage !== 'function') return;
        while (queue.length) v.postMessage(queue.shift());
    }
    function post(op, ...fields) {
        queue.push(PREFIX + [op, ...fields].join('|'));
        flush();
    }
    /** An int field: digits only. */
    const int = n => String(Math.max(0, Math.floor(Number(n)) || 0));
    const clampKeep = n => Math.min(9999, Math.max(0, n));

    function add(el, kid) {
        if (kid == null || kid === false) return;
        if (Array.isArray(kid)) kid.forEach(k => add(el, k));
        else el.appendChild(kid.nodeType ? kid : document.createTextNode(String(kid)));
    }
    function h(tag, props, ...kids) {
        const el = document.createElement(tag);
        for (const [k, v] of Object.entries(props || {})) {
            if (v == null || v === false) continue;
            if (k.startsWith('on')) el.addEventListener(k.slice(2), v);
            else if (k === 'cls') el.className = v;
            else if (k === 'value' || k === 'checked') el[k] = v;
            else el.setAttribute(k, v);
        }
        add(el, kids);
        return el;
    }
    function btn(label, tip, fn, cls) {
        return h('button', { type: 'button', cls: 'sh-btn' + (cls ? ' ' + cls : ''), title: tip,
            onclick: e => { e.stopPropagation(); fn(e); } }, label);
    }
    function icon(row) {
        const letter = () => h('span', { cls: 'sh-icon sh-letter' }, String(row.name || '?').charAt(0));
        if (!row.icon) return letter();
        const img = h('img', { cls: 'sh-icon', src: row.icon, alt: '' });
        img.addEventListener('error', () => img.replaceWith(letter()));
        return img;
    }
    const empty = (text, cls) => h('div', { cls: 'sh-empty' + (cls ? ' ' + cls : '') }, text);
    const lower = s => String(s == null ? '' : s).toLowerCase();

    // ---- state ----

    const S = {
        live: false, key: '', view: null, isOpen: false, tab: 'items', status: { text: '', tone: '' },
        query: '', openItem: null, slider: {}, keepQuery: '', catalog: null, catalogWait: false,
        opened: null, menus: new Set(), dirty: false, asked: 0, words: undefined, toggleKey: undefined,
    };
    const timers = { poll: 0, toast: 0, catalog: 0 };

    /** Marks a pop-up or dropdown open/closed; posts menu|1 / menu|0 when the first opens / the last closes. */
    function menu(name, on) {
        const was = S.menus.size > 0;
        if (on) S.menus.add(name); else S.menus.delete(name);
        const now = S.menus.size > 0;
        if (was !== now) post('menu', now ? '1' : '0');
    }

    // ---- CSS ----

    const CSS = `
#${ROOT_ID}{font:14px/1.35 system-ui,"Segoe UI","Microsoft YaHei",sans-serif;color:#eee}
#${ROOT_ID} *{box-sizing:border-box}
#${ROOT_ID} .sh-hud{position:fixed;right:14px;top:6px;z-index:100004;width:46px;height:46px;border-radius:10px;
 border:1px solid #b8955a;background:#2b2118e6;cursor:pointer;padding:7px}
#${ROOT_ID} .sh-hud:hover{background:#4a3826}
#${ROOT_ID} .sh-panel,#${ROOT_ID} .sh-pop,#${ROOT_ID} .sh-station{position:fixed;z-index:100001;display:flex;
 flex-direction:column;background:#1d1f24f2;border:1px solid #555;border-radius:8px;box-shadow:0 6px 24px #0009}
#${ROOT_ID} .sh-panel{right:14px;top:56px;bottom:56px;width:460px}
#${ROOT_ID} .sh-pop{left:50%;top:10vh;max-height:78vh;width:480px;transform:translateX(-50%);z-index:100002}
#${ROOT_ID} .sh-station{left:14px;top:80px;max-height:72vh;width:340px}
#${ROOT_ID} .sh-head{display:flex;align-items:center;gap:4px;padding:6px;border-bottom:1px solid #444}
#${ROOT_ID} .sh-title{flex:1;font-weight:600;padding:0 4px}
#${ROOT_ID} .sh-tab{flex:1;background:none;border:0;border-bottom:2px solid transparent;color:#bbb;padding:6px;cursor:pointer;font:inherit}
#${ROOT_ID} .sh-tab.on{color:#fff;border-bottom-color:#d6a84f}
#${ROOT_ID} .sh-x{background:none;border:0;color:#ccc;font-size:20px;cursor:pointer;padding:0 8px}
#${ROOT_ID} .sh-sub,#${ROOT_ID} .sh-meta,#${ROOT_ID} .sh-hint{color:#aaa;font-size:12px}
#${ROOT_ID} .sh-sub,#${ROOT_ID} .sh-hint{padding:4px 10px}
#${ROOT_ID} .sh-tools{display:flex;gap:6px;padding:4px 10px}
#${ROOT_ID} .sh-status{padding:4px 10px;min-height:1.35em;font-size:13px}
#${ROOT_ID} .bad{color:#ff7b6b}#${ROOT_ID} .warn{color:#f3c15a}#${ROOT_ID} .ok{color:#8fd88f}
#${ROOT_ID} .sh-input{width:calc(100% - 20px);margin:4px 10px;padding:5px 8px;border-radius:5px;border:1px solid #555;
 background:#111;color:#eee;font:inherit}
#${ROOT_ID} .sh-body{flex:1;overflow-y:auto;padding:4px 10px;min-height:60px}
#${ROOT_ID} .sh-add{border-top:1px solid #444;max-height:42%;display:flex;flex-direction:column}
#${ROOT_ID} .sh-add .sh-body{flex:1}
#${ROOT_ID} .sh-h{font-weight:600;padding:6px 10px 0}
#${ROOT_ID} .sh-foot{padding:4px 10px;color:#888;font-size:12px;border-top:1px solid #444}
#${ROOT_ID} .sh-row{display:flex;align-items:center;gap:6px;padding:4px 2px;border-bottom:1px solid #2e3036}
#${ROOT_ID} .sh-click{cursor:pointer}#${ROOT_ID} .sh-click:hover{background:#2a2d33}
#${ROOT_ID} .sh-grow{flex:1;min-width:0;overflow:hidden;text-overflow:ellipsis}
#${ROOT_ID} .sh-icon{width:26px;height:26px;flex:none;object-fit:contain}
#${ROOT_ID} .sh-letter{display:inline-flex;align-items:center;justify-content:center;background:#3a3d44;border-radius:4px;font-weight:600}
#${ROOT_ID} .sh-btn{background:#34373e;color:#eee;border:1px solid #555;border-radius:4px;padding:2px 7px;cursor:pointer;font:inherit;font-size:12px;white-space:nowrap}
#${ROOT_ID} .sh-btn:hover{background:#454953}#${ROOT_ID} .sh-btn.on{border-color:#d6a84f;color:#fff}
#${ROOT_ID} .sh-detail{padding:2px 0 6px 32px}
#${ROOT_ID} .sh-place{display:flex;flex-wrap:wrap;align-items:center;gap:5px;padding:3px 0;border-bottom:1px dashed #333}
#${ROOT_ID} .sh-tag{font-size:11px;color:#999;border:1px solid #444;border-radius:3px;padding:0 4px;margin-left:4px}
#${ROOT_ID} .sh-tag.use{color:#8fd88f;border-color:#4c7a4c}#${ROOT_ID} .sh-tag.wish{color:#f3c15a;border-color:#8a6d2e}
#${ROOT_ID} .sh-empty{color:#999;padding:10px 2px}
#${ROOT_ID} .sh-amt{width:52px;text-align:center;padding:2px;border-radius:4px;border:1px solid #555;background:#111;color:#eee;font:inherit}
#${ROOT_ID} select{font:inherit;font-size:12px;max-width:130px}#${ROOT_ID} input[type=range]{width:80px}
#${ROOT_ID} select{background:#111;color:#eee;border:1px solid #555;border-radius:4px}
#${ROOT_ID} .sh-group{color:#d6a84f;font-size:12px;padding:8px 0 2px}
#${ROOT_ID} .sh-store{padding:6px 0 2px;font-weight:600;display:flex;gap:6px;align-items:center}
#${ROOT_ID} .sh-toast{position:fixed;right:14px;bottom:64px;z-index:100003;max-width:360px;background:#1d1f24f2;
 border:1px solid #555;border-left:4px solid #888;border-radius:6px;padding:8px 12px}
#${ROOT_ID} .sh-toast.ok{border-left-color:#8fd88f;color:#eee}#${ROOT_ID} .sh-toast.warn{border-left-color:#f3c15a;color:#eee}
#${ROOT_ID} .sh-toast.bad{border-left-color:#ff7b6b;color:#eee}
#${ROOT_ID}[hidden],#${ROOT_ID} [hidden]{display:none!important}`;

    // ---- skeleton: built once, so text boxes keep their focus across redraws ----

    const CHEST = '<svg viewBox="0 0 32 32" width="30" height="30"><rect x="3" y="12" width="26" height="16" rx="2" fill="#8a5a2b" stroke="#e0b060" stroke-width="1.5"/>'
        + '<path d="M3 12 Q16 2 29 12Z" fill="#a06a35" stroke="#e0b060" stroke-width="1.5"/><rect x="13.5" y="12" width="5" height="7" rx="1" fill="#e0b060"/></svg>';
    const textBox = (cls) => h('input', { type: 'text', cls: cls || 'sh-input', autocomplete: 'off', spellcheck: 'false' });

    const root = h('div', { id: ROOT_ID });
    const style = h('style', null, CSS);
    const hud = h('button', { type: 'button', cls: 'sh-hud', hidden: 'hidden', onclick: () => post('toggle') });
    hud.innerHTML = CHEST;

    const P = {}; // main panel parts
    P.tabs = ['items', 'rot', 'keep'].map(tab => h('button', { type: 'button', cls: 'sh-tab',
        onclick: () => { S.tab = tab; drawPanel(); } }));
    P.close = h('button', { type: 'button', cls: 'sh-x', onclick: () => post('close') }, '\u00d7');
    P.sub = h('div', { cls: 'sh-sub' });
    P.goBag = btn('', '', () => post('putAwayBag'));
    P.goFloor = btn('', '', () => post('putAwayFloor'));
    P.status = h('div', { cls: 'sh-status' });
    P.search = textBox();
    P.search.addEventListener('input', () => { S.query = P.search.value; drawPanel(); });
    P.body = h('div', { cls: 'sh-body' });
    P.addTitle = h('div', { cls: 'sh-h' });
    P.addSearch = textBox();
    P.addSearch.addEventListener('input', () => { S.keepQuery = P.addSearch.value; drawPanel(); });
    P.addHint = h('div', { cls: 'sh-hint' });
    P.addBody = h('div', { cls: 'sh-body' });
    P.add = h('div', { cls: 'sh-add' }, P.addTitle, P.addSearch, P.addHint, P.addBody);
    P.foot = h('div', { cls: 'sh-foot' });
    P.el = h('div', { cls: 'sh-panel', hidden: 'hidden' },
        h('div', { cls: 'sh-head' }, P.tabs, P.close), P.sub,
        h('div', { cls: 'sh-tools' }, P.goBag, P.goFloor), P.status, P.search, P.body, P.add, P.foot);

    /** A Home list box: the pop-up (inventory) or the station list (the kind the page named). */
    function homeBox(isPop) {
        const L = { isPop: isPop, kind: isPop ? 'inventory' : '', list: null, query: '', scope: 'all', open: false, off: false };
        L.title = h('div', { cls: 'sh-title' });
        L.close = isPop ? h('button', { type: 'button', cls: 'sh-x', onclick: () => closePopBox() }, '\u00d7') : null;
        L.sub = h('div', { cls: 'sh-sub' });
        L.scopes = h('div', { cls: 'sh-tools' });
        L.search = textBox();
        L.search.addEventListener('input', () => { L.query = L.search.value; drawHome(L); });
        L.hint = h('div', { cls: 'sh-hint' });
        L.body = h('div', { cls: 'sh-body' });
        L.el = h('div', { cls: isPop ? 'sh-pop' : 'sh-station', hidden: 'hidden' },
            h('div', { cls: 'sh-head' }, L.title, L.close), L.sub, L.scopes, L.search, L.hint, L.body);
        return L;
    }
    const pop = homeBox(true);
    const at = homeBox(false);

    const toast = { title: h('div', { cls: 'sh-h', style: 'padding:0' }), text: h('div') };
    toast.el = h('div', { cls: 'sh-toast', hidden: 'hidden' }, toast.title, toast.text);

    add(root, [style, hud, P.el, at.el, pop.el, toast.el]);
    (document.body || document.documentElement).appendChild(root);

    // Text boxes claim the keyboard; selects count as open dropdowns while they hold the focus.
    const isText = el => el && el.tagName === 'INPUT' && el.type === 'text';
    root.addEventListener('focusin', e => {
        if (isText(e.target)) post('focus', '1');
        else if (e.target.tagName === 'SELECT') menu('select', true);
    });
    root.addEventListener('focusout', e => {
        if (isText(e.target)) post('focus', '0');
        else if (e.target.tagName === 'SELECT') menu('select', false);
        if (S.dirty) { S.dirty = false; setTimeout(drawAll, 0); }
    });

    /** True while a text box or select inside a redrawn list has the focus: the redraw waits for its blur. */
    function busy(...boxes) {
        const a = document.activeElement;
        return !!a && boxes.some(b => b.contains(a)) && (isText(a) || a.tagName === 'SELECT');
    }
    function keepScroll(box, fill) {
        const top = box.scrollTop;
        box.textContent = '';
        fill(box);
        box.scrollTop = top;
    }

    // ---- the main panel ----

    function storeOf(id) {
        return (S.view && S.view.storages || []).find(s => s.id === id) || { id: id, name: id, kind: 'storage' };
    }
    const isBag = id => storeOf(id).kind === 'bag';
    const bagCount = it => (it.at || []).reduce((n, p) => n + (isBag(p[0]) ? p[1] : 0), 0);
    const keepRowOf = id => (S.view && S.view.keep && S.view.keep.rows || []).find(r => r.id === id);
    const itemOf = id => (S.view && S.view.items || []).find(i => i.id === id);
    /** How many home storages hold (not the bag, not drones): what Fill can take. */
    function storedCount(id) {
        const it = itemOf(id);
        return it ? it.at.reduce((n, p) => { const s = storeOf(p[0]); return n + (s.kind === 'bag' || s.drone ? 0 : p[1]); }, 0) : 0;
    }
    const KIND_WORD = { bag: 'kindBag', storage: 'kindStorage', drawer: 'kindDrawer', basket: 'kindBasket' };

    function drawPanel() {
        if (busy(P.body, P.addBody)) { S.dirty = true; return; }
        const v = S.view;
        const tabWords = [['itemsView', 'itemsTip'], ['rotView', 'rotTip'], ['keepView', 'keepTip']];
        P.tabs.forEach((t, i) => {
            t.textContent = W(tabWords[i][0]);
            t.title = W(tabWords[i][1]);
            t.classList.toggle('on', ['items', 'rot', 'keep'][i] === S.tab);
        });
        P.close.title = W('closeTip');
        P.goBag.textContent = W('goBag'); P.goBag.title = W('putAwayBag');
        P.goFloor.textContent = W('goFloor'); P.goFloor.title = W('putAwayFloor');
        P.status.textContent = S.status.text;
        P.status.className = 'sh-status ' + (S.status.tone || '');
        const key = typeof window.__storagehubToggleKey === 'string' ? window.__storagehubToggleKey : S.key;
        P.foot.textContent = key ? W('closeKeys', key) : W('escClose');
        P.search.placeholder = W('search');
        P.search.hidden = S.tab !== 'items';
        P.add.hidden = S.tab !== 'keep';
        const storages = v ? v.storages.filter(s => s.kind !== 'bag').length : 0;
        P.sub.textContent = S.tab === 'items' ? W('subItems', v ? v.items.length : 0, storages)
            : S.tab === 'rot' ? W('subRot', storages) : W('subKeep');
        keepScroll(P.body, body => {
            if (!v) return;
            if (S.tab === 'items') drawItems(body, v);
            else if (S.tab === 'rot') drawRot(body, v);
            else drawKeep(body, v);
        });
        if (S.tab === 'keep') drawKeepAdd(v);
    }

    function drawItems(body, v) {
        const q = lower(S.query).trim();
        const items = v.items.filter(it => !q || lower(it.name).includes(q));
        if (!v.items.length) return add(body, empty(W('noItems')));
        if (!items.length) return add(body, empty(W('noMatch')));
        items.forEach(it => add(body, itemRow(it, v)));
    }

    function itemRow(it, v) {
        const kept = keepRowOf(it.id);
        const inBag = bagCount(it);
        const places = it.at.length;
        const isOpen = S.openItem === it.id;
        const meta = [places === 1 ? W('totalPlace', it.total) : W('totalPlaces', it.total, places)];
        if (kept) meta.push(W('keepingBag', kept.amount));
        const row = h('div', { cls: 'sh-row sh-click', 'data-item': it.id,
            onclick: () => { S.openItem = isOpen ? null : it.id; drawPanel(); } },
            icon(it), h('div', { cls: 'sh-grow' }, h('div', null, it.name), h('div', { cls: 'sh-meta' }, meta.join(' \u00b7 '))),
            kept ? btn(W('keepN', kept.amount), W('keepOnTip'), () => { S.tab = 'keep'; drawPanel(); }, 'sh-keep')
                : btn(W('keep'), W('keepAddTip'), () => post('keepSet', int(it.id), int(clampKeep(Math.max(1, inBag)))), 'sh-keep'));
        if (!isOpen) return row;
        const detail = h('div', { cls: 'sh-detail' },
            h('div', { cls: 'sh-tools', style: 'padding:2px 0' },
                inBag < it.total ? btn(W('takeAll'), W('takeAllTip'), () => post('takeAll', int(it.id)), 'sh-takeall') : null,
                inBag > 0 ? btn(W('putAwayTag'), W('putAwayTagTip'), () => post('putAway', int(it.id)), 'sh-putaway') : null),
            h('div', { cls: 'sh-group' }, W('whereIs')),
            it.at.map(p => placeRow(it, p[0], p[1], v)),
            v.canSplit ? null : h('div', { cls: 'sh-meta' }, W('noSplit')));
        return [row, detail];
    }

    function placeRow(it, owner, count, v) {
        const s = storeOf(owner);
        const kids = [h('span', { cls: 'sh-grow' }, s.name, h('span', { cls: 'sh-tag' }, W(KIND_WORD[s.kind] || 'kindStorage'))),
            h('span', { cls: 'sh-meta' }, '\u00d7' + count)];
        if (s.kind !== 'bag') {
            kids.push(btn(W('takeHere'), W('takeHereTip', s.name), () => post('take', int(it.id), owner), 'sh-take'));
            kids.push(btn('1', null, () => post('takeOne', int(it.id), owner), 'sh-one'));
            if (v.canSplit && count > 1) {
                const key = it.id + '|' + owner;
                const n = () => Math.min(count, Math.max(1, S.slider[key] || 1));
                const go = btn(W('takeN', n()), W('takeSomeTip', n(), s.name), () => post('takeSome', int(it.id), owner, int(n())), 'sh-some');
                const range = h('input', { type: 'range', min: 1, max: count, value: n(), title: W('amountTip'),
                    oninput: e => { S.slider[key] = Number(e.target.value); go.textContent = W('takeN', n()); go.title = W('takeSomeTip', n(), s.name); } });
                kids.push(range, go);
            }
        }
        const targets = v.storages.filter(t => t.kind !== 'bag' && !t.drone && t.id !== owner);
        if (targets.length) {
            const sel = h('select', { cls: 'sh-putone', title: W('putAway'),
                onchange: () => { const target = sel.value; sel.blur(); if (target) post('putOne', int(it.id), owner, target); } },
                h('option', { value: '', selected: 'selected', disabled: 'disabled' }, W('putAway') + ' \u2192'),
                targets.map(t => h('option', { value: t.id }, t.name)));
            kids.push(sel);
        }
        return h('div', { cls: 'sh-place', 'data-owner': owner }, kids);
    }

    function drawRot(body, v) {
        if (!v.rot.length) return add(body, empty(W('nothingSpoils')));
        let group = '';
        v.rot.forEach(r => {
            const g = r.hours < 0 ? 'rotSpoiled' : r.hours < 24 ? 'rotDay' : r.hours < 168 ? 'rotWeek' : 'rotLater';
            if (g !== group) add(body, h('div', { cls: 'sh-group' }, W(group = g)));
            const act = r.at === FLOOR ? btn(W('goFloor'), W('floorOnlyTip'), () => post('putAwayFloor'), 'sh-floor')
                : isBag(r.at) ? btn(W('putAway'), W('putAwayTagTip'), () => post('putAway', int(r.id)), 'sh-putaway')
                    : btn(W('take'), W('takeHereTip', r.where), () => post('take', int(r.id), r.at), 'sh-take');
            add(body, h('div', { cls: 'sh-row' }, icon(r),
                h('div', { cls: 'sh-grow' }, h('div', null, r.name + ' \u00d7' + r.count), h('div', { cls: 'sh-meta' }, r.where)),
                h('span', { cls: r.urgent ? 'bad' : 'sh-meta' }, r.left), act));
        });
    }

    function drawKeep(body, v) {
        const k = v.keep;
        if (!k.on) add(body, h('div', { cls: 'sh-empty warn' }, W('keepOff')));
        if (!k.rows.length) return add(body, empty(W('keepEmpty')));
        let short = 0, pull = 0;
        k.rows.forEach(r => {
            const stored = storedCount(r.id);
            if (r.held < r.amount) { short++; if (stored > 0) pull++; }
            const held = r.amount === 0 ? W('heldNone', r.held) : r.held >= r.amount ? W('held', r.held) : W('heldShort', r.held, r.amount - r.held);
            const amt = h('input', { type: 'text', cls: 'sh-amt', value: String(r.amount), title: W('keepAmountTip'), inputmode: 'numeric',
                onkeydown: e => { if (e.key === 'Enter') amt.blur(); },
                onchange: () => {
                    const text = amt.value.trim();
                    if (/^\d+$/.test(text)) post('keepSet', int(r.id), int(clampKeep(Number(text))));
                    else amt.value = String(r.amount);
                } });
            add(body, h('div', { cls: 'sh-row', 'data-keep': r.id }, icon(r),
                h('div', { cls: 'sh-grow' }, h('div', null, r.name), h('div', { cls: 'sh-meta' }, held, ' \u00b7 ',
                    stored > 0 ? h('span', { title: W('storedTip') }, W('stored', stored)) : h('span', { title: W('storedNoneTip') }, W('storedNone')))),
                btn('\u2212', W('keepLess'), () => post('keepSet', int(r.id), int(clampKeep(r.amount - 1))), 'sh-less'), amt,
                btn('+', W('keepMore'), () => post('keepSet', int(r.id), int(clampKeep(r.amount + 1))), 'sh-more'),
                btn('\u00d7', W('keepRemoveTip'), () => post('keepRemove', int(r.id)), 'sh-remove')));
        });
        add(body, h('div', { cls: 'sh-row' }, h('span', { cls: 'sh-grow sh-meta' }, short ? W('fillShort', short, pull) : W('fillDone')),
            btn(W('fill'), W('fillTip'), () => post('keepFill'), 'sh-fill')));
    }

    function askCatalog() {
        if (S.catalog || S.catalogWait) return;
        S.catalogWait = true;
        post('catalog');
    }

    function drawKeepAdd(v) {
        if (S.isOpen) askCatalog();
        P.addTitle.textContent = W('keepAddTitle');
        P.addSearch.placeholder = W('searchKeep');
        const q = lower(S.keepQuery).trim();
        const owned = v ? v.items : [];
        let rows, hint;
        if (!q) { rows = owned.filter(it => bagCount(it) > 0); hint = rows.length ? W('hintBag') : ''; }
        else { rows = (S.catalog || owned).filter(it => lower(it.name).includes(q)); hint = S.catalog ? W('hintAll') : W('hintLoading'); }
        P.addHint.textContent = hint;
        keepScroll(P.addBody, body => {
            if (!rows.length) return add(body, empty(q ? W('noName') : W('bagEmpty')));
            rows.slice(0, MAX_ADD).forEach(it => {
                const own = itemOf(it.id);
                const inBag = own ? bagCount(own) : 0;
                const kept = keepRowOf(it.id);
                const n = Math.max(1, inBag);
                add(body, h('div', { cls: 'sh-row', 'data-add': it.id }, icon(it), h('span', { cls: 'sh-grow' }, it.name),
                    inBag ? h('span', { cls: 'sh-meta' }, W('inBag', inBag)) : null,
                    kept ? h('span', { cls: 'sh-meta' }, W('keeping', kept.amount))
                        : btn(W('addKeep'), W('addKeepTip', n), () => post('keepSet', int(it.id), int(clampKeep(n))), 'sh-addkeep')));
            });
            if (rows.length > MAX_ADD) add(body, empty(W('moreResults', rows.length - MAX_ADD)));
        });
    }

    // ---- Home lists (pop-up and station) ----

    const SCOPE = { cooking: 'scopeCooking', ratcage: 'scopeRatCage', brew: 'scopeBrew', dye: 'scopeDye', shredder: 'scopeShredder',
        compressor: 'scopeCompressor', trade: 'scopeTrade', workbench: 'scopeWorkbench', basket: 'scopeBasket', storage: 'scopeStorage' };
    const HINT = { inventory: 'hintInv', basket: 'hintBasket', storage: 'hintStorage' };

    function drawHome(L) {
        if (busy(L.body)) { S.dirty = true; return; }
        const p = L.list;
        L.el.hidden = !(L.isPop ? L.open : L.kind && !L.off);
        L.title.textContent = W(L.isPop ? 'homeTitle' : 'homeTab');
        if (L.close) L.close.title = W('homeShutTip');
        L.search.placeholder = W('homeSearch');
        L.hint.textContent = W(HINT[L.kind] || 'hintStation');
        L.sub.textContent = p ? W('homeSub', p.storages.length) : '';
        const scoped = !!SCOPE[L.kind];
        L.scopes.textContent = '';
        L.scopes.hidden = !scoped;
        if (scoped) {
            add(L.scopes, [btn(W(SCOPE[L.kind]), W('scopeUsableTip'), () => { L.scope = 'use'; drawHome(L); }, 'sh-scope-use' + (L.scope === 'use' ? ' on' : '')),
                btn(W('scopeAll'), W('scopeAllTip'), () => { L.scope = 'all'; drawHome(L); }, 'sh-scope-all' + (L.scope === 'all' ? ' on' : ''))]);
        }
        keepScroll(L.body, body => {
            if (!p) return add(body, empty(W('homeLoading')));
            const q = lower(L.query).trim();
            const usableOnly = scoped && L.scope === 'use';
            const canTake = p.take !== false;
            const tabs = p.tabs || [];
            const anyItem = p.storages.some(s => s.items.length);
            let shown = 0;
            const blocks = [];
            p.storages.forEach(s => {
                const items = s.items.filter(it => (!usableOnly || it.ok) && (!q || lower(it.name).includes(q)));
                if (!items.length && (q || usableOnly || L.kind !== 'inventory')) return;
                shown += items.length;
                const usable = s.items.filter(it => it.ok).length;
                const head = h('div', { cls: 'sh-store', 'data-storage': s.id }, h('span', { cls: 'sh-grow' }, s.name,
                    h('span', { cls: 'sh-meta' }, ' ' + W('homeItems', s.items.length) + (scoped ? ' \u00b7 ' + W('homeUsable', usable) : ''))),
                    tabs.includes(s.id) ? btn('\u21f1', W('homeTabTip'), () => signal('tab', { kind: L.kind, storage: s.id }), 'sh-showtab') : null,
                    L.kind !== 'inventory' ? null : S.opened === s.id
                        ? btn(W('homeClose'), W('homeCloseTip'), () => { S.opened = null; post('openStorage', '-1'); drawLists(); }, 'sh-homeclose')
                        : btn(W('homeOpen'), W('homeOpenTip'), () => { S.opened = s.id; post('openStorage', s.id); drawLists(); }, 'sh-homeopen'));
                blocks.push(head, items.map(it => homeItem(L, s, it, canTake)));
            });
            if (!anyItem && !q) add(body, empty(W('homeEmpty')));
            else if (!shown) add(body, empty(q ? W('homeNoMatch') : W('homeNone')));
            add(body, blocks);
        });
    }

    function homeItem(L, s, it, canTake) {
        const takes = !it.ok && canTake;
        const act = () => {
            if (takes) { post('take', int(it.cfg), s.id); ask(L); }
            else if (it.ok) signal('use', { kind: L.kind, storage: s.id, item: it.item, cfg: it.cfg });
        };
        return h('div', { cls: 'sh-row' + (takes || it.ok ? ' sh-click' : ''), title: W('homeItemTip', it.count, s.name),
            'data-cfg': it.cfg, onclick: act },
            icon(it), h('span', { cls: 'sh-grow' }, it.name), h('span', { cls: 'sh-meta' }, '\u00d7' + it.count),
            it.wish ? h('span', { cls: 'sh-tag wish' }, W('tagWish')) : null,
            it.ok ? h('span', { cls: 'sh-tag use' }, W('tagUse')) : null,
            takes ? btn(W('tagBag'), null, act, 'sh-tobag') : null);
    }

    /** What belongs to the game page itself (use an item at the station, show a storage's tab): a DOM event it may handle. */
    function signal(what, detail) {
        window.dispatchEvent(new CustomEvent('storagehub:' + what, { detail: detail }));
    }

    /** Asks the list of one box: plainly while it holds none, with |1 once it does. */
    function ask(L) {
        S.asked = Date.now();
        if (L.list) post('station', L.kind, '1'); else post('station', L.kind);
    }
    function drawLists() { drawHome(pop); drawHome(at); }
    function drawAll() { drawHud(); drawPanel(); drawLists(); }
    function drawHud() {
        root.hidden = hud.hidden = !S.live;
        hud.title = W('hudTip');
    }

    function closePopBox() {
        if (!pop.open) return;
        if (pop.el.contains(document.activeElement)) document.activeElement.blur();
        pop.open = false;
        drawHome(pop);
        menu('pop', false);
    }

    function tick() {
        // New words (language or key) redraw everything; item names in the catalog follow the language.
        if (window.__storagehubWords !== S.words || window.__storagehubToggleKey !== S.toggleKey) {
            if (S.words !== undefined && window.__storagehubWords !== S.words) { S.catalog = null; S.catalogWait = false; }
            S.words = window.__storagehubWords;
            S.toggleKey = window.__storagehubToggleKey;
            drawAll();
        }
        if (Date.now() - S.asked < 500) return; // a click just asked
        if (pop.open) ask(pop);
        else if (at.kind && !at.off) ask(at);
    }

    // ---- the API the C# side calls ----

    const api = {
        live(isLive, keyText) {
            S.live = !!isLive;
            S.key = typeof keyText === 'string' ? keyText : '';
            drawHud();
            drawPanel();
        },
        open(view) {
            S.view = view || S.view;
            S.isOpen = true;
            S.status = { text: '', tone: '' };
            api.notice();
            P.el.hidden = false;
            drawPanel();
        },
        show(view) {
            S.view = view || S.view;
            drawPanel();
        },
        close() {
            if (P.el.contains(document.activeElement)) document.activeElement.blur();
            S.isOpen = false;
            P.el.hidden = true;
        },
        status(text, tone) {
            S.status = { text: text || '', tone: text ? tone || '' : '' };
            P.status.textContent = S.status.text;
            P.status.className = 'sh-status ' + S.status.tone;
        },
        notice(title, text, tone) {
            clearTimeout(timers.toast);
            toast.title.textContent = title || '';
            toast.text.textContent = text || '';
            toast.el.className = 'sh-toast ' + (tone || '');
            toast.el.hidden = !text;
            if (text) timers.toast = setTimeout(() => { toast.el.hidden = true; }, 6000);
        },
        catalog(rows) {
            clearTimeout(timers.catalog);
            if (Array.isArray(rows) && rows.length) {
                S.catalog = rows;
                S.catalogWait = false;
            } else {
                // Not ready: ask again in a moment, while the keep view is still showing.
                S.catalog = null;
                timers.catalog = setTimeout(() => {
                    S.catalogWait = false;
                    if (S.isOpen && S.tab === 'keep') askCatalog();
                }, 1500);
            }
            if (S.tab === 'keep') drawPanel();
        },
        station(payload) {
            if (!payload) {
                // The Home list is switched off: no pop-up list, no station list.
                at.list = null;
                at.off = true;
                closePopBox();
                pop.list = null;
                drawLists();
                return;
            }
            if (pop.open && payload.kind === pop.kind) pop.list = payload;
            if (at.kind && payload.kind === at.kind) at.list = payload;
            drawLists();
        },
        openPop() {
            if (pop.open) return;
            pop.open = true;
            pop.list = null;
            menu('pop', true);
            drawHome(pop);
            ask(pop);
        },
        closePop() {
            closePopBox();
            const a = document.activeElement;
            if (a && a.tagName === 'SELECT' && root.contains(a)) a.blur();
        },
        /** The game page's station screen opened (kind, e.g. "cooking") or closed (""/null): ask and show its Home list. */
        atStation(kind) {
            at.kind = kind || '';
            at.list = null;
            at.off = false;
            at.query = at.search.value = '';
            at.scope = 'all';
            drawHome(at);
            if (at.kind) ask(at);
        },
        destroy() {
            clearInterval(timers.poll);
            clearTimeout(timers.toast);
            clearTimeout(timers.catalog);
            window.removeEventListener('vuplexready', flush);
            document.removeEventListener('vuplexready', flush);
            root.remove();
            if (window.__storagehub === api) delete window.__storagehub;
        },
    };

    window.addEventListener('vuplexready', flush);
    document.addEventListener('vuplexready', flush);
    window.__storagehub = api;
    timers.poll = setInterval(tick, 1000);
    drawAll();
    post('ready');
})();
