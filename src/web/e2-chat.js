// Veil E2's chat tools, in a small bar in the open chat's header: the conversation on screen to PDF (e2-pdf),
// its photos and videos to a folder (e2-media-begin, -chunk, -end) and its messages translated on-device (e2-translate).
(() => {
  'use strict';
  const E2 = window.__veilE2;
  if (!E2 || window.__veilE2Chat) return;
  window.__veilE2Chat = true;

  const t = E2.t;
  const CHUNK = 2359296;   // raw bytes per chunk: 3 MiB once in base64
  const clean = s => String(s || '').replace(/[\u200e\u200f\u202a-\u202e\u2066-\u2069]/g, '').trim();
  const esc = s => String(s).replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
  const pause = () => new Promise(r => setTimeout(r, 0));

  function chatName() {
    const h = document.querySelector('#main header');
    const s = h && (h.querySelector('span[dir="auto"][title]') || h.querySelector('span[title]') || h.querySelector('span[dir="auto"]'));
    return s ? clean(s.getAttribute('title') || s.textContent) : '';
  }

  // The conversation's messages now in the page, oldest first: side, sender, time, text, whether it holds media.
  function messages() {
    const list = [];
    for (const row of document.querySelectorAll('#main [data-id]')) {
      if (row.parentElement && row.parentElement.closest('#main [data-id]')) continue;
      const meta = row.querySelector('[data-pre-plain-text]');
      const m = /^\[([^\]]*)\]\s*(.*?):\s*$/.exec(meta ? meta.getAttribute('data-pre-plain-text') : '');
      const el = row.querySelector('.copyable-text .selectable-text') || row.querySelector('.selectable-text');
      const text = el ? el.innerText.trim() : '';
      const media = !!row.querySelector('img:not(.emoji):not([data-plain-text]), video, audio');
      if (!text && !media) continue;
      const time = m ? m[1] : ((row.innerText || '').match(/\d{1,2}:\d{2}(\s?[AaPp][Mm])?/g) || ['']).pop();
      const out = (row.getAttribute('data-id') || '').startsWith('true_') || !!row.querySelector('.message-out');
      list.push({ out, sender: m ? m[2] : '', time, text, media, el });
    }
    return list;
  }

  function failed(r) {
    if (!r || r.cancelled) return;
    E2.toast(r.error === 'licence' ? t('This needs an active Veil E2 licence.', 'هذه الميزة تحتاج إلى ترخيص Veil E2 فعّال.')
      : r.error === 'translator-missing' ? t('The translation files are not installed beside Veil E2.', 'ملفات الترجمة غير مثبتة بجانب Veil E2.')
      : r.error === 'busy' ? t('A PDF is already being made.', 'يجري إنشاء ملف PDF بالفعل.')
      : t("That didn't work", 'لم ينجح ذلك') + ' (' + (r.error || '?') + ')');
  }

  function saved(text, path) {
    E2.toast(text, t('Open folder', 'فتح المجلد'), () => E2.send('e2-open-folder', { path }));
  }

  // A self-contained document of the conversation: inline styles only, right to left for Arabic.
  async function pdf() {
    const list = messages();
    if (!list.length) { E2.toast(t('No messages on screen.', 'لا توجد رسائل على الشاشة.')); return; }
    const ar = window.__veilE2Lang === 'ar';
    const name = chatName() || t('Chat', 'محادثة');
    const rows = list.map(m =>
      `<div style="display:flex;justify-content:${m.out ? 'flex-end' : 'flex-start'};margin:4px 0">` +
      `<div dir="auto" style="max-width:75%;padding:6px 10px;border-radius:8px;background:${m.out ? '#d9fdd3' : '#f0f2f5'};` +
      'white-space:pre-wrap;overflow-wrap:anywhere;page-break-inside:avoid">' +
      (!m.out && m.sender ? `<div style="font-weight:600;font-size:9pt;color:#027eb5">${esc(m.sender)}</div>` : '') +
      esc(m.text || (m.media ? t('[media]', '[وسائط]') : '')) +
      `<div style="font-size:8pt;color:#667781;text-align:end">${esc(m.time)}</div></div></div>`).join('\n');
    const html = `<!doctype html><html lang="${ar ? 'ar' : 'en'}" dir="${ar ? 'rtl' : 'ltr'}"><head><meta charset="utf-8">` +
      `<title>${esc(name)}</title></head><body style="font-family:'Montserrat Arabic', sans-serif;margin:0;padding:12px;` +
      `color:#111b21;background:#fff;font-size:11pt"><h1 style="font-size:16pt;margin:0 0 2px">${esc(name)}</h1>` +
      `<div style="color:#667781;font-size:9pt;margin-bottom:12px">${esc(new Date().toLocaleString(ar ? 'ar' : 'en'))}</div>\n` +
      rows + '\n</body></html>';
    const r = await E2.post('e2-pdf', { html, fileName: name + '.pdf' });
    if (r.ok) saved(t('The chat was saved as a PDF.', 'تم حفظ المحادثة بصيغة PDF.'), r.path); else failed(r);
  }

  const ext = mime => ({ 'image/jpeg': 'jpg', 'image/png': 'png', 'image/webp': 'webp', 'image/gif': 'gif', 'video/mp4': 'mp4',
    'video/webm': 'webm', 'video/3gpp': '3gp' })[mime] || (mime.split('/')[1] || 'bin').replace(/[^a-z0-9]/gi, '').slice(0, 8) || 'bin';

  const base64 = blob => new Promise((resolve, reject) => {
    const reader = new FileReader();
    reader.onload = () => resolve(String(reader.result).split(',')[1] || '');
    reader.onerror = () => reject(reader.error);
    reader.readAsDataURL(blob);
  });

  // The conversation's photos and videos, each fetched as a blob and sent in order, in chunks of the job's id.
  async function media() {
    const urls = [];
    for (const el of document.querySelectorAll('#main [data-id] img:not(.emoji):not([data-plain-text]), #main [data-id] video, #main [data-id] video source')) {
      const src = el.currentSrc || el.src || '';
      if (!/^(blob:|https:)/.test(src) || urls.includes(src)) continue;
      if (el.tagName === 'IMG' && el.naturalWidth && el.naturalWidth < 64) continue;   // avatars and icons
      urls.push(src);
    }
    if (!urls.length) { E2.toast(t('No photos or videos on screen.', 'لا توجد صور أو فيديوهات على الشاشة.')); return; }
    const begin = await E2.post('e2-media-begin', { chat: chatName() });
    if (!begin.ok) { failed(begin); return; }
    const id = begin.id;
    let error = null;
    for (let i = 0; i < urls.length && !error; i++) {
      E2.toast(t(`Saving ${i + 1} of ${urls.length}…`, `جارٍ حفظ ${i + 1} من ${urls.length}…`));
      let blob;
      try { blob = await (await fetch(urls[i])).blob(); } catch (_) { continue; }
      const mime = blob.type || 'application/octet-stream';
      const name = 'media-' + String(i + 1).padStart(3, '0') + '.' + ext(mime);
      for (let seq = 0, at = 0; !error; seq++, at += CHUNK) {
        const last = at + CHUNK >= blob.size;
        // Only a failed chunk is answered; the reply settles the latest waiter for this id.
        E2.post('e2-media-chunk', { id, name, mime, seq, last, data: await base64(blob.slice(at, at + CHUNK)) })
          .then(r => { if (!r.ok && !error) error = r; });
        await pause();
        if (last) break;
      }
    }
    const end = await E2.post('e2-media-end', { id });
    if (error) failed(error);
    else if (end.ok) saved(t(`Saved ${end.files} files.`, `تم حفظ ${end.files} ملفات.`), end.folder);
    else failed(end);
  }

  function slot(el) {
    let s = el.nextElementSibling;
    if (!s || !s.classList.contains('veil-e2-tr')) {
      s = document.createElement('div');
      s.className = 'veil-e2-tr';
      s.dir = 'auto';
      el.after(s);
    }
    return s;
  }

  // The messages' texts to the app's translator; each answer is shown under its message as it comes.
  async function translate() {
    const items = messages().filter(m => m.text && m.el).slice(-500);
    if (!items.length) { E2.toast(t('No messages on screen.', 'لا توجد رسائل على الشاشة.')); return; }
    for (const m of items) slot(m.el).textContent = '…';
    const to = window.__veilE2Lang === 'ar' ? 'ar' : 'en';
    const r = await E2.post('e2-translate', { texts: items.map(m => m.text), to }, p => {
      const m = items[p.index];
      if (m && typeof p.text === 'string') slot(m.el).textContent = p.text;
    });
    if (r.ok && Array.isArray(r.texts)) { r.texts.forEach((text, i) => { if (items[i]) slot(items[i].el).textContent = text; }); return; }
    for (const m of items) { const s = slot(m.el); if (s.textContent === '…') s.remove(); }
    failed(r);
  }

  function toolbar() {
    const header = document.querySelector('#main header');
    if (!header || header.querySelector('.veil-e2-bar')) return;
    const bar = document.createElement('span');
    bar.className = 'veil-bar veil-e2-bar';
    for (const [en, arText, run] of [['PDF', 'PDF', pdf], ['Media', 'الوسائط', media], ['Translate', 'ترجمة', translate]]) {
      const b = document.createElement('button');
      b.type = 'button';
      b.className = 'veil-btn';
      b.textContent = t(en, arText);
      b.addEventListener('click', async e => {
        e.stopPropagation();
        if (b.disabled) return;
        b.disabled = true;
        try { await run(); } catch (_) { E2.toast(t("That didn't work.", 'لم ينجح ذلك.')); } finally { b.disabled = false; }
      });
      bar.appendChild(b);
    }
    header.appendChild(bar);
  }

  setInterval(toolbar, 1000);
})();
