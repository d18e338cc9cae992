// Veil E2's page runtime: requests to the app by id and their replies (E2Contract.ReplyScript calls reply),
// sounds, and the texts and toasts the other E2 page files share. window.__veilE2Lang picks Arabic or English.
(() => {
  'use strict';
  if (window.__veilE2) return;

  const pending = new Map();   // String(id) -> {resolve, each}
  let next = 1, toastEl = null, toastTimer = 0;
  const send = o => { try { window.veilNative.postMessage(JSON.stringify(o)); return true; } catch (_) { return false; } };
  const ar = () => window.__veilE2Lang === 'ar';

  window.__veilE2 = {
    // A reply from the app: progress (done:false) goes to the request's listener, anything else settles it.
    reply(msg) {
      if (!msg || msg.id == null) return false;
      const p = pending.get(String(msg.id));
      if (!p) return false;
      if (msg.done === false) { if (p.each) p.each(msg); return true; }
      pending.delete(String(msg.id));
      p.resolve(msg);
      return true;
    },
    // Posts {type, id, ...fields}; the Promise gives the reply. fields.id reuses an earlier request's id (a media job).
    post(type, fields, each) {
      const id = fields && fields.id != null ? fields.id : next++;
      return new Promise(resolve => {
        pending.set(String(id), { resolve, each });
        if (!send(Object.assign({}, fields, { id, type }))) {
          pending.delete(String(id));
          resolve({ id, ok: false, error: 'no-bridge' });
        }
      });
    },
    // A message that gets no reply.
    send(type, fields) { return send(Object.assign({}, fields, { id: next++, type })); },
    playSound(name) { return send({ id: next++, type: 'e2-play-sound', name: String(name) }); },
    t: (en, arText) => (ar() ? arText : en),
    // One short note at the bottom of the page, with an optional action.
    toast(text, action, run) {
      if (!document.body) return;
      if (!toastEl) { toastEl = document.createElement('div'); toastEl.className = 'veil-toast'; }
      toastEl.dir = ar() ? 'rtl' : 'ltr';
      toastEl.textContent = text;
      if (action) {
        const a = document.createElement('a');
        a.textContent = action;
        a.addEventListener('click', () => { toastEl.remove(); run(); });
        toastEl.appendChild(a);
      }
      document.body.appendChild(toastEl);
      clearTimeout(toastTimer);
      toastTimer = setTimeout(() => toastEl.remove(), action ? 10000 : 5000);
    },
  };
})();
