'use strict';
// Painel do Hippo Optimizer: conversa com o C# pela Bridge (window.chrome.webview).
const wv = window.chrome.webview;
const waiting = {};
let seq = 0, current = 'home', timer = null;
const pages = {}, evts = {};

// ---------- ponte ----------
function call(cmd, args) {
  return new Promise((ok, fail) => {
    const id = 'c' + (++seq);
    waiting[id] = { ok, fail };
    wv.postMessage(JSON.stringify({ id, cmd, args: args || {} }));
  });
}
wv.addEventListener('message', e => {
  const m = e.data;
  if (m.id && waiting[m.id]) {
    const w = waiting[m.id]; delete waiting[m.id];
    if (m.ok) w.ok(m.data);
    else { if (m.code === 'pro') proNotice(m.error); else toast({ title: 'Ops', msg: m.error, kind: 'err' }); w.fail(m); }
  } else if (m.evt) (evts[m.evt] || (() => {}))(m.data);
});
evts.toast = d => toast(d);
evts.job = d => jobPanel(d);
evts.license = d => badge(d);
evts.refresh = () => show(current, true);
evts.upsell = d => { proNotice((d || 'Isto') + ' faz parte do Hippo PRO.'); show(current, true); };

// ---------- ajudantes ----------
function h(tag, attrs, ...kids) {
  const el = document.createElement(tag);
  for (const [k, v] of Object.entries(attrs || {})) {
    if (k.startsWith('on')) el.addEventListener(k.slice(2), v);
    else if (k === 'class') el.className = v;
    else if (v !== null && v !== undefined && v !== false) el.setAttribute(k, v === true ? '' : v);
  }
  for (const c of kids.flat()) if (c !== null && c !== undefined && c !== false) el.append(c instanceof Node ? c : String(c));
  return el;
}
const card = (title, ...kids) => h('div', { class: 'card' }, title ? h('h2', {}, title) : null, ...kids);
const kv = pairs => h('div', { class: 'kv' }, pairs.flatMap(([k, v]) => [h('span', {}, k), h('span', {}, v === null || v === undefined ? '-' : v)]));
function table(cols, rows) {
  return h('table', {}, h('tr', {}, cols.map(c => h('th', {}, c[0]))), rows.map(r => h('tr', {}, cols.map(c => h('td', {}, c[1](r))))));
}
// interruptor: chama fn(ligado) e volta atrás se a chamada falhar
function sw(on, fn) {
  const i = h('input', { type: 'checkbox', checked: !!on });
  i.addEventListener('change', () => { i.disabled = true; Promise.resolve(fn(i.checked)).catch(() => { i.checked = !i.checked; }).finally(() => { i.disabled = false; }); });
  return h('label', { class: 'sw' }, i, h('span'));
}
const row = (label, desc, ctl) => h('div', { class: 'row' }, h('div', { class: 'grow' }, h('b', {}, label), desc ? h('div', { class: 'dim' }, desc) : null), ctl);
// botão que se desliga enquanto a chamada roda
function btn(text, fn, cls) {
  const b = h('button', { class: cls || '' }, text);
  b.addEventListener('click', () => { b.disabled = true; Promise.resolve().then(fn).catch(() => {}).finally(() => { b.disabled = false; }); });
  return b;
}
function size(n) {
  if (n === null || n === undefined || n < 0) return '-';
  const u = ['B', 'KB', 'MB', 'GB', 'TB']; let i = 0;
  while (n >= 1024 && i < u.length - 1) { n /= 1024; i++; }
  return n.toLocaleString('pt-BR', { maximumFractionDigits: n < 10 && i > 1 ? 1 : 0 }) + ' ' + u[i];
}
const when = ms => ms ? new Date(ms).toLocaleString('pt-BR', { dateStyle: 'short', timeStyle: 'short' }) : '-';
const yes = b => b ? 'sim' : 'não';
function spark(values) {
  const v = values && values.length ? values : [0];
  const pts = v.map((y, i) => (v.length === 1 ? 0 : i * 100 / (v.length - 1)).toFixed(1) + ',' + (40 - Math.max(0, Math.min(100, y)) * 0.38).toFixed(1)).join(' ');
  const svg = document.createElementNS('http://www.w3.org/2000/svg', 'svg');
  svg.setAttribute('class', 'spark'); svg.setAttribute('viewBox', '0 0 100 40'); svg.setAttribute('preserveAspectRatio', 'none');
  const pl = document.createElementNS('http://www.w3.org/2000/svg', 'polyline');
  pl.setAttribute('points', pts); svg.append(pl);
  return svg;
}
function toast(d) {
  const t = h('div', { class: 'toast ' + (d.kind || 'ok') }, h('b', {}, d.title || ''), d.msg || '');
  document.getElementById('toasts').append(t);
  setTimeout(() => t.remove(), 6000);
}
function proNotice(msg) {
  toast({ title: 'Hippo PRO', msg: msg || 'Isto faz parte do Hippo PRO.', kind: 'info' });
}
function badge(lic) {
  const b = document.getElementById('plan');
  b.textContent = lic && lic.pro ? 'PRO' : 'grátis';
  b.className = 'badge' + (lic && lic.pro ? ' pro' : '');
}
const icons = ['•', '…', '✓', '', '✕'];
function jobPanel(j) {
  const o = document.getElementById('job');
  o.replaceChildren(h('div', { class: 'panel' },
    h('h2', {}, j.title),
    h('div', { class: 'bar' }, h('i', { style: 'width:' + Math.round(j.progress * 100) + '%' })),
    h('ul', { class: 'steps' }, j.steps.map(s => h('li', { class: s.state === 4 ? 'err' : s.state === 2 ? 'ok' : '' }, icons[s.state] + ' ' + s.name, s.detail ? h('small', {}, s.detail) : null))),
    j.summary ? h('p', {}, j.summary) : null,
    j.reboot ? h('p', { class: 'warn' }, 'Reinicie o PC pra tudo entrar em vigor.') : null,
    j.done ? h('button', { class: 'main', onclick: () => o.classList.add('hidden') }, 'Fechar') : null));
  o.classList.remove('hidden');
}

