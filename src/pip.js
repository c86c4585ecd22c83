// Bothy: picture-in-picture for page videos (PipScript). Tells the browser when a video
// goes in or out of PiP, and shows a "⧉ Pop out" button over a video the mouse is on.
(() => {
  if (window.__ptPip) return;
  window.__ptPip = true;
  const post = on => { try { window.chrome.webview.postMessage({ t: 'pt-pip', on }); } catch (e) {} };
  // Only the top page talks to the browser, so a video in PiP inside a frame goes unreported.
  if (window.top === window) {
    document.addEventListener('enterpictureinpicture', () => post(true), true);
    document.addEventListener('leavepictureinpicture', () => post(false), true);
  }
  if (!document.pictureInPictureEnabled) return;

  let btn = null, over = null, hideTimer = 0;
  const place = () => {
    if (!btn || !over) return;
    const r = over.getBoundingClientRect();
    btn.style.top = (r.top + 8) + 'px';
    btn.style.left = (r.right - btn.offsetWidth - 8) + 'px';
  };
  const show = v => {
    if (!btn) {
      btn = document.createElement('button');
      btn.textContent = '⧉ Pop out';
      btn.title = 'Pop this video out into a floating window (Ctrl+Shift+P)';
      btn.style.cssText = 'position:fixed;z-index:2147483647;padding:4px 10px;border:0;border-radius:6px;' +
        'background:rgba(31,42,68,.85);color:#fff;font:600 13px Segoe UI,sans-serif;cursor:pointer;display:none';
      btn.addEventListener('mouseenter', () => clearTimeout(hideTimer));
      btn.addEventListener('mouseleave', () => hide());
      btn.addEventListener('click', async e => {
        e.preventDefault(); e.stopPropagation();
        const v = over;
        btn.style.display = 'none';
        if (!v) return;
        try {
          if (document.pictureInPictureElement === v) await document.exitPictureInPicture();
          else { v.disablePictureInPicture = false; v.removeAttribute('disablepictureinpicture'); await v.requestPictureInPicture(); }
        } catch (err) {}
      }, true);
      (document.body || document.documentElement).appendChild(btn);
    }
    clearTimeout(hideTimer);
    over = v;
    btn.style.display = 'block';
    place();
  };
  const hide = () => { clearTimeout(hideTimer); hideTimer = setTimeout(() => { if (btn) btn.style.display = 'none'; }, 600); };
  document.addEventListener('mouseover', e => {
    const v = e.target && e.target.closest ? e.target.closest('video') : null;
    if (v && v.clientWidth >= 200 && v.clientHeight >= 120) show(v);
    else if (e.target !== btn) hide();
  }, true);
  window.addEventListener('scroll', place, true);
})();
