// alrezo 3D 화면 — BridgeService 와 chrome.webview 메시지로 주고받는다.
// 보냄: ready, retry, type{code,seq}, dims{code,w,l,hg1,hg2,seq}, apply{seq}
// 받음: catalog, scene, error{scope,code?,message}
const $ = id => document.getElementById(id);
const host = window.chrome && window.chrome.webview;
const send = m => { if (host) host.postMessage(m); };

let link = null, cur = 0, seq = 0, typeSeq = -1, sceneSeq = -1;

// ── 3D 뷰 (HtmlViewerWriter 의 뷰어와 같은 조작) ──
const cv = $('c');
const rd = new THREE.WebGLRenderer({ canvas: cv, antialias: true }); rd.setPixelRatio(Math.min(devicePixelRatio, 2));
const sc = new THREE.Scene(); sc.background = new THREE.Color(0xf4f6f8);
const cam = new THREE.PerspectiveCamera(45, 1, 0.1, 2000);
sc.add(new THREE.AmbientLight(0xffffff, 0.6));
const dl = new THREE.DirectionalLight(0xffffff, 0.7); dl.position.set(-1, 2, -1); sc.add(dl);
let objs = [], groups = {}, covers = [], order = [], tgt = new THREE.Vector3(), R0 = 10, R = 10;
let yaw = 45, pitch = 35, dist = R, T = 0, sel = '';

function upd() {
  const p = pitch * Math.PI / 180, y = yaw * Math.PI / 180;
  cam.position.set(tgt.x + dist * Math.cos(p) * Math.sin(y), tgt.y + dist * Math.sin(p), tgt.z + dist * Math.cos(p) * Math.cos(y));
  cam.lookAt(tgt);
}
function preset(v) { if (v === 'front') { yaw = 0; pitch = 10; } else if (v === 'side') { yaw = 90; pitch = 10; } else { yaw = 45; pitch = 35; } dist = R; upd(); }
document.querySelectorAll('#btns button').forEach(b => b.onclick = () => preset(b.dataset.v));
const pts = new Map(); let lastD = 0;
cv.addEventListener('pointerdown', e => { pts.set(e.pointerId, { x: e.clientX, y: e.clientY }); cv.setPointerCapture(e.pointerId); });
cv.addEventListener('pointermove', e => {
  const q = pts.get(e.pointerId); if (!q) return;
  if (pts.size === 1) { yaw += (e.clientX - q.x) * 0.4; pitch = Math.min(89, Math.max(-5, pitch - (e.clientY - q.y) * 0.3)); upd(); }
  q.x = e.clientX; q.y = e.clientY;
  if (pts.size === 2) { const a = [...pts.values()]; const d = Math.hypot(a[0].x - a[1].x, a[0].y - a[1].y); if (lastD) { dist = Math.min(R * 5, Math.max(R * 0.1, dist * lastD / d)); upd(); } lastD = d; }
});
const up = e => { pts.delete(e.pointerId); if (pts.size < 2) lastD = 0; };
cv.addEventListener('pointerup', up); cv.addEventListener('pointercancel', up);
cv.addEventListener('wheel', e => { e.preventDefault(); dist = Math.min(R * 5, Math.max(R * 0.1, dist * (e.deltaY > 0 ? 1.1 : 0.9))); upd(); }, { passive: false });
function resize() {
  const w = cv.clientWidth, h = cv.clientHeight; if (!w || !h) return;
  rd.setSize(w, h, false); cam.aspect = w / h; cam.updateProjectionMatrix();
  R = R0 / Math.min(1, cam.aspect); if (dist < R * 0.5 || dist > R * 5) dist = R; upd();
}
addEventListener('resize', resize);

