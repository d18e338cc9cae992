// Veil E2's desk in WhatsApp Web's page: a PDF document opened in a chat is announced (pdf-ask), so the app can
// take its download into its own viewer, and a failure WhatsApp reports is passed on (pdf-fail).
(() => {
  'use strict';
  if (window.__veilDesk) return;

  const post = o => { try { window.veilNative.postMessage(JSON.stringify(o)); } catch (_) {} };
  const FAILED = /fail|couldn.t|could not|not available|try again|تعذر|فشل|غير متوفر/i;
  let until = 0, watcher = null;

  function stop() {
    until = 0;
    if (watcher) { watcher.disconnect(); watcher = null; }
  }

  // While a PDF is awaited, an alert from WhatsApp that the download failed ends the wait.
  function watch() {
    stop();
    until = Date.now() + 60000;
    watcher = new MutationObserver(() => {
      if (Date.now() > until) { stop(); return; }
      for (const el of document.querySelectorAll('[role="alert"], [role="status"], [aria-live]')) {
        if (FAILED.test(el.textContent || '')) { stop(); post({ type: 'pdf-fail' }); return; }
      }
    });
    watcher.observe(document.body, { childList: true, subtree: true, characterData: true });
  }

  // A click on a PDF document message: its file name ends in .pdf, or it carries WhatsApp's PDF icon.
  function pdfDocument(target) {
    const row = target.closest && target.closest('#main [data-id]');
    if (!row || (target.closest('.copyable-text') && !target.closest('[role="button"]'))) return false;
    if (row.querySelector('[data-icon*="pdf" i], [title$=".pdf" i]')) return true;
    const button = target.closest('[role="button"]') || row;
    return /\.pdf\b/i.test(button.textContent || '');
  }

  document.addEventListener('click', e => {
    if (e.button === 0 && pdfDocument(e.target)) { post({ type: 'pdf-ask' }); watch(); }
  }, true);

  window.__veilDesk = {
    // WhatsApp's own document viewer, if it opened one, is closed once the app shows the PDF.
    closeDocViewer() {
      stop();
      const close = document.querySelector('[data-icon="x-viewer"], [role="dialog"] [aria-label="Close"], [role="dialog"] [data-icon="x"]');
      // No Escape key instead: in WhatsApp it would close the open chat.
      if (close) (close.closest('[role="button"], button') || close).click();
      return !!close;
    },
    cancelPdf() { stop(); return true; },
  };
})();
