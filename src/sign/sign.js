// The sign page: shows a PDF with pdf.js, lets you type into its form fields, add text and place a signature
// or initials, then writes the filled-in copy with pdf-lib and asks the browser to save, e-mail, print or show it.
import * as pdfjs from './pdf.min.mjs';
pdfjs.GlobalWorkerOptions.workerSrc = 'sign/pdf.worker.min.mjs';

const $ = id => document.getElementById(id);
const token = new URLSearchParams(location.search).get('t') || '';
const post = m => { try { chrome.webview.postMessage(m); } catch (e) { } };
const json = async (url, opt) => { const r = await fetch(url, opt); return { ok: r.ok, ...(await r.json()) }; };
let bytes, name = 'form.pdf', tool = null, stamp = null, lastField = null, savedPath = null, padKind = 'sig', details = [];
const pages = [], fields = [], placed = [];

async function load() {
  const r = await fetch('sign-file?t=' + encodeURIComponent(token));
  if (!r.ok) { $('name').textContent = 'This PDF is no longer open here. Go back and choose "Fill in and sign" again.'; return; }
  name = decodeURIComponent(r.headers.get('X-File-Name') || 'form.pdf');
  const from = decodeURIComponent(r.headers.get('X-From') || '');
  $('name').textContent = name;
  $('from').textContent = from ? 'from ' + from : '';
  document.title = name + ' – Fill in and sign';
  bytes = new Uint8Array(await r.arrayBuffer());
  try { details = (await json('sign-details')).items || []; } catch (e) { }
  const doc = await pdfjs.getDocument({ data: bytes.slice() }).promise;   // pdf.js takes over the buffer it is given
  const width = Math.min(1000, document.body.clientWidth - 40), ratio = window.devicePixelRatio || 1;
  for (let i = 1; i <= doc.numPages; i++) {
    const page = await doc.getPage(i);
    const vp = page.getViewport({ scale: width / page.getViewport({ scale: 1 }).width });
    const div = document.createElement('div'), c = document.createElement('canvas');
    div.className = 'page';
    div.style.width = (c.style.width = vp.width + 'px');
    div.style.height = (c.style.height = vp.height + 'px');
    c.width = vp.width * ratio; c.height = vp.height * ratio;
    div.append(c);
    $('pages').append(div);
    const info = { div, vp, index: i - 1 };
    pages.push(info);
    div.addEventListener('click', e => { if (e.target === c) placeAt(info, e); });
    // Form fields are drawn as boxes to type in, not into the picture.
    await page.render({ canvas: c, viewport: page.getViewport({ scale: vp.scale * ratio }), annotationMode: pdfjs.AnnotationMode.ENABLE_FORMS }).promise;
    for (const a of await page.getAnnotations()) if (a.subtype === 'Widget' && a.fieldName && !a.readOnly) addField(info, a);
  }
  for (const f of fields) if (f.a.fieldType === 'Tx' && !f.el.value) {
    const d = details.find(d => d.label.toLowerCase() === labelOf(f).toLowerCase());
    if (d) f.el.value = d.value;
  }
  drawDetails();
}

const labelOf = f => (f.a.alternativeText || f.a.fieldName).trim().slice(0, 80);

