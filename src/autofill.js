// Bothy autofill: finds address and card forms, offers saved details under a box, fills them in when
// asked, and offers to save details typed into a form. Talks to the browser with af-* messages.
(() => {
  if (window.__ptAf || !window.chrome || !chrome.webview) return;
  window.__ptAf = true;
  const post = m => { try { chrome.webview.postMessage(m); } catch (e) { } };

  // autocomplete tokens (https://html.spec.whatwg.org/#autofill) -> our field names
  const AC = {
    'name': 'name', 'given-name': 'given', 'family-name': 'family', 'organization': 'org', 'email': 'email',
    'tel': 'tel', 'tel-national': 'tel', 'address-line1': 'line1', 'street-address': 'street', 'address-line2': 'line2',
    'address-level2': 'town', 'address-level1': 'county', 'postal-code': 'postcode', 'country': 'country',
    'country-name': 'country', 'cc-number': 'ccnum', 'cc-name': 'ccname', 'cc-exp': 'ccexp',
    'cc-exp-month': 'ccmonth', 'cc-exp-year': 'ccyear', 'cc-csc': 'csc'
  };
  // Otherwise the box's name, id, placeholder and label say what it is. Order matters: the first match wins.
  const RULES = [
    [/cvv|cvc|csc|security.?code|card.?verif/, 'csc'],
    [/card.?num|cc.?num|cardnumber|ccnumber|credit.?card|debit.?card/, 'ccnum'],
    [/name.?on.?card|card.?holder|cc.?name|cardname/, 'ccname'],
    [/exp.*(month|mm\b)|cc.?month|card.?month/, 'ccmonth'],
    [/exp.*(year|yy)|cc.?year|card.?year/, 'ccyear'],
    [/expir|exp.?date|cc.?exp|mm.?\/.?yy/, 'ccexp'],
    [/e.?mail/, 'email'],
    [/phone|mobile|\btel\b/, 'tel'],
    [/post.?code|postal|zip/, 'postcode'],
    [/county|state|province|region/, 'county'],
    [/town|city|locality|suburb/, 'town'],
    [/country/, 'country'],
    [/address.?(line)?.?2|addr.?2|flat|apartment|suite/, 'line2'],
    [/address.?(line)?.?1|addr.?1|house|street|address/, 'line1'],
    [/company|organi[sz]ation|business/, 'org'],
    [/first.?name|given|forename|fname/, 'given'],
    [/last.?name|surname|family|lname/, 'family'],
    [/full.?name|your.?name|^name$|\bname\b/, 'name']
  ];
  const CARD = new Set(['ccnum', 'ccname', 'ccexp', 'ccmonth', 'ccyear', 'csc']);
  const SKIP = /user.?name|login|captcha|coupon|promo|voucher/;

  function labelOf(el) {
    let t = el.labels && el.labels.length ? el.labels[0].innerText : '';
    const by = el.getAttribute('aria-labelledby');
    if (!t && by) { const l = document.getElementById(by); if (l) t = l.innerText; }
    return t || '';
  }

  // What a box is for, or null when it is none of ours.
  function fieldOf(el) {
    if (!(el instanceof HTMLInputElement || el instanceof HTMLSelectElement || el instanceof HTMLTextAreaElement)) return null;
    const type = (el.type || '').toLowerCase();
    if (['hidden', 'password', 'file', 'submit', 'button', 'reset', 'image', 'checkbox', 'radio', 'range', 'color', 'search'].includes(type)) return null;
    const tokens = (el.getAttribute('autocomplete') || '').toLowerCase().split(/\s+/);
    for (const t of tokens) if (AC[t]) return AC[t];
    if (type === 'email') return 'email';
    if (type === 'tel') return 'tel';
    const text = [el.name, el.id, el.placeholder, el.getAttribute('aria-label'), labelOf(el)].join(' ').toLowerCase();
    if (SKIP.test(text)) return null;
    for (const [re, f] of RULES) if (re.test(text)) return f;
    return null;
  }

  const visible = el => { const r = el.getBoundingClientRect(); return r.width > 0 || r.height > 0; };
  function fieldsIn(root) {
    const out = [];
    for (const el of root.querySelectorAll('input, select, textarea')) {
      const f = fieldOf(el);
      if (f && !el.disabled && visible(el)) out.push([el, f]);
    }
    return out;
  }

  // ---- what the page asks for: lights the Fill button ----
  let said = '';
  function look() {
    const names = new Set(fieldsIn(document).map(x => x[1]));
    const addressish = ['name', 'given', 'family', 'org', 'email', 'tel', 'line1', 'street', 'line2', 'town', 'county', 'postcode', 'country']
      .filter(f => names.has(f)).length;
    const address = addressish >= 3 || names.has('line1') || names.has('street') || names.has('postcode');
    const card = names.has('ccnum');
    const now = address + ',' + card;
    if (now === said) return;
    said = now;
    post({ t: 'af-form', address, card });
  }
  let lookTimer = 0;
  const lookSoon = () => { clearTimeout(lookTimer); lookTimer = setTimeout(look, 400); };

  // ---- offers under the box the cursor is in ----
  let focused = null, menu = null;
  function hide() { if (menu) { menu.remove(); menu = null; } }

  window.__ptAfShow = (offers, kind) => {
    hide();
    const el = focused;
    if (!el || document.activeElement !== el || !offers || !offers.length) return;
    const r = el.getBoundingClientRect();
    menu = document.createElement('div');
    const root = menu.attachShadow({ mode: 'closed' });
    menu.style.cssText = 'position:fixed;z-index:2147483647;left:' + r.left + 'px;top:' + (r.bottom + 2) + 'px;';
    const box = document.createElement('div');
    box.style.cssText = 'min-width:' + Math.max(240, r.width) + 'px;max-width:420px;background:#fff;color:#1b2233;' +
      'border:1px solid #c5cad6;border-radius:6px;box-shadow:0 4px 14px rgba(0,0,0,.18);font:13px Segoe UI,sans-serif;overflow:hidden';
    for (const o of offers) {
      const row = document.createElement('div');
      row.style.cssText = 'padding:7px 10px;cursor:pointer;border-bottom:1px solid #eef0f4';
      const a = document.createElement('div'); a.textContent = o.label || ''; a.style.fontWeight = '600';
      const b = document.createElement('div'); b.textContent = o.sub || ''; b.style.cssText = 'color:#5b6478;font-size:12px';
      row.append(a, b);
      row.onmouseenter = () => row.style.background = '#eef3ff';
      row.onmouseleave = () => row.style.background = '';
      // mousedown, so the box keeps the cursor for the fill
      row.addEventListener('mousedown', e => { e.preventDefault(); hide(); post({ t: 'af-pick', id: o.id, kind }); });
      box.append(row);
    }
    root.append(box);
    document.documentElement.append(menu);
  };

  document.addEventListener('focusin', e => {
    const el = e.target, f = fieldOf(el);
    if (!f || f === 'csc' || el === focused && menu) return;
    focused = el;
    hide();
    post({ t: 'af-focus', kind: CARD.has(f) ? 'card' : 'address', field: f });
  }, true);
  document.addEventListener('focusout', () => setTimeout(() => { if (menu && document.activeElement !== focused) hide(); }, 150), true);
  document.addEventListener('keydown', e => { if (e.key === 'Escape') hide(); }, true);
  document.addEventListener('input', e => { if (e.target === focused) hide(); }, true);
  window.addEventListener('scroll', hide, true);

  // ---- filling in a saved set of details or a card ----
  function setValue(el, v) {
    if (el instanceof HTMLSelectElement) {
      const want = v.toLowerCase();
      const uk = /^(united kingdom|uk|great britain)$/.test(want);
      const o = [...el.options].find(o => o.value.toLowerCase() === want || o.text.trim().toLowerCase() === want)
        || [...el.options].find(o => uk && /^(gb|uk|united kingdom|great britain)$/i.test(o.value.trim() || o.text.trim()))
        || [...el.options].find(o => want.length > 1 && Number(o.value) === Number(want) && !isNaN(Number(want)));
      if (!o) return false;
      el.value = o.value;
    } else {
      const proto = el instanceof HTMLTextAreaElement ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype;
      Object.getOwnPropertyDescriptor(proto, 'value').set.call(el, v);
    }
    el.dispatchEvent(new Event('input', { bubbles: true }));
    el.dispatchEvent(new Event('change', { bubbles: true }));
    return true;
  }

  function valueFor(f, d, el) {
    const s = x => (x === undefined || x === null) ? '' : String(x);
    if ('Number' in d) {                             // a card
      const mm = s(d.ExpMonth).padStart(2, '0'), yyyy = s(d.ExpYear), yy = yyyy.slice(-2);
      const short = el.maxLength === 2 || el instanceof HTMLSelectElement && [...el.options].some(o => o.value === yy) && ![...el.options].some(o => o.value === yyyy);
      switch (f) {
        case 'ccnum': return s(d.Number);
        case 'ccname': return s(d.NameOnCard);
        case 'ccmonth': return mm;
        case 'ccyear': return short ? yy : yyyy;
        case 'ccexp': return mm + (el.maxLength === 7 ? '/' + yyyy : '/' + yy);
      }
      return '';
    }
    const full = s(d.FullName).trim(), cut = full.lastIndexOf(' ');
    switch (f) {
      case 'name': return full;
      case 'given': return cut > 0 ? full.slice(0, cut) : full;
      case 'family': return cut > 0 ? full.slice(cut + 1) : '';
      case 'org': return s(d.Organisation);
      case 'email': return s(d.Email);
      case 'tel': return s(d.Phone);
      case 'line1': return s(d.Line1);
      case 'line2': return s(d.Line2);
      case 'street': return [s(d.Line1), s(d.Line2)].filter(x => x).join('\n');
      case 'town': return s(d.Town);
      case 'county': return s(d.County);
      case 'postcode': return s(d.Postcode);
      case 'country': return s(d.Country);
    }
    return '';
  }

  // Fills the form the cursor was in (or the page), only the kind of boxes asked for, and never a security code.
  window.__ptAfFill = d => {
    if (!d) return 0;
    const card = 'Number' in d;
    const scope = focused && focused.isConnected && focused.form || document;
    let n = 0;
    for (const [el, f] of fieldsIn(scope)) {
      if (f === 'csc' || CARD.has(f) !== card) continue;
      const v = valueFor(f, d, el);
      if (v && setValue(el, v)) n++;
    }
    return n;
  };

  // ---- offering to save what was typed (never a card) ----
  let sentFor = null;
  function sent(form) {
    if (sentFor === form) return;
    const d = {};
    for (const [el, f] of fieldsIn(form)) {
      if (CARD.has(f) || d[f]) continue;
      const v = el instanceof HTMLSelectElement ? (el.selectedIndex > 0 ? el.options[el.selectedIndex].text : '') : el.value;
      if (v && v.trim()) d[f] = v.trim();
    }
    // an address, or a name with a way to reach them: a login's email alone is not worth asking about
    if (!d.line1 && !d.street && !d.postcode && !((d.email || d.tel) && (d.name || d.given || d.family))) return;
    sentFor = form;
    post({ t: 'af-sent', d });
  }
  document.addEventListener('submit', e => { if (e.target instanceof HTMLFormElement) sent(e.target); }, true);
  // Forms that are sent by script never fire submit: a click on their button counts too.
  document.addEventListener('click', e => {
    const b = e.target instanceof Element && e.target.closest('button, input[type=submit]');
    if (b && b.form && (b.type || '').toLowerCase() === 'submit') sent(b.form);
  }, true);

  const start = () => {
    look();
    new MutationObserver(lookSoon).observe(document.documentElement, { childList: true, subtree: true });
  };
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', start); else start();
})();
