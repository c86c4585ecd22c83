// Bothy page translation, page side. Says the page's language ({t:"tr-lang"}), and while translating sends
// the page's text in batches ({t:"tr-batch"}) and swaps the answers in; the original comes back on request.
(() => {
  if (window.__ptTr || window.top !== window || !/^https:/.test(location.href) || location.origin === "https://start.cyvavo") return;
  const wv = window.chrome && chrome.webview;
  if (!wv) return;
  const SKIP = new Set(["SCRIPT", "STYLE", "NOSCRIPT", "CODE", "PRE", "TEXTAREA", "KBD", "SAMP", "VAR", "svg", "math", "TEMPLATE"]);
  const BATCH = 40, BATCH_CHARS = 4000, IN_FLIGHT = 2;
  let on = null;                  // {from, to} while translating
  const original = new Map();     // text node -> its own words
  const waiting = new Map();      // batch id -> its text nodes
  let queue = [], seq = 0, observer = null;

  function pageLang() {
    let l = document.documentElement.lang || (document.querySelector('meta[http-equiv="content-language" i]') || {}).content || "";
    l = l.split(",")[0].trim().replace("_", "-");
    if (!l) return "";
    const [p, rest] = [l.split("-")[0].toLowerCase(), l.toLowerCase()];
    if (p === "zh") return /hant|tw|hk|mo/.test(rest) ? "zh-Hant" : "zh-Hans";
    if (p === "no") return "nb";
    return p;
  }

  function wanted(node) {
    if (original.has(node) || !/\p{L}/u.test(node.nodeValue)) return false;
    for (let e = node.parentElement; e; e = e.parentElement) {
      if (SKIP.has(e.tagName) || e.isContentEditable || e.getAttribute("translate") === "no" || e.classList.contains("notranslate")) return false;
    }
    return true;
  }

  function collect(root) {
    const w = document.createTreeWalker(root, NodeFilter.SHOW_TEXT);
    for (let n = w.nextNode(); n; n = w.nextNode()) if (wanted(n)) { original.set(n, n.nodeValue); queue.push(n); }
    pump();
  }

  function pump() {
    while (on && queue.length && waiting.size < IN_FLIGHT) {
      const nodes = [];
      let chars = 0;
      while (queue.length && nodes.length < BATCH && chars < BATCH_CHARS) {
        const n = queue.shift();
        if (!n.isConnected) continue;
        nodes.push(n); chars += n.nodeValue.length;
      }
      if (!nodes.length) continue;
      const id = ++seq;
      waiting.set(id, nodes);
      wv.postMessage({ t: "tr-batch", id, from: on.from, to: on.to, items: nodes.map(n => original.get(n).trim()) });
    }
  }

  // The answers keep the node's own spaces at either end
  window.__ptTrApply = (id, strings) => {
    const nodes = waiting.get(id);
    waiting.delete(id);
    if (!nodes || !on) return;
    nodes.forEach((n, i) => {
      const s = strings[i], o = original.get(n);
      if (typeof s !== "string" || o === undefined) return;
      n.nodeValue = o.match(/^\s*/)[0] + s + o.match(/\s*$/)[0];
    });
    pump();
  };

  window.__ptTrFailed = id => { waiting.delete(id); pump(); };

  window.__ptTrStart = (from, to) => {
    on = { from, to };
    collect(document.body || document.documentElement);
    if (!observer) {
      observer = new MutationObserver(list => {
        if (!on) return;
        for (const m of list) for (const n of m.addedNodes) {
          if (n.nodeType === Node.TEXT_NODE) { if (wanted(n)) { original.set(n, n.nodeValue); queue.push(n); } }
          else if (n.nodeType === Node.ELEMENT_NODE) collect(n);
        }
        pump();
      });
    }
    observer.observe(document.documentElement, { childList: true, subtree: true });
  };

  window.__ptTrRestore = () => {
    on = null;
    if (observer) observer.disconnect();
    for (const [n, o] of original) if (n.isConnected) n.nodeValue = o;
    original.clear(); waiting.clear(); queue = [];
  };
  window.__ptTr = true;

  const tell = () => wv.postMessage({ t: "tr-lang", lang: pageLang() });
  if (document.readyState === "loading") document.addEventListener("DOMContentLoaded", tell, { once: true }); else tell();
})();