function addField(info, a) {
  const [x1, y1] = info.vp.convertToViewportPoint(a.rect[0], a.rect[1]), [x2, y2] = info.vp.convertToViewportPoint(a.rect[2], a.rect[3]);
  let el;
  if (a.fieldType === 'Tx') {
    el = document.createElement(a.multiLine ? 'textarea' : 'input');
    el.value = a.fieldValue || '';
    if (a.maxLen) el.maxLength = a.maxLen;
    el.style.fontSize = Math.max(8, Math.min(16, Math.abs(y2 - y1) * 0.7)) + 'px';
    // One field may have several boxes: they keep the same text.
    el.addEventListener('input', () => fields.forEach(f => { if (f.a.fieldName === a.fieldName && f.el !== el) f.el.value = el.value; }));
  } else if (a.fieldType === 'Btn' && (a.checkBox || a.radioButton)) {
    el = document.createElement('input');
    el.type = a.checkBox ? 'checkbox' : 'radio';
    if (a.radioButton) el.name = 'r-' + a.fieldName;
    el.checked = a.checkBox ? !!a.fieldValue && a.fieldValue !== 'Off' : a.fieldValue === a.buttonValue;
  } else if (a.fieldType === 'Ch') {
    el = document.createElement('select');
    for (const o of a.options || []) el.add(new Option(o.displayValue, o.exportValue));
    el.value = Array.isArray(a.fieldValue) ? a.fieldValue[0] : a.fieldValue;
  } else return;
  el.className = 'field';
  el.title = a.alternativeText || a.fieldName;
  Object.assign(el.style, { left: Math.min(x1, x2) + 'px', top: Math.min(y1, y2) + 'px', width: Math.abs(x2 - x1) + 'px', height: Math.abs(y2 - y1) + 'px' });
  el.addEventListener('focus', () => lastField = el);
  info.div.append(el);
  fields.push({ el, a });
}

// ---- text and signatures put on a page ----

function setTool(t) {
  tool = t;
  $('tText').classList.toggle('on', t === 'text');
  $('tSig').classList.toggle('on', t === 'stamp' && stamp?.kind === 'sig');
  $('tIni').classList.toggle('on', t === 'stamp' && stamp?.kind === 'ini');
  pages.forEach(p => p.div.classList.toggle('placing', !!t));
}

function placeAt(info, e) {
  if (!tool) return;
  const r = info.div.getBoundingClientRect(), x = e.clientX - r.left, y = e.clientY - r.top;
  if (tool === 'text') {
    const inp = document.createElement('input');
    put(info, x, y - 11, 220, 22, inp);
    inp.focus();
    inp.addEventListener('focus', () => lastField = inp);
    lastField = inp;
  } else if (stamp) {
    const img = new Image(), w = stamp.kind === 'ini' ? 70 : 180;
    img.src = stamp.png;
    put(info, x - w / 2, y - w * stamp.ratio / 2, w, w * stamp.ratio, img);
  }
  setTool(null);
}

function put(info, x, y, w, h, inner) {
  const d = document.createElement('div'), x0 = document.createElement('button'), grip = document.createElement('div');
  d.className = inner.tagName === 'INPUT' ? 'put text' : 'put'; x0.className = 'x'; grip.className = 'grip';
  x0.textContent = '×'; x0.title = 'Take it away';
  x0.onclick = () => d.remove();
  Object.assign(d.style, { left: Math.max(0, x) + 'px', top: Math.max(0, y) + 'px', width: w + 'px', height: h + 'px' });
  d.append(inner, x0, grip);
  info.div.append(d);
  placed.push({ d, info, inner });
  d.addEventListener('pointerdown', e => {
    if (e.target !== d && e.target !== grip && e.target !== inner || inner.tagName === 'INPUT' && e.target === inner) return;
    const sizing = e.target === grip, sx = e.clientX, sy = e.clientY;
    const l = d.offsetLeft, t = d.offsetTop, ow = d.offsetWidth, oh = d.offsetHeight;
    d.setPointerCapture(e.pointerId);
    d.onpointermove = m => {
      const dx = m.clientX - sx, dy = m.clientY - sy;
      if (sizing) {   // a picture keeps its shape
        const nw = Math.max(20, ow + dx);
        d.style.width = nw + 'px';
        d.style.height = (inner.tagName === 'IMG' ? nw * oh / ow : Math.max(14, oh + dy)) + 'px';
      } else { d.style.left = l + dx + 'px'; d.style.top = t + dy + 'px'; }
    };
    d.onpointerup = () => { d.onpointermove = null; };
    e.preventDefault();
  });
}

// ---- the signature pad ----

const pad = $('draw'), ink = pad.getContext('2d');
let drawing = false;
pad.onpointerdown = e => { drawing = true; pad.setPointerCapture(e.pointerId); ink.beginPath(); ink.moveTo(e.offsetX, e.offsetY); };
pad.onpointermove = e => { if (drawing) { ink.lineTo(e.offsetX, e.offsetY); ink.stroke(); } };
pad.onpointerup = () => drawing = false;