// ---------- navegação ----------
async function show(name, keep) {
  current = name;
  if (timer) { clearInterval(timer); timer = null; }
  document.querySelectorAll('#pages li').forEach(li => li.classList.toggle('on', li.dataset.page === name));
  const view = document.getElementById('view');
  const box = h('div');
  try { await pages[name].render(box); } catch (e) { box.append(card('Não deu pra carregar', e.error || String(e.message || e))); }
  if (current !== name) return;
  const y = view.scrollTop;
  view.replaceChildren(h('h1', {}, pages[name].title), box);
  if (keep) view.scrollTop = y;
}
function page(name, title, render) { pages[name] = { title, render }; }

// ---------- Início ----------
page('home', 'Início', async el => {
  const [info, stats, wu] = await Promise.all([call('app.info'), call('stats.get'), call('wu.get')]);
  badge(info.license);
  const live = h('div');
  async function tick() {
    const s = await call('live.get', { full: document.visibilityState === 'visible' });
    const used = s.ramTotal ? (s.ramTotal - s.ramAvail) : 0;
    live.replaceChildren(h('div', { class: 'grid' },
      card('Processador', h('div', { class: 'big' }, Math.round(s.cpu) + '%'), spark(s.cpuHist)),
      card('Memória', h('div', { class: 'big' }, s.ramTotal ? Math.round(used * 100 / s.ramTotal) + '%' : '-'), h('div', { class: 'dim' }, size(used) + ' de ' + size(s.ramTotal)), spark(s.ramHist)),
      card('Placa de vídeo', h('div', { class: 'big' }, s.gpu.Usage >= 0 ? s.gpu.Usage + '%' : '-'), h('div', { class: 'dim' }, s.gpu.Name || ''), spark(s.gpuHist)),
      card('Sistema', kv([['Rede', size(s.netDown) + '/s ↓ · ' + size(s.netUp) + '/s ↑'], ['Conexão', s.linkType || '-'], ['Disco livre', size(s.diskFree) + ' de ' + size(s.diskTotal)],
        ['Ligado há', s.uptimeH.toFixed(1) + ' h'], ['Timer', s.timerMs.toFixed(2) + ' ms'], ['Processos', s.procCount || '-'], ['Boost', s.boost ? 'ligado' : 'desligado']]))),
      card('Quem mais usa o processador', table([['Processo', p => p.Name], ['CPU', p => p.Cpu + '%'], ['RAM', p => size(p.Ram)]], s.top || [])));
  }
  const st = (label, k, f) => [label, (f || (x => x))(stats.now[k]) + (stats.base ? ' (antes ' + (f || (x => x))(stats.base[k]) + ')' : '')];
  el.append(
    card('Seu PC', kv([['Processador', info.cpu], ['Núcleos', info.cores], ['Placa de vídeo', info.gpu], ['Sistema', info.os], ['Memória', info.ram],
      ['Notebook', yes(info.laptop)], ['Versão do Hippo', info.version], ['Plano', info.license.pro ? 'PRO' : 'grátis']])),
    live,
    card('Desde a linha de base', kv([st('Processos', 'procs'), st('Serviços rodando', 'services'), st('Na inicialização', 'startup'), st('RAM em uso', 'ramUsed', size),
      st('Timer', 'timer', x => x + ' ms'), st('Ajustes ativos', 'applied')]),
      h('p', { class: 'dim' }, 'Linha de base de ' + (stats.base ? when(stats.base.when) : '-')),
      btn('Nova linha de base', async () => { await call('stats.reset'); show('home', true); })),
    card('Windows Update', h('p', {}, wu.until ? 'Pausado até ' + when(wu.until) : 'Atualizações ligadas.'),
      (() => { const d = h('select', {}, [1, 3, 7, 14, 21, 35].map(n => h('option', { value: n, selected: n === 7 }, n + ' dias')));
        return h('div', {}, d, btn('Pausar', async () => { await call('wu.pause', { days: +d.value }); show('home', true); }, 'main'),
          wu.until ? btn('Retomar agora', async () => { await call('wu.resume'); show('home', true); }) : null); })()));
  await tick();
  timer = setInterval(() => tick().catch(() => {}), 2000);
});

