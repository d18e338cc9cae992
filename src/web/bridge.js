// Veil E2's bridge in WhatsApp Web's page: notifications, the unread total and the chat tools go to the app
// through window.veilNative (PrivacyScripts.NativeShim). The app shows its own notifications, never the page's.
(() => {
  'use strict';
  if (window.__veilBridge) return;

  const post = o => { try { window.veilNative.postMessage(JSON.stringify(o)); } catch (_) {} };
  const ar = () => ((window.__veil && window.__veil.lang && window.__veil.lang()) || window.__veilE2Lang) === 'ar';
  const notes = new Map();   // id -> {note, sender}
  let seq = 0;

  function report(title, options, note) {
    const id = 'n' + (++seq);
    const sender = String(title || '');
    notes.set(id, { note, sender });
    if (notes.size > 100) notes.delete(notes.keys().next().value);
    const text = String((options && options.body) || '');
    const hides = window.__veil && window.__veil.hides ? window.__veil.hides(sender) : Promise.resolve(false);
    hides.then(hidden => post({ type: 'notify', id, sender, text, hidden: !!hidden }));
    return id;
  }

  // WhatsApp's notifications are reported instead of shown; the object it gets back keeps its onclick for click(id).
  function VeilNotification(title, options) {
    const note = new EventTarget();
    Object.assign(note, {
      title: String(title || ''), body: String((options && options.body) || ''), tag: (options && options.tag) || '',
      data: options && options.data, icon: (options && options.icon) || '', silent: true,
      onclick: null, onclose: null, onshow: null, onerror: null,
      close() { if (typeof note.onclose === 'function') try { note.onclose(new Event('close')); } catch (_) {} },
    });
    report(title, options, note);
    return note;
  }
  Object.defineProperty(VeilNotification, 'permission', { get: () => 'granted' });
  VeilNotification.maxActions = 0;
  VeilNotification.requestPermission = cb => { if (typeof cb === 'function') cb('granted'); return Promise.resolve('granted'); };
  try { Object.defineProperty(window, 'Notification', { value: VeilNotification, writable: true, configurable: true }); } catch (_) {}
  // Notifications shown through the service worker are reported the same way.
  if (window.ServiceWorkerRegistration) {
    ServiceWorkerRegistration.prototype.showNotification = function (title, options) {
      report(title, options, null);
      return Promise.resolve();
    };
  }

  const rows = () => document.querySelectorAll('#pane-side [role="listitem"], #pane-side [role="row"]');
  const clean = s => String(s || '').replace(/[\u200e\u200f\u202a-\u202e\u2066-\u2069]/g, '').trim();

  // Without the page's own handler, the chat is opened from its row in the list.
  function openChat(name) {
    for (const row of rows()) {
      const t = row.querySelector('span[title]');
      if (t && clean(t.getAttribute('title')) === clean(name)) {
        const target = row.querySelector('[role="gridcell"]') || row.firstElementChild || row;
        for (const type of ['mousedown', 'mouseup', 'click'])
          target.dispatchEvent(new MouseEvent(type, { bubbles: true, cancelable: true, view: window }));
        return true;
      }
    }
    return false;
  }

  // The unread total: WhatsApp's title "(N) WhatsApp", else the list's unread badges.
  let lastCount = null;
  function badge() {
    const digits = s => s.replace(/[٠-٩]/g, d => String(d.charCodeAt(0) - 0x660));
    const m = /^\s*\((\d+)\)/.exec(digits(document.title || ''));
    let count = m ? parseInt(m[1], 10) || 0 : 0;
    if (!m) {
      for (const b of document.querySelectorAll('#pane-side [aria-label*="unread" i], #pane-side [aria-label*="غير مقروء"]'))
        count += parseInt(digits(b.textContent || ''), 10) || 0;
    }
    if (count !== lastCount) { lastCount = count; post({ type: 'badge', count }); }
  }

  const TOOLS = [
    ['quick-replies', 'Quick replies', 'الردود السريعة'],
    ['hide-chat', 'Hide this chat', 'إخفاء هذه المحادثة'],
    ['schedule', 'Schedule a message…', 'جدولة رسالة…'],
    ['scheduled', 'Scheduled messages', 'الرسائل المجدولة'],
    ['privacy', 'Privacy', 'الخصوصية'],
    ['cover', 'Cover window', 'تغطية النافذة'],
    ['settings', 'Settings', 'الإعدادات'],
    ['licence', 'Licence', 'الترخيص'],
  ];
  let menu = null;
  function closeMenu() { if (menu) { menu.remove(); menu = null; } }
  function openMenu(button) {
    closeMenu();
    menu = document.createElement('div');
    menu.className = 'veil-menu';
    menu.dir = ar() ? 'rtl' : 'ltr';
    for (const [tool, en, arText] of TOOLS) {
      const item = document.createElement('div');
      item.textContent = ar() ? arText : en;
      item.addEventListener('click', () => {
        closeMenu();
        post(tool === 'hide-chat' ? { type: 'hide-chat' } : { type: 'tool', tool });
      });
      menu.appendChild(item);
    }
    const r = button.getBoundingClientRect();
    menu.style.top = r.bottom + 4 + 'px';
    menu.style.left = Math.max(8, Math.min(r.left, innerWidth - 220)) + 'px';
    document.body.appendChild(menu);
  }
  document.addEventListener('mousedown', e => { if (menu && !menu.contains(e.target)) closeMenu(); }, true);

  // The Veil button in the open chat's header.
  function toolButton() {
    const header = document.querySelector('#main header');
    if (!header || header.querySelector('.veil-tool')) return;
    const b = document.createElement('button');
    b.type = 'button';
    b.className = 'veil-btn veil-tool';
    b.textContent = 'Veil ▾';
    b.title = ar() ? 'أدوات Veil' : 'Veil tools';
    b.addEventListener('click', e => { e.stopPropagation(); menu ? closeMenu() : openMenu(b); });
    header.appendChild(b);
  }

  setInterval(() => { badge(); toolButton(); }, 1000);

  window.__veilBridge = {
    // Opens the chat of a notification reported earlier: the page's own handler first.
    click(id) {
      const n = notes.get(String(id));
      if (!n) return false;
      window.focus();
      const note = n.note;
      if (!note) return openChat(n.sender);
      const ev = new Event('click');
      if (typeof note.onclick === 'function') try { note.onclick.call(note, ev); } catch (_) {}
      note.dispatchEvent(ev);
      return true;
    },
  };
})();