async function openPad(kind) {
  padKind = kind;
  $('padTitle').textContent = kind === 'ini' ? 'Your initials' : 'Your signature';
  ink.clearRect(0, 0, pad.width, pad.height);
  Object.assign(ink, { lineWidth: 2.5, lineCap: 'round', lineJoin: 'round', strokeStyle: '#0b1f5c' });
  $('pad').hidden = false;
  await drawSaved();
}

async function drawSaved() {
  const box = $('saved');
  box.textContent = '';
  let sigs = [];
  try { sigs = ((await json('sign-sigs')).sigs || []).filter(s => s.kind === padKind); } catch (e) { }
  if (sigs.length) box.append('Use a kept one, or draw below:', document.createElement('br'));
  for (const s of sigs) {
    const span = document.createElement('span'), img = new Image(), x = document.createElement('button');
    img.src = s.png; img.title = 'Use this one';
    img.onclick = () => { $('pad').hidden = true; useStamp(s.png, s.kind); };
    x.className = 'x'; x.textContent = '×'; x.title = 'Forget this one';
    x.onclick = async () => { await json('sign-sigs-delete', { method: 'POST', body: JSON.stringify({ id: s.id }) }); drawSaved(); };
    span.append(img, x);
    box.append(span);
  }
}

/// The drawing without the empty space round it.
function cropped() {
  const d = ink.getImageData(0, 0, pad.width, pad.height).data;
  let x1 = pad.width, y1 = pad.height, x2 = -1, y2 = -1;
  for (let y = 0; y < pad.height; y++) for (let x = 0; x < pad.width; x++)
    if (d[(y * pad.width + x) * 4 + 3]) { x1 = Math.min(x1, x); x2 = Math.max(x2, x); y1 = Math.min(y1, y); y2 = Math.max(y2, y); }
  if (x2 < 0) return null;
  const o = document.createElement('canvas');
  o.width = x2 - x1 + 9; o.height = y2 - y1 + 9;
  o.getContext('2d').drawImage(pad, x1 - 4, y1 - 4, o.width, o.height, 0, 0, o.width, o.height);
  return o.toDataURL('image/png');
}

function useStamp(png, kind) {
  const img = new Image();
  img.onload = () => { stamp = { png, kind, ratio: img.naturalHeight / img.naturalWidth }; setTool('stamp'); };
  img.src = png;
  $('hint').textContent = 'Now click where it goes on the page.';
}

$('clear').onclick = () => ink.clearRect(0, 0, pad.width, pad.height);
$('cancel').onclick = () => $('pad').hidden = true;
$('use').onclick = async () => {
  const png = cropped();
  if (!png) return;
  $('pad').hidden = true;
  if ($('keepSig').checked) try { await json('sign-sigs-save', { method: 'POST', body: JSON.stringify({ kind: padKind, png }) }); } catch (e) { }
  useStamp(png, padKind);
};

// ---- your details ----

function drawDetails() {
  const box = $('items');
  box.textContent = details.length ? '' : 'Nothing kept yet. Fill in a form and save it, and its answers are kept here.';
  for (const d of details) {
    const b = document.createElement('button'), x = document.createElement('button');
    b.textContent = d.label + ': ' + d.value;
    b.onclick = () => {
      if (!lastField) return;
      lastField.value = d.value;
      lastField.dispatchEvent(new Event('input'));
      lastField.focus();
    };
    x.textContent = 'Forget ' + d.label; x.className = 'small';
    x.onclick = async () => { details = details.filter(i => i !== d); await saveDetails(); };
    box.append(b, x);
  }
}

async function saveDetails() {
  try { await json('sign-details-save', { method: 'POST', body: JSON.stringify({ items: details }) }); } catch (e) { }
  drawDetails();
}

