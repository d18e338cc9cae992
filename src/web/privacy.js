// Veil E2's privacy layer in WhatsApp Web's page: blur by category, hidden chats, the theme and the rail eye.
// C# fills in the three markers (PrivacyScripts.PrivacySource) and later hands the live config to window.__veil.set.
(() => {
  'use strict';
  const config0 = /*VEIL_CONFIG*/null;
  const css0 = /*VEIL_CSS*/'';
  const wall0 = /*VEIL_WALL*/null;
  // Run again in the same page (a repair, a settings change): only the settings are new.
  if (window.__veil) { window.__veil.set(config0 || {}); window.__veil.setWall(wall0); return; }

  const ROWS = '#pane-side [role="listitem"], #pane-side [role="row"]';
  // Live keys absent from the document-start config: no shield, no peek, hidden chats stay hidden.
  let cfg = Object.assign({ on: true, cats: [], blur: 8, delay: 0, dur: 220, hover: false, css: '', theme: {},
    hidden: [], hiddenSalt: '', fab: true, lang: 'en', shield: false, peek: false, hiddenOn: true }, config0 || {});
  let hiddenSet = new Set(cfg.hidden || []);
  let wall = wall0;
  const fps = new Map();          // chat name -> fingerprint
  const hashing = new Set();      // names whose fingerprint is being computed
  let chat = { name: '', fp: null };
  let focus = null, range = null;
  let eye = null, eyeTucked = false, eyeSent = null, hadRows = false;

  const post = o => { try { window.veilNative.postMessage(JSON.stringify(o)); } catch (_) {} };

  // A chat's name as the list row, the open chat's header and a notification title give it, without bidi marks.
  const clean = s => String(s || '').replace(/[\u200e\u200f\u202a-\u202e\u2066-\u2069]/g, '').trim();
  function nameOf(el) {
    const t = el && (el.querySelector('span[dir="auto"][title]') || el.querySelector('span[title]') || el.querySelector('span[dir="auto"]'));
    return t ? clean(t.getAttribute('title') || t.textContent) : '';
  }

  // The one salted hash hidden chats, notifications and currentChat() use: SHA-256 of hiddenSalt + name, as hex.
  async function fingerprint(name) {
    if (fps.has(name)) return fps.get(name);
    const salt = cfg.hiddenSalt || '';
    const hash = new Uint8Array(await crypto.subtle.digest('SHA-256', new TextEncoder().encode(salt + name)));
    const hex = Array.from(hash, b => b.toString(16).padStart(2, '0')).join('');
    if (salt === (cfg.hiddenSalt || '')) fps.set(name, hex);
    return hex;
  }
  function hashLater(name) {
    if (hashing.has(name)) return;
    hashing.add(name);
    fingerprint(name).then(() => { hashing.delete(name); soon(); }, () => hashing.delete(name));
  }

  let queued = false;
  function soon() { if (!queued) { queued = true; setTimeout(() => { queued = false; scan(); }, 0); } }

  function styleEl(id, text) {
    let s = document.getElementById(id);
    if (!s) {
      s = document.createElement('style');
      s.id = id;
      (document.head || document.documentElement).appendChild(s);
    }
    if (s.textContent !== text) s.textContent = text;
  }

  // Kept on our side: reading a wallpaper picture back out of the style on every change would be slow.
  const vars = {};
  function setVar(root, name, value) {
    value = value == null ? '' : String(value);
    if (vars[name] === value) return;
    vars[name] = value;
    if (value) root.style.setProperty(name, value); else root.style.removeProperty(name);
  }

  const chatHidden = () => cfg.hiddenOn !== false && !!chat.fp && hiddenSet.has(chat.fp);

  // The tokens in html[data-veil] and the variables privacy.css reads.
  function apply() {
    const root = document.documentElement;
    if (!root) return;
    const t = cfg.theme || {};
    const tokens = [];
    if (cfg.on) tokens.push('on');
    if (cfg.on && !cfg.peek) for (const c of cfg.cats || []) tokens.push('b-' + c);
    if (cfg.hover) tokens.push('hover');
    if (cfg.shield) tokens.push('shield');
    if (hiddenSet.size) tokens.push(cfg.hiddenOn !== false ? 'hide' : 'hidden-shown');
    if (chatHidden()) tokens.push('chat-hidden');
    if (t.accent) tokens.push('accent');
    if (t.bubbleOut) tokens.push('bout');
    if (t.bubbleIn) tokens.push('bin');
    if (t.font) tokens.push('font');
    if (wall) tokens.push('wall');
    const value = tokens.join(' ');
    if (root.getAttribute('data-veil') !== value) root.setAttribute('data-veil', value);
    setVar(root, '--veil-blur', (+cfg.blur || 0) + 'px');
    setVar(root, '--veil-delay', (+cfg.delay || 0) + 'ms');
    setVar(root, '--veil-dur', (+cfg.dur || 0) + 'ms');
    setVar(root, '--veil-accent', t.accent);
    setVar(root, '--veil-bout', t.bubbleOut);
    setVar(root, '--veil-bout-text', t.bubbleOutText);
    setVar(root, '--veil-bin', t.bubbleIn);
    setVar(root, '--veil-bin-text', t.bubbleInText);
    setVar(root, '--veil-font', t.font);
    const dim = Math.min(Math.max(+t.dim || 0, 0), 0.95);
    setVar(root, '--veil-wall', wall ? (dim > 0 ? `linear-gradient(rgba(0,0,0,${dim}),rgba(0,0,0,${dim})), ${wall}` : wall) : null);
    styleEl('veil-css', css0);
    styleEl('veil-custom', cfg.css || '');
  }

  // Each list row gets data-veil-row: "hide" for a hidden chat, "wait" until its fingerprint is known.
  function rows() {
    if (!hiddenSet.size) {
      if (hadRows) for (const r of document.querySelectorAll('[data-veil-row]')) r.removeAttribute('data-veil-row');
      hadRows = false;
      return;
    }
    hadRows = true;
    for (const row of document.querySelectorAll(ROWS)) {
      const name = nameOf(row);
      let want = '';
      if (name) {
        const fp = fps.get(name);
        if (fp === undefined) { want = 'wait'; hashLater(name); }
        else if (hiddenSet.has(fp)) want = 'hide';
      }
      if ((row.getAttribute('data-veil-row') || '') !== want) {
        if (want) row.setAttribute('data-veil-row', want); else row.removeAttribute('data-veil-row');
      }
    }
  }

  // The open chat's name, and its fingerprint once computed, so currentChat() can answer at once.
  function openChat() {
    const name = nameOf(document.querySelector('#main header'));
    if (name !== chat.name) chat = { name, fp: null };
    if (name && !chat.fp) {
      if (fps.has(name)) chat.fp = fps.get(name); else hashLater(name);
    }
  }

  const EYE = '<svg viewBox="0 0 24 24" width="22" height="22" fill="none" stroke="currentColor" stroke-width="2">' +
    '<path d="M1 12s4-7 11-7 11 7 11 7-4 7-11 7S1 12 1 12z"/><circle cx="12" cy="12" r="3"/>';
  // The rail eye, when the floating eye is off: a click asks for the privacy menu, a right-click tucks it away.
  function railEye() {
    const want = !cfg.fab && !eyeTucked && !!document.body && !!document.querySelector('#side, #pane-side');
    if (want && !eye) {
      eye = document.createElement('button');
      eye.id = 'veil-eye';
      eye.type = 'button';
      eye.addEventListener('click', () => post({ type: 'tool', tool: 'privacy' }));
      eye.addEventListener('contextmenu', e => { e.preventDefault(); eyeTucked = true; scan(); });
    }
    if (eye) {
      if (want && !eye.isConnected) document.body.appendChild(eye);
      if (!want && eye.isConnected) eye.remove();
      const open = !(cfg.on && !cfg.peek) ? '1' : '0';
      if (eye.getAttribute('data-open') !== open) {
        eye.setAttribute('data-open', open);
        eye.innerHTML = EYE + (open === '1' ? '' : '<path d="M3 3l18 18"/>') + '</svg>';
        eye.title = cfg.lang === 'ar' ? 'خصوصية Veil (زر الفأرة الأيمن يخفي هذا الزر)' : 'Veil privacy (right-click to tuck this away)';
      }
    }
    const shown = !!(eye && eye.isConnected);
    if (shown !== eyeSent) { eyeSent = shown; post({ type: 'eye', shown }); }
  }

  function scan() {
    if (!document.documentElement) return;
    openChat();
    rows();
    apply();
    railEye();
  }

  // A click on a hidden chat's row (while hidden chats are shown) tells the app which one.
  window.addEventListener('click', e => {
    const row = e.target && e.target.closest ? e.target.closest(ROWS) : null;
    if (!row || row.getAttribute('data-veil-row') !== 'hide') return;
    const fp = fps.get(nameOf(row));
    if (fp) post({ type: 'hidden-row', fingerprint: fp });
  }, true);

  window.__veil = {
    set(c) {
      if (!c || typeof c !== 'object') return false;
      if ('hiddenSalt' in c && c.hiddenSalt !== cfg.hiddenSalt) { fps.clear(); chat = { name: '', fp: null }; }
      cfg = Object.assign({}, cfg, c);
      hiddenSet = new Set(cfg.hidden || []);
      scan();
      return true;
    },
    setWall(css) { wall = typeof css === 'string' && css ? css : null; apply(); return true; },
    // Called synchronously by C# and JSON.stringify'd: answers from the cache, null while unknown.
    currentChat() {
      openChat();
      if (!chat.name || !chat.fp) return null;
      const r = { fingerprint: chat.fp };
      const msg = document.querySelector('#main [data-id]');
      const jid = msg ? (/^(?:true|false)_([^_]+)/.exec(msg.getAttribute('data-id')) || [])[1] || '' : '';
      if (/@g\.us$/.test(jid)) r.group = true;
      else if (/^\d+@c\.us$/.test(jid)) r.phone = '+' + jid.split('@')[0];
      else if (/^\+?[\d\s\-()]{7,}$/.test(chat.name)) r.phone = chat.name.replace(/[^\d+]/g, '');
      return r;
    },
    saveFocus() {
      focus = document.activeElement;
      const s = window.getSelection();
      range = s && s.rangeCount ? s.getRangeAt(0).cloneRange() : null;
      return true;
    },
    restoreFocus() {
      if (!focus || !focus.isConnected || focus === document.body) return false;
      try {
        focus.focus({ preventScroll: true });
        if (range && focus.contains(range.startContainer)) {
          const s = window.getSelection();
          s.removeAllRanges();
          s.addRange(range);
        }
      } catch (_) { return false; }
      return true;
    },
    // Page structure only: counts and switches, never a name or a message.
    diagnostics() {
      const n = s => document.querySelectorAll(s).length;
      return [
        'veil: ' + (document.documentElement.getAttribute('data-veil') || '-'),
        `app ${n('#app')}, side ${n('#side')}, pane-side ${n('#pane-side')}, rows ${n(ROWS)}, main ${n('#main')}, ` +
          `header ${n('#main header')}, messages ${n('#main [data-id]')}, compose ${n('footer [contenteditable="true"]')}`,
        `hidden ${hiddenSet.size}, hidden rows on screen ${n('[data-veil-row="hide"]')}, open chat known ${!!chat.fp}, ` +
          `rail eye ${!!(eye && eye.isConnected)}, wall ${!!wall}, custom css ${(cfg.css || '').length}`,
        `bridge ${typeof window.__veilBridge}, desk ${typeof window.__veilDesk}, e2 ${typeof window.__veilE2}, ` +
          `e2 hide ${typeof window.__veilE2Hide}, licence ${typeof window.SOLTEBEXLicence}, native ${typeof window.veilNative}`,
      ].join('\n');
    },
    // Types into the open chat's message box, at its end.
    insertText(text) {
      const box = document.querySelector('#main footer [contenteditable="true"]') || document.querySelector('footer [contenteditable="true"]');
      if (!box) return false;
      box.focus();
      const s = window.getSelection();
      const r = document.createRange();
      r.selectNodeContents(box);
      r.collapse(false);
      s.removeAllRanges();
      s.addRange(r);
      return document.execCommand('insertText', false, String(text));
    },
    // For bridge.js: whether a chat of this name is a hidden chat.
    hides(name) {
      if (!hiddenSet.size) return Promise.resolve(false);
      return fingerprint(clean(name)).then(fp => hiddenSet.has(fp), () => false);
    },
    lang: () => cfg.lang,
  };

  // The page is watched from the very start; the document may not even have its root yet.
  new MutationObserver(scan).observe(document, { childList: true, subtree: true, characterData: true, attributes: true, attributeFilter: ['title'] });
  scan();
})();