// ---------- Otimizações ----------
const cats = { LAT: 'Rede e latência', GPU: 'Placa de vídeo', BOOT: 'Boot e timers', CPU: 'Processador', INPUT: 'Mouse e teclado', PWR: 'Energia',
  DEF: 'Windows', SEC: 'Segurança', GAME: 'Jogos', game: 'Jogos', API: 'APIs', RSRC: 'Recursos', SSD: 'SSD', STOR: 'Armazenamento', KNOB: 'Ajustes finos', OPT: 'Opcionais' };
const states = { Applied: ['ativo', 'ok'], Partial: ['em parte', 'warn'], NotApplied: ['desligado', 'dim'], NA: ['não se aplica', 'dim'] };
// um ajuste com interruptor (Act.ToggleTweak: o aviso e o refresh trazem o resultado)
function tweakRow(t, pick) {
  const [label, cls] = states[t.state] || [t.state, 'dim'];
  return h('div', { class: 'row' }, pick,
    h('div', { class: 'grow' }, h('b', {}, t.name), t.allowed ? null : h('span', { class: 'badge pro' }, 'PRO'), ' ', h('small', { class: cls }, t.busy ? 'aplicando…' : label),
      h('div', { class: 'dim' }, t.desc), t.warn ? h('div', { class: 'err' }, t.warn) : null, t.reboot ? h('small', { class: 'dim' }, 'Pede reiniciar.') : null),
    t.state === 'NA' ? null : sw(t.state === 'Applied', () => call('tweaks.toggle', { id: t.id })));
}
page('tweaks', 'Otimizações', async el => {
  const d = await call('tweaks.list');
  const picks = {};
  const groups = {};
  for (const t of d.tweaks) (groups[t.cat] = groups[t.cat] || []).push(t);
  el.append(card(null,
    btn('Aplicar selecionados', () => call('tweaks.apply', { ids: Object.keys(picks).filter(id => picks[id].checked) }), 'main'),
    btn('Atualizar', async () => { await call('tweaks.refresh'); show('tweaks', true); }),
    h('span', { class: 'dim' }, ' ' + d.backups + ' valores originais guardados pra voltar atrás.')));
  for (const [cat, list] of Object.entries(groups))
    el.append(card(cats[cat] || cat, list.map(t => {
      picks[t.id] = h('input', { type: 'checkbox', checked: t.level >= 1 && t.level <= 3 && !(t.laptopSkip && d.laptop) });
      return tweakRow(t, picks[t.id]);
    })));
});

// ---------- Ajustes ----------
page('settings', 'Ajustes', async el => {
  const s = await call('settings.get');
  const set = (key, value) => call('settings.set', { key, value });
  const item = (key, label, desc) => row(label, desc, sw(s[key], on => set(key, on)));
  const sizes = [['', 'Padrão'], ['1280x820', '1280 × 820'], ['1440x900', '1440 × 900'], ['1600x1000', '1600 × 1000'], ['max', 'Maximizada']];
  const win = h('select', { onchange: e => set('window.size', e.target.value) }, sizes.map(([v, t]) => h('option', { value: v, selected: s['window.size'] === v }, t)));
  el.append(
    card('Avisos', item('notify.master', 'Dicas e avisos do Hippo', 'Desligado, o Hippo fica quieto.'), item('notify.game', 'Avisos de Boost, partida e Modo Foco'),
      item('notify.done', 'Avisos de tarefa concluída'), item('notify.tips', 'Dicas'), item('notify.warn', 'Alertas e erros'),
      item('notify.silentgame', 'Silêncio durante a partida', 'Só erros aparecem com jogo aberto.')),
    card('Janela e bandeja', item('tray.onclose', 'Fechar vai pra bandeja', 'Com Boost, automações ou atalhos ligados, o Hippo continua na bandeja.'),
      item('hotkeys', 'Atalhos globais', 'Ctrl+Alt+B liga/desliga o Boost, Ctrl+Alt+L limpa a RAM, Ctrl+Alt+H abre o Hippo.'),
      row('Tamanho da janela', null, win)),
    card('Conta', item('keepLogged', 'Manter o Discord conectado', 'Guarda o acesso neste PC (protegido pelo Windows).')),
    card('Sair', btn('Fechar o Hippo Optimizer', () => call('app.exit'))));
});

// ---------- início ----------
const menu = document.getElementById('pages');
for (const [name, p] of Object.entries(pages)) menu.append(h('li', { 'data-page': name, onclick: () => show(name) }, p.title));
show('home');