function place(g, t) { g.obj.position.set(g.off[0] * t, g.off[1] * t, g.off[2] * t); }
function applyExplode() { for (const k in groups) groups[k].forEach(g => place(g, T)); covers.forEach(g => place(g, T)); }
function applySel() {
  for (const k in groups) groups[k].forEach(g => g.mat.opacity = (!sel || sel === k) ? 1 : 0.2);
  covers.forEach(g => g.mat.opacity = (!sel || sel === 'Cover') ? 0.3 : 0.06);
  document.querySelectorAll('#parts .p').forEach(el => el.classList.toggle('on', el.dataset.part === sel));
}
$('ex').oninput = e => { T = e.target.value / 100; applyExplode(); };
$('all').onclick = () => { sel = ''; applySel(); T = 0; $('ex').value = 0; applyExplode(); };
let asmT0 = 0, asmOn = false;
$('asm').onclick = () => { sel = ''; applySel(); asmOn = true; asmT0 = performance.now(); };
function tickAsm(now) {
  if (!asmOn) return; const step = 0.7, el = (now - asmT0) / 1000;
  order.forEach((name, k) => {
    const a = Math.min(1, Math.max(0, (el - k * step) / step)), t = 1 - a;
    if (name === 'Cover') covers.forEach(g => { g.mat.opacity = 0.3 * a; place(g, t); });
    (groups[name] || []).forEach(g => { g.mat.opacity = a; place(g, t); });
  });
  if (el > order.length * step) { asmOn = false; T = 0; $('ex').value = 0; applyExplode(); applySel(); }
}
(function loop(now) { tickAsm(now); rd.render(sc, cam); requestAnimationFrame(loop); })(0);

function showScene(m) {
  objs.forEach(o => { sc.remove(o); o.geometry.dispose(); o.material.dispose(); });
  objs = []; groups = {}; covers = []; order = m.order; asmOn = false;
  const add = o => { sc.add(o); objs.push(o); return o; };
  const d = m.dims;
  add(new THREE.GridHelper(Math.max(d.w, d.l) * 1.3, 20, 0xbbbbbb, 0xdddddd)).position.set(d.w / 2, 0, d.l / 2);
  for (const p of m.parts) {
    groups[p.part] = p.groups.map(g => {
      const geo = new THREE.BufferGeometry(); geo.setAttribute('position', new THREE.BufferAttribute(new Float32Array(g.segs), 3));
      const mat = new THREE.LineBasicMaterial({ color: 0x333333, transparent: true, opacity: 1 });
      return { obj: add(new THREE.LineSegments(geo, mat)), off: g.off, mat };
    });
  }
  covers = m.cover.groups.map(g => {
    const geo = new THREE.BufferGeometry(); geo.setAttribute('position', new THREE.BufferAttribute(new Float32Array(g.pos), 3));
    geo.setIndex(g.idx); geo.computeVertexNormals();
    const mat = new THREE.MeshPhongMaterial({ color: 0xcdebff, transparent: true, opacity: 0.3, side: THREE.DoubleSide, depthWrite: false });
    return { obj: add(new THREE.Mesh(geo, mat)), off: g.off, mat };
  });
  tgt.set(d.w / 2, d.h / 2, d.l / 2); R0 = Math.max(d.w, d.h, d.l) * 1.2; R = R0; resize(); dist = R; upd();
  applyExplode(); applySel();

  $('info').textContent = '';
  [m.name + (m.bigo ? ' — ' + m.bigo : ''),
   `폭 ${d.w} × 길이 ${d.l} × 높이 ${d.h} m (측고 ${d.hg1}, 아치 ${d.hg2})`,
   (m.single ? '단동' : `연동 ${m.spans}동`) + ` · 서까래 ${m.rafters}본`, m.rulesNote]
    .forEach(t => { const div = document.createElement('div'); div.textContent = t; $('info').appendChild(div); });
  $('foot').textContent = m.disclaimer;

  const box = $('parts'); box.textContent = '';
  for (const p of m.parts) {
    const div = document.createElement('div'); div.className = 'p'; div.dataset.part = p.part;
    const b = document.createElement('b'); b.textContent = p.label; div.appendChild(b);
    if (!p.mats.length) div.appendChild(document.createTextNode('—'));
    p.mats.forEach(x => { const l = document.createElement('div'); l.textContent = `${x.name} ${x.spec} ${x.qty}${x.unit}`; div.appendChild(l); });
    div.onclick = () => { sel = sel === p.part ? '' : p.part; applySel(); };
    box.appendChild(div);
  }
  drawSection(m);
}

