// Veil E2's licence screen in the page. At load it asks the app for the licence state and posts it back as
// e2-licence-state; show() opens a small panel with the mode, the days left and a key to activate.
// E2Contract.LicenceReplyScript answers through reply(id, result).
(() => {
  'use strict';
  if (window.SOLTEBEXLicence) return;

  const send = o => { try { window.veilNative.postMessage(JSON.stringify(o)); } catch (_) {} };
  const t = (en, ar) => (window.__veilE2Lang === 'ar' ? ar : en);
  const MODES = { trial: ['Trial', 'تجريبي'], active: ['Active', 'مفعّل'], expired: ['Expired', 'منتهٍ'] };
  const pending = new Map();
  let next = 1, state = null, panel = null, parts = {};

  function ask(fields) {
    const id = 'licence-' + next++;
    return new Promise(resolve => {
      pending.set(id, resolve);
      send(Object.assign({ id, type: 'licence' }, fields));
      setTimeout(() => { if (pending.delete(id)) resolve(null); }, 120000);
    });
  }

  // A result that states the licence is passed on to the app (e2-licence-state).
  function learn(result) {
    if (!result || typeof result.mode !== 'string') return;
    state = { mode: result.mode, days: Math.max(0, result.days | 0) };
    send({ id: 'licence-' + next++, type: 'e2-licence-state', mode: state.mode, days: state.days });
  }

  function render(note) {
    if (!panel) return;
    const mode = state && (MODES[state.mode] || [state.mode, state.mode]);
    parts.mode.textContent = t('Licence: ', 'الترخيص: ') + (mode ? t(mode[0], mode[1]) : '…');
    parts.days.textContent = state && state.mode === 'trial'
      ? t(`${state.days} days of the trial left`, `المتبقي من الفترة التجريبية: ${state.days} يوم`) : '';
    if (note !== undefined) parts.note.textContent = note;
  }

  async function activate() {
    const key = parts.key.value.trim();
    if (!key) { render(t('Enter your licence key first.', 'أدخل مفتاح الترخيص أولًا.')); return; }
    parts.activate.disabled = true;
    render(t('Checking…', 'جارٍ التحقق…'));
    const r = await ask({ action: 'activate', key });
    parts.activate.disabled = false;
    learn(r);
    render(!r ? t("The licence check didn't answer.", 'لم يرد فحص الترخيص.')
      : r.ok ? t('Veil E2 is activated. Thank you!', 'تم تفعيل Veil E2. شكرًا لك!')
      : r.error === 'refused' ? t('This key was refused.', 'تم رفض هذا المفتاح.')
      : t('Activation failed', 'فشل التفعيل') + ' (' + (r.error || '?') + ')');
  }

  function build() {
    panel = document.createElement('div');
    panel.className = 'veil-panel';
    const el = (tag, text) => { const e = document.createElement(tag); if (text) e.textContent = text; panel.appendChild(e); return e; };
    el('h3', t('Veil E2 licence', 'ترخيص Veil E2'));
    parts.mode = el('p');
    parts.days = el('p');
    parts.key = el('input');
    parts.key.placeholder = t('Licence key', 'مفتاح الترخيص');
    parts.key.addEventListener('keydown', e => { if (e.key === 'Enter') activate(); if (e.key === 'Escape') panel.remove(); });
    parts.note = el('p');
    const buttons = el('div');
    buttons.style.cssText = 'display:flex;gap:8px;justify-content:flex-end;margin-top:8px';
    parts.activate = document.createElement('button');
    parts.activate.className = 'veil-btn';
    parts.activate.textContent = t('Activate', 'تفعيل');
    parts.activate.addEventListener('click', activate);
    const close = document.createElement('button');
    close.className = 'veil-btn';
    close.textContent = t('Close', 'إغلاق');
    close.addEventListener('click', () => panel.remove());
    buttons.append(parts.activate, close);
  }

  window.SOLTEBEXLicence = {
    show() {
      if (!document.body) return false;
      if (!panel) build();
      panel.dir = t('ltr', 'rtl');
      document.body.appendChild(panel);
      render('');
      parts.key.focus();
      ask({ action: 'state' }).then(r => { learn(r); render(); });
      return true;
    },
    reply(id, result) {
      const resolve = pending.get(String(id));
      if (!resolve) return false;
      pending.delete(String(id));
      resolve(result || null);
      return true;
    },
  };

  ask({ action: 'state' }).then(learn);
})();
