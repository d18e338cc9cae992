// Veil E2's hide: an opaque layer over the chat list or over the open chat. The eye taps it (tap), the app
// toggles and reads it (toggle, state, chatOnScreen), and every change is posted as e2-hide-state.
(() => {
  'use strict';
  if (window.__veilE2Hide) return;

  const E2 = window.__veilE2;
  const TARGET = { list: '#side, #pane-side', chat: '#main' };
  const hidden = { list: false, chat: false };
  const covers = {};
  let sent = '';

  const chatOnScreen = () => !!document.querySelector('#main');
  const state = () => ({ list: hidden.list, chat: hidden.chat, screen: chatOnScreen() });

  // Each cover is a fixed layer kept over its pane's rectangle.
  function place(which) {
    const el = hidden[which] && document.querySelector(TARGET[which]);
    let c = covers[which];
    if (!el) { if (c) c.remove(); return; }
    if (!c) {
      c = covers[which] = document.createElement('div');
      c.style.cssText = 'position:fixed;z-index:2147482000;background:#111b21;color:#8696a0;display:flex;' +
        'align-items:center;justify-content:center;font:15px "Segoe UI","Montserrat Arabic",sans-serif;cursor:pointer';
      c.addEventListener('click', () => toggle(which));
    }
    c.textContent = E2 ? E2.t('Hidden. Click to show.', 'مخفي. انقر للإظهار.') : 'Hidden';
    const r = el.getBoundingClientRect();
    Object.assign(c.style, { left: r.left + 'px', top: r.top + 'px', width: r.width + 'px', height: r.height + 'px' });
    if (!c.isConnected) document.body.appendChild(c);
  }

  function frame() {
    place('list');
    place('chat');
    if (hidden.list || hidden.chat) requestAnimationFrame(frame);
  }

  function report() {
    const s = state();
    const key = JSON.stringify(s);
    if (key === sent) return;
    sent = key;
    try { window.veilNative.postMessage(JSON.stringify(Object.assign({ id: 'hide-' + Date.now(), type: 'e2-hide-state' }, s))); } catch (_) {}
  }

  function toggle(which) {
    which = which === 'list' ? 'list' : 'chat';
    hidden[which] = !hidden[which];
    if (E2) E2.playSound(hidden[which] ? 'lock' : 'unlock');
    frame();
    report();
    return state();
  }

  setInterval(report, 500);

  window.__veilE2Hide = {
    toggle,
    // What the eye does: the open chat when one is on screen, else the list.
    tap: () => toggle(chatOnScreen() ? 'chat' : 'list'),
    state,
    chatOnScreen,
  };
})();
