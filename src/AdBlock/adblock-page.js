// Bothy ad blocker, page side: element hiding, procedural hiding and scriptlets.
// Asks the host object adBridge: Page(url) -> {off} or {css, procedural, scriptlets, generic};
// Generic(url, keysJson) -> CSS for the page's own classes and ids.
(() => {
  if (window.__ptAd || !/^https?:/.test(location.href)) return;
  window.__ptAd = true;
  const wv = window.chrome && chrome.webview;
  if (!wv || !wv.hostObjects) return;

  // Scriptlets must run before the page's scripts, so the rules are fetched synchronously
  let json;
  try { json = wv.hostObjects.sync.adBridge.Page(location.href); }
  catch (e) { wv.hostObjects.adBridge.Page(location.href).then(start, () => {}); return; }
  start(json);

  function start(json) {
    let r;
    try { r = JSON.parse(json); } catch (e) { return; }
    if (!r || r.off) return;
    for (const s of r.scriptlets || []) { try { scriptlet(s[0], s.slice(1)); } catch (e) {} }
    addStyle(r.css);
    const procs = (r.procedural || []).map(parse).filter(Boolean);
    let queued = false, seen = new Set();
    const run = () => {
      queued = false;
      for (const p of procs) { try { apply(p); } catch (e) {} }
      if (!r.generic) generic();
    };
    const soon = () => { if (!queued) { queued = true; setTimeout(run, 300); } };
    function generic() {
      const keys = [];
      for (const el of document.querySelectorAll('[id],[class]')) {
        if (el.id && !seen.has('#' + el.id)) { seen.add('#' + el.id); keys.push('#' + el.id); }
        for (const c of el.classList) if (!seen.has('.' + c)) { seen.add('.' + c); keys.push('.' + c); }
      }
      if (keys.length) wv.hostObjects.adBridge.Generic(location.href, JSON.stringify(keys)).then(addStyle, () => {});
    }
    const watch = () => {
      run();
      new MutationObserver(soon).observe(document.documentElement, { childList: true, subtree: true, attributes: true, attributeFilter: ['class', 'id'] });
    };
    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', watch, { once: true }); else watch();
  }

  function addStyle(css) {
    if (!css) return;
    const el = document.createElement('style');
    el.textContent = css;
    (document.head || document.documentElement).appendChild(el);
  }

  // ---- procedural rules: base selector then a chain of operators
  const OPS = ['has-text', '-abp-contains', 'contains', 'upward', 'nth-ancestor', 'remove', 'style', 'remove-attr',
    'remove-class', 'min-text-length', 'matches-path', 'matches-css', 'matches-css-before', 'matches-css-after',
    'xpath', 'if', 'if-not', '-abp-has', 'watch-attr', 'matches-attr'];
  function parse(sel) {
    const ops = []; let base = null, last = 0, depth = 0, quote = '';
    for (let i = 0; i < sel.length; i++) {
      const c = sel[i];
      if (quote) { if (c === quote && sel[i - 1] !== '\\') quote = ''; continue; }
      if (c === '"' || c === "'") { quote = c; continue; }
      if (c === '(' || c === '[') depth++;
      else if (c === ')' || c === ']') depth--;
      else if (c === ':' && depth === 0) {
        const m = /^:([-a-z]+)\(/.exec(sel.slice(i));
        if (!m || !OPS.includes(m[1])) continue;
        let j = i + m[0].length, d = 1;
        for (; j < sel.length && d > 0; j++) { if (sel[j] === '(') d++; else if (sel[j] === ')') d--; }
        const between = sel.slice(last, i);
        if (base === null) base = between.trim(); else if (between.trim()) ops.push(['spath', between]);
        ops.push([m[1], sel.slice(i + m[0].length, j - 1)]);
        last = i = j; i--;
      }
    }
    if (base === null) return null;
    if (sel.slice(last).trim()) ops.push(['spath', sel.slice(last)]);
    return { base, ops };
  }
  function textTest(arg) {
    const m = /^\/(.*)\/([imsu]*)$/.exec(arg);
    if (m) { const re = new RegExp(m[1], m[2]); return s => re.test(s); }
    return s => s.includes(arg);
  }
  function apply(p) {
    let els = p.base ? [...document.querySelectorAll(p.base)] : [document.documentElement];
    let action = null;
    for (const [op, arg] of p.ops) {
      if (!els.length) return;
      switch (op) {
        case 'has-text': case '-abp-contains': case 'contains': { const t = textTest(arg); els = els.filter(e => t(e.textContent)); break; }
        case 'min-text-length': els = els.filter(e => e.textContent.length >= +arg); break;
        case 'upward': case 'nth-ancestor':
          els = els.map(e => {
            if (/^\d+$/.test(arg)) { for (let n = +arg; e && n > 0; n--) e = e.parentElement; return e; }
            return e.parentElement && e.parentElement.closest(arg);
          }).filter(Boolean); break;
        case 'if': case '-abp-has': els = els.filter(e => { try { return !!e.querySelector(':scope ' + arg); } catch (x) { return false; } }); break;
        case 'if-not': els = els.filter(e => { try { return !e.querySelector(':scope ' + arg); } catch (x) { return false; } }); break;
        case 'matches-path': { const t = textTest(arg); if (!t(location.pathname + location.search)) return; break; }
        case 'matches-css': case 'matches-css-before': case 'matches-css-after': {
          const k = arg.indexOf(':'), prop = arg.slice(0, k).trim(), t = textTest(arg.slice(k + 1).trim());
          const pseudo = op.endsWith('before') ? '::before' : op.endsWith('after') ? '::after' : null;
          els = els.filter(e => t(getComputedStyle(e, pseudo).getPropertyValue(prop))); break;
        }
        case 'matches-attr': {
          const [n, v] = arg.split('=').map(s => s.trim().replace(/^"|"$/g, ''));
          const tn = textTest(n), tv = v === undefined ? null : textTest(v);
          els = els.filter(e => [...e.attributes].some(a => tn(a.name) && (!tv || tv(a.value)))); break;
        }
        case 'xpath': {
          const out = [];
          for (const e of els) {
            const x = document.evaluate(arg, e, null, XPathResult.ORDERED_NODE_SNAPSHOT_TYPE, null);
            for (let i = 0; i < x.snapshotLength; i++) if (x.snapshotItem(i).nodeType === 1) out.push(x.snapshotItem(i));
          }
          els = out; break;
        }
        case 'spath': els = els.flatMap(e => [...e.querySelectorAll(':scope' + arg)]); break;
        case 'watch-attr': break;
        default: action = [op, arg];
      }
    }
    for (const e of new Set(els)) {
      if (!action) e.style.setProperty('display', 'none', 'important');
      else if (action[0] === 'remove') e.remove();
      else if (action[0] === 'style') e.style.cssText += ';' + action[1];
      else if (action[0] === 'remove-attr') action[1].split('|').forEach(a => e.removeAttribute(a.trim()));
      else if (action[0] === 'remove-class') action[1].split('|').forEach(c => e.classList.remove(c.trim()));
    }
  }

  // ---- scriptlets (uBO names and their short forms)
  function needle(n) {
    if (!n) return () => true;
    const not = n.startsWith('!'); if (not) n = n.slice(1);
    const t = textTest(n);
    return s => t(String(s)) !== not;
  }
  function value(v) {
    const known = { 'undefined': undefined, 'false': false, 'true': true, 'null': null, "''": '', '': '',
      'noopFunc': function () {}, 'trueFunc': () => true, 'falseFunc': () => false, 'emptyObj': {}, 'emptyArr': [],
      'emptyStr': '', 'yes': 'yes', 'no': 'no', '-1': -1, 'NaN': NaN, 'Infinity': Infinity };
    if (v in known) return known[v];
    if (/^\d+$/.test(v) && +v <= 32767) return +v;
    return undefined;
  }
  // Follows a.b.c, waiting for objects that don't exist yet
  function onProp(chain, define, owner = window) {
    const dot = chain.indexOf('.');
    if (dot < 0) { try { define(owner, chain); } catch (e) {} return; }
    const head = chain.slice(0, dot), rest = chain.slice(dot + 1);
    const v = owner[head];
    if (v instanceof Object) { onProp(rest, define, v); return; }
    let held = v;
    try {
      Object.defineProperty(owner, head, { configurable: true, get: () => held,
        set: nv => { held = nv; if (nv instanceof Object) onProp(rest, define, nv); } });
    } catch (e) {}
  }
  const abort = () => { throw new ReferenceError('blocked'); };
  function wrapTimer(name, match, delay, boost) {
    const orig = window[name];
    window[name] = new Proxy(orig, { apply(f, self, args) {
      const [fn, ms] = args;
      if (boost === undefined) {
        if (match(fn) && (delay === '' || String(ms) === delay)) return orig.call(window, function () {}, ms);
      } else if (match(fn) && (delay === '' || String(ms) === delay)) args[1] = ms * boost;
      return Reflect.apply(f, self, args);
    } });
  }
  function onReady(fn) { const go = () => { fn(); new MutationObserver(fn).observe(document.documentElement, { childList: true, subtree: true }); };
    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', go, { once: true }); else go(); }
  function scriptlet(name, a) {
    switch (name) {
      case 'set-constant': case 'set': {
        const v = value(a[1] || '');
        if (v === undefined && !['undefined', ''].includes(a[1] || '')) return;
        onProp(a[0], (o, k) => Object.defineProperty(o, k, { configurable: false, get: () => v, set: () => {} }));
        break;
      }
      case 'abort-on-property-read': case 'aopr':
        onProp(a[0], (o, k) => Object.defineProperty(o, k, { configurable: false, get: abort, set: () => {} })); break;
      case 'abort-on-property-write': case 'aopw':
        onProp(a[0], (o, k) => Object.defineProperty(o, k, { configurable: false, get: () => undefined, set: abort })); break;
      case 'abort-current-script': case 'acs': case 'abort-current-inline-script': case 'acis': {
        const m = needle(a[1] || '');
        onProp(a[0], (o, k) => {
          let held = o[k];
          const check = () => { const s = document.currentScript; if (s && m(s.src || s.textContent)) abort(); };
          Object.defineProperty(o, k, { configurable: true, get: () => { check(); return held; }, set: v => { check(); held = v; } });
        });
        break;
      }
      case 'no-setTimeout-if': case 'nostif': case 'prevent-setTimeout': case 'setTimeout-defuser':
        wrapTimer('setTimeout', needle(a[0] || ''), a[1] || ''); break;
      case 'no-setInterval-if': case 'nosiif': case 'prevent-setInterval': case 'setInterval-defuser':
        wrapTimer('setInterval', needle(a[0] || ''), a[1] || ''); break;
      case 'adjust-setTimeout': case 'nano-setTimeout-booster': case 'nano-stb':
        wrapTimer('setTimeout', needle(a[0] || ''), a[1] || '', a[2] ? +a[2] : 0.05); break;
      case 'adjust-setInterval': case 'nano-setInterval-booster': case 'nano-sib':
        wrapTimer('setInterval', needle(a[0] || ''), a[1] || '', a[2] ? +a[2] : 0.05); break;
      case 'addEventListener-defuser': case 'aeld': case 'prevent-addEventListener': {
        const mt = needle(a[0] || ''), mf = needle(a[1] || '');
        const orig = EventTarget.prototype.addEventListener;
        EventTarget.prototype.addEventListener = function (type, fn, ...rest) {
          if (mt(type) && mf(fn)) return;
          return orig.call(this, type, fn, ...rest);
        };
        break;
      }
      case 'json-prune': {
        const paths = (a[0] || '').split(/ +/).filter(Boolean), need = (a[1] || '').split(/ +/).filter(Boolean);
        const get = (o, p) => p.split('.').reduce((x, k) => x == null ? x : x[k], o);
        const prune = o => {
          if (!(o instanceof Object) || need.some(p => get(o, p) === undefined)) return o;
          for (const p of paths) { const i = p.lastIndexOf('.'); const par = i < 0 ? o : get(o, p.slice(0, i)); if (par instanceof Object) delete par[p.slice(i + 1)]; }
          return o;
        };
        const parse = JSON.parse; JSON.parse = function (...args) { return prune(parse.apply(this, args)); };
        const rj = Response.prototype.json; Response.prototype.json = function () { return rj.call(this).then(prune); };
        break;
      }
      case 'remove-attr': case 'ra':
        onReady(() => { for (const e of document.querySelectorAll(a[1] || (a[0] || '').split('|').map(x => `[${x.trim()}]`).join(','))) (a[0] || '').split('|').forEach(x => e.removeAttribute(x.trim())); }); break;
      case 'remove-class': case 'rc':
        onReady(() => { for (const e of document.querySelectorAll(a[1] || (a[0] || '').split('|').map(x => '.' + x.trim()).join(','))) (a[0] || '').split('|').forEach(x => e.classList.remove(x.trim())); }); break;
      case 'no-fetch-if': case 'prevent-fetch': {
        const m = needle(a[0] || ''), orig = window.fetch;
        window.fetch = function (res, ...rest) {
          const url = typeof res === 'string' ? res : res && res.url;
          return m(url) ? Promise.resolve(new Response('')) : orig.call(this, res, ...rest);
        };
        break;
      }
      case 'no-xhr-if': case 'prevent-xhr': {
        const m = needle(a[0] || ''), open = XMLHttpRequest.prototype.open, send = XMLHttpRequest.prototype.send;
        XMLHttpRequest.prototype.open = function (method, url, ...rest) { this.__ptNo = m(url); return open.call(this, method, url, ...rest); };
        XMLHttpRequest.prototype.send = function (...args) {
          if (!this.__ptNo) return send.apply(this, args);
          Object.defineProperties(this, { readyState: { value: 4 }, status: { value: 200 }, responseText: { value: '' }, response: { value: '' } });
          setTimeout(() => { this.dispatchEvent(new Event('readystatechange')); this.dispatchEvent(new Event('load')); this.dispatchEvent(new Event('loadend')); }, 1);
        };
        break;
      }
      case 'no-window-open-if': case 'nowoif': case 'prevent-window-open': {
        const m = needle(a[0] || ''), orig = window.open;
        window.open = function (url, ...rest) { return m(url) ? null : orig.call(window, url, ...rest); };
        break;
      }
      case 'noeval': window.eval = new Proxy(window.eval, { apply: () => undefined }); break;
      case 'noeval-if': case 'prevent-eval-if': {
        const m = needle(a[0] || '');
        window.eval = new Proxy(window.eval, { apply: (f, self, args) => m(args[0]) ? undefined : Reflect.apply(f, self, args) });
        break;
      }
      case 'window.name-defuser': if (window === window.top) window.name = ''; break;
    }
  }
})();