async function rememberDetails() {
  const m = new Map(details.map(d => [d.label.toLowerCase(), d]));
  for (const f of fields) {
    const v = f.a.fieldType === 'Tx' ? f.el.value.trim() : '';
    if (v && v.length <= 600) { m.delete(labelOf(f).toLowerCase()); m.set(labelOf(f).toLowerCase(), { label: labelOf(f), value: v }); }
  }
  details = [...m.values()].slice(-40);   // the newest 40
  await saveDetails();
}

// ---- writing the PDF ----

async function build() {
  const { PDFDocument, StandardFonts, rgb } = PDFLib;
  const doc = await PDFDocument.load(bytes, { ignoreEncryption: true });
  const form = doc.getForm();
  for (const { el, a } of fields) {
    try {
      if (a.fieldType === 'Tx') form.getTextField(a.fieldName).setText(el.value);
      else if (el.type === 'checkbox') { const f = form.getCheckBox(a.fieldName); el.checked ? f.check() : f.uncheck(); }
      else if (el.type === 'radio') { if (el.checked) form.getRadioGroup(a.fieldName).select(a.buttonValue); }
      else if (a.fieldType === 'Ch') form.getField(a.fieldName).select(el.value);
    } catch (e) { console.warn('Field ' + a.fieldName + ': ' + e.message); }
  }
  const font = await doc.embedFont(StandardFonts.Helvetica), docPages = doc.getPages();
  for (const p of placed) {
    if (!p.d.isConnected) continue;
    const vp = p.info.vp, l = p.d.offsetLeft, t = p.d.offsetTop, w = p.d.offsetWidth, h = p.d.offsetHeight;
    const [ax, ay] = vp.convertToPdfPoint(l, t + h), [bx, by] = vp.convertToPdfPoint(l + w, t);
    const x = Math.min(ax, bx), y = Math.min(ay, by), W = Math.abs(bx - ax), H = Math.abs(by - ay), page = docPages[p.info.index];
    if (p.inner.tagName === 'IMG') page.drawImage(await doc.embedPng(p.inner.src), { x, y, width: W, height: H });
    else if (p.inner.value.trim()) {
      const size = 14 / vp.scale;   // the same size as typed on the screen
      page.drawText(p.inner.value.replace(/[^\x20-\x7e\xa0-\xff]/g, '?'), { x: x + p.inner.offsetLeft / vp.scale, y: y + (H - size) / 2 + size * 0.2, size, font, color: rgb(0, 0, 0) });
    }
  }
  try { return await doc.save(); }
  catch (e) { return await doc.save({ updateFieldAppearances: false }); }   // text the standard font can't draw
}

$('save').onclick = async () => {
  if (!bytes) return;
  $('save').disabled = true;
  try {
    const out = await build();
    const r = await json('sign-save?name=' + encodeURIComponent(name.replace(/\.pdf$/i, '') + ' - signed.pdf'), { method: 'POST', body: out });
    if (!r.ok) { alert(r.error || "Couldn't save it."); return; }
    savedPath = r.path;
    $('doneText').textContent = 'Saved in Downloads as ' + r.name + '.';
    $('done').hidden = false;
    if ($('keep').checked) await rememberDetails();
  } catch (e) { alert("Couldn't make the PDF: " + e.message); }
  finally { $('save').disabled = false; }
};

document.querySelectorAll('#done [data-t]').forEach(b => b.onclick = () => post({ t: b.dataset.t, path: savedPath }));
$('email').onclick = async () => {
  $('doneText').textContent = 'Opening your mail program…';
  const r = await json('sign-email?path=' + encodeURIComponent(savedPath));
  $('doneText').textContent = r.email === 'ok' ? 'Your mail program had a new message with ' + r.name + ' attached.'
    : "Couldn't use a mail program here. Attach the file from Downloads yourself (Show in folder).";
};
$('back').onclick = () => post({ t: 'sign-back', file: token });
$('tText').onclick = () => setTool(tool === 'text' ? null : 'text');
$('tSig').onclick = () => openPad('sig');
$('tIni').onclick = () => openPad('ini');
$('details').onclick = () => $('side').hidden = !$('side').hidden;
load().catch(e => $('name').textContent = "Couldn't show this PDF: " + e.message);
