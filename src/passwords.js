// Bothy's password helper, added to every page (MainWindow.Vault.cs PasswordScript).
// Logins: tells the browser a login form is here (pw-form), what was signed in with (pw-submit),
// and fills a saved login when asked (__ptFill). Sign-ups: offers a new password on a
// new-password field (pw-newfocus, __ptGenShow, pw-generated, pw-genrules).
(() => {
  const wv = window.chrome && window.chrome.webview;
  if (!wv || window.__ptPasswords) return;   // frames without the bridge can't talk to Bothy
  window.__ptPasswords = true;
  const own = location.origin === 'https://start.cyvavo';   // the browser's own pages get none of this
  const post = m => { try { wv.postMessage(m); } catch (e) { } };

  const visible = el => !!(el && (el.offsetWidth || el.offsetHeight || el.getClientRects().length));
  const pwFields = root => [...(root || document).querySelectorAll('input[type=password]')].filter(visible);
  const scope = el => (el && el.form) || document;
  const isNew = el => {
    const ac = (el.getAttribute('autocomplete') || '').toLowerCase();
    if (ac.includes('new-password')) return true;
    if (ac.includes('current-password')) return false;
    const name = (el.name || '') + ' ' + (el.id || '');
    if (/current|old/i.test(name)) return false;
    if (/new|confirm|repeat|again|verify|create|register|signup/i.test(name)) return true;
    return pwFields(scope(el)).length >= 2;   // two password boxes together: choose and confirm
  };

  // The username for a password box: marked as such, else the last visible text box before it.
  const userFor = pw => {
    const boxes = [...scope(pw).querySelectorAll('input')].filter(visible);
    const marked = boxes.find(b => /username|email/i.test(b.getAttribute('autocomplete') || ''));
    if (marked) return marked;
    let found = null;
    for (const b of boxes) {
      if (b === pw) break;
      if (['text', 'email', 'tel', ''].includes((b.getAttribute('type') || '').toLowerCase())) found = b;
    }
    return found;
  };

  // React and friends keep their own copy of a box's value: set it the way typing does.
  const setValue = (el, v) => {
    const set = Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value').set;
    set.call(el, v);
    el.dispatchEvent(new Event('input', { bubbles: true }));
    el.dispatchEvent(new Event('change', { bubbles: true }));
  };

  // ---- login forms ----

  const told = new WeakSet();   // forms (or lone boxes) already reported
  const look = () => {
    if (own) return;
    const fresh = pwFields().filter(p => !told.has(p.form || p));
    if (!fresh.length) return;
    fresh.forEach(p => told.add(p.form || p));
    post({ t: 'pw-form', hasNew: fresh.some(isNew) });
  };

  let last = '', lastAt = 0;
  const sent = root => {
    if (own) return;
    const boxes = pwFields(root).filter(p => p.value);
    if (!boxes.length) return;
    // A new password is what to remember (sign-up, change); otherwise the one typed.
    const pw = boxes.find(isNew) || boxes[boxes.length - 1];
    const u = userFor(boxes[0]);
    const key = (u ? u.value : '') + '\n' + pw.value;
    if (key === last && Date.now() - lastAt < 3000) return;   // the click and the submit of one sign-in
    last = key; lastAt = Date.now();
    post({ t: 'pw-submit', u: u ? u.value.trim() : '', p: pw.value });
  };

  document.addEventListener('submit', e => sent(e.target), true);
  document.addEventListener('click', e => {
    const b = e.target.closest && e.target.closest('button, input[type=submit], input[type=image], [role=button]');
    if (b) sent(b.form || b.closest('form') || document);   // sites that sign in by script, with no submit
  }, true);
  document.addEventListener('keydown', e => {
    if (e.key === 'Enter' && e.target.tagName === 'INPUT') sent(e.target.form || document);
  }, true);

  window.__ptFill = (user, pass) => {
    const pw = pwFields().find(p => !isNew(p));
    const u = pw ? userFor(pw) : document.querySelector('input[autocomplete~=username]');
    if (u && user) setValue(u, user);
    if (pw) setValue(pw, pass);
  };

  // ---- new passwords ----

  let field = null;   // the box the generator is for: last focused, or right-clicked
  document.addEventListener('focusin', e => {
    const el = e.target;
    if (own || !(el instanceof HTMLInputElement)) return;
    field = el;
    if (el.type === 'password' && isNew(el) && !el.value) post({ t: 'pw-newfocus' });   // not again once filled
  }, true);
  document.addEventListener('contextmenu', e => {
    if (e.target instanceof HTMLInputElement || e.target instanceof HTMLTextAreaElement) field = e.target;
  }, true);

  let host = null;
  const close = () => { if (host) host.remove(); host = null; };
  document.addEventListener('keydown', e => { if (e.key === 'Escape') close(); }, true);
  document.addEventListener('mousedown', e => { if (host && !host.contains(e.target)) close(); }, true);

  window.__ptGenShow = (random, memorable) => {
    if (own) return;
    const el = field && field.isConnected ? field : document.activeElement;
    if (!el || !('value' in el)) return;
    close();
    host = document.createElement('div');
    const r = el.getBoundingClientRect();
    host.style.cssText = `position:fixed;z-index:2147483647;left:${Math.max(4, r.left)}px;top:${r.bottom + 4}px`;
    const root = host.attachShadow({ mode: 'closed' });   // the page's styles can't reach it
    root.innerHTML = `<style>
      .b{font:13px Segoe UI,sans-serif;background:#fff;color:#1F2A44;border:1px solid #C9CFDC;border-radius:8px;
         box-shadow:0 4px 16px rgba(0,0,0,.18);padding:8px;min-width:260px}
      .h{font-weight:600;margin:0 0 6px}
      button{display:block;width:100%;text-align:left;border:0;background:#F3F5F9;border-radius:6px;padding:6px 8px;
         margin:0 0 4px;cursor:pointer;font:13px Consolas,monospace;color:#1F2A44}
      button:hover{background:#D5DCE8}
      small{color:#5D6577;font-family:Segoe UI,sans-serif}
      a{color:#2B5BB8;cursor:pointer;font-size:12px}</style>
      <div class="b"><p class="h">Use a strong password?</p>
      <button data-p="1"></button><button data-p="2"></button>
      <a>This site has password rules…</a></div>`;
    const [strong, easy] = root.querySelectorAll('button');
    strong.textContent = random; strong.append(document.createElement('br'), Object.assign(document.createElement('small'), { textContent: 'Random: strongest' }));
    easy.textContent = memorable; easy.append(document.createElement('br'), Object.assign(document.createElement('small'), { textContent: 'Words: easier to type' }));
    const use = p => {
      // The chosen box, and the other new (choose/confirm) boxes of its form, never the current password.
      const boxes = el.type === 'password' ? pwFields(scope(el)).filter(b => b === el || isNew(b)) : [el];
      boxes.forEach(b => setValue(b, p));
      close();
      post({ t: 'pw-generated', p });
    };
    strong.onclick = () => use(random);
    easy.onclick = () => use(memorable);
    root.querySelector('a').onclick = () => { close(); post({ t: 'pw-genrules' }); };
    document.documentElement.appendChild(host);
  };

  // Forms that appear later (pages that draw their sign-in box by script).
  const start = () => {
    look();
    new MutationObserver(() => { clearTimeout(start.t); start.t = setTimeout(look, 300); })
      .observe(document.documentElement, { childList: true, subtree: true });
  };
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', start); else start();
})();