// 단면: roof 는 폭 방향 0.25 m 간격의 지붕 높이(마지막 값은 x=폭), columnsX 는 안쪽 기둥 위치
// 기둥 끝은 HouseGeometry.RoofY 처럼 정확한 x 에서: 동마다 Hg1 + Hg2·√(1−t²), t 는 동 안에서 −1…1
function drawSection(m) {
  const svg = $('sect'), W = m.dims.w, B = W / m.spans, top = Math.max(...m.roof, 0.1);
  const k = Math.min(200 / W, 90 / top), X = x => 10 + x * k, Y = y => 100 - y * k;
  const roofAt = x => {
    const i = Math.min(m.spans - 1, Math.max(0, Math.floor(x / B))), t = Math.max(-1, Math.min(1, (x - B * (i + 0.5)) / (B / 2)));
    return m.dims.hg1 + m.dims.hg2 * Math.sqrt(1 - t * t);
  };
  let s = `<line x1="${X(0)}" y1="${Y(0)}" x2="${X(W)}" y2="${Y(0)}" stroke="#999"/>`;
  s += `<polyline fill="none" stroke="#0b6b3a" points="${X(0)},${Y(0)} ${m.roof.map((y, i) => X(Math.min(i * 0.25, W)) + ',' + Y(y)).join(' ')} ${X(W)},${Y(0)}"/>`;
  m.columnsX.forEach(x => s += `<line x1="${X(x)}" y1="${Y(0)}" x2="${X(x)}" y2="${Y(roofAt(x))}" stroke="#333"/>`);
  svg.innerHTML = s;
}

// ── 분류·치수·보내기 ──
function pick(code) {
  cur = code; typeSeq = ++seq; send({ type: 'type', code, seq });
  document.querySelectorAll('#types .card').forEach(el => el.classList.toggle('on', +el.dataset.code === code));
}
const dimIds = ['w', 'l', 'hg1', 'hg2'];
function readDims() {
  const v = dimIds.map(id => parseFloat($(id).value));
  return v.every(Number.isFinite) && v[0] > 0 && v[1] > 0 && v[2] >= 0 && v[3] > 0 ? v : null;
}
function sendDims() {
  const v = readDims(); if (!cur || !v) return false;
  send({ type: 'dims', code: cur, w: v[0], l: v[1], hg1: v[2], hg2: v[3], seq: ++seq });
  return true;
}
dimIds.forEach(id => $(id).addEventListener('input', sendDims));
$('apply').onclick = () => send({ type: 'apply', seq: sceneSeq });
$('retry').onclick = () => { $('err').style.display = 'none'; send({ type: 'retry' }); };

function onCatalog(m) {
  link = m.link; $('err').style.display = 'none';
  $('apply').style.display = link ? '' : 'none';
  $('foot').textContent = m.note;
  const box = $('types'); box.textContent = '';
  for (const t of m.types) {
    const div = document.createElement('div'); div.className = 'card' + (t.supported ? '' : ' off'); div.dataset.code = t.Code;
    const b = document.createElement('b'); b.textContent = t.Name;
    const s = document.createElement('small');
    s.textContent = `${t.Code} · ${t.spans > 1 ? '연동 ' + t.spans + '동' : '단동'} · ${t.Width}×${t.Length} m` + (t.supported ? '' : ' · 준비 중') + (t.Bigo ? ' · ' + t.Bigo : '');
    div.append(b, s);
    if (t.supported) div.onclick = () => pick(t.Code);
    box.appendChild(div);
  }
  // 재시도 뒤에는 보던 분류·치수를 다시 요청, 처음이면 ERP 가 넘긴 분류를 연다
  if (cur) { if (!sendDims()) pick(cur); }
  else if (link && m.types.some(t => t.Code === link.code && t.supported)) pick(link.code);
}

function onError(m) {
  $('errText').textContent = m.message;
  $('retry').style.display = m.scope === 'db' ? '' : 'none';
  $('err').style.display = 'block';
}

if (host) host.addEventListener('message', e => {
  const m = e.data;
  if (m.type === 'catalog') onCatalog(m);
  else if (m.type === 'error') onError(m);
  else if (m.type === 'scene' && m.seq >= sceneSeq) {
    sceneSeq = m.seq; $('err').style.display = 'none';
    if (m.seq === typeSeq) { const d = m.dims; [d.w, d.l, d.hg1, d.hg2].forEach((v, i) => $(dimIds[i]).value = v); }
    showScene(m);
  }
});
resize();
send({ type: 'ready' });
