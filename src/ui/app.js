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
    j.notes.length ? h('ul', { class: 'dim' }, j.notes.map(n => h('li', {}, n))) : null,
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

// ---------- Boost e memória ----------
page('boost', 'Boost e memória', async el => {
  const [b, bg, mem, ses] = await Promise.all([call('boost.get'), call('bg.scan'), call('mem.get'), call('sessions.get')]);
  const opt = (key, label, desc) => row(label, desc, sw(b.options[key], on => call('boost.option', { key, on })));
  const again = () => show('boost', true);
  el.append(
    card('Boost', row(b.active ? 'Boost ligado' : 'Boost desligado', (b.game ? 'Jogo aberto: ' + b.game + ' · ' : '') + 'timer ' + b.timerMs.toFixed(2) + ' ms' + (b.pro ? '' : ' · Hippo PRO'),
        sw(b.active, on => call(on ? 'boost.on' : 'boost.off').then(again))),
      opt('boost.kill', 'Fechar programas em segundo plano'), opt('boost.killall', 'Fechar todos os que podem fechar', 'Desligado, fecha só os marcados na lista abaixo.'),
      opt('boost.ram', 'Liberar a memória RAM'), opt('boost.timer', 'Timer do Windows em 0,5 ms'),
      opt('keepPeriph', 'Manter os programas de mouse e teclado', 'Fechar eles pode mudar o DPI e as macros.'), opt('gamemode', 'Pausar serviços opcionais (Modo Jogo)'),
      b.frozen ? row(b.frozen + ' processo(s) congelado(s)', null, btn('Acordar', () => call('bg.unfreeze').then(again))) : null),
    card('Programas que o Boost fecha', table([['Programa', t => t.name], ['Abertos', t => t.running], ['Fechar', t => sw(t.selected, on => call('boost.target', { id: t.id, on }))]], b.targets)),
    card('Em segundo plano agora', table([
      ['Programa', a => h('span', {}, h('b', {}, a.Name), a.Villain ? h('div', { class: 'warn' }, '⚠ ' + a.VillainWhy) : null, h('div', { class: 'dim' }, a.Exe + (a.Count > 1 ? ' · ' + a.Count + ' processos' : '')))],
      ['RAM', a => size(a.Ram)],
      ['Situação', a => a.Keep ? 'fica aberto: ' + a.Keep : 'pode fechar'],
      ['', a => h('span', {},
        a.Keep ? null : btn('Fechar', async () => { const r = await call('bg.close', { exes: [a.Exe] }); toast({ title: r.closed ? 'Fechado' : 'Não fechou', msg: r.asked ? 'O programa pediu pra salvar antes.' : size(r.freed) + ' liberados', kind: r.closed ? 'ok' : 'warn' }); again(); }),
        a.Keep ? null : btn('Congelar', async () => { const n = await call('bg.freeze', { exes: [a.Exe] }); toast({ title: 'Congelar', msg: n + ' processo(s) postos pra dormir', kind: 'ok' }); again(); }),
        btn(a.UserKeep ? 'Tirar da minha lista' : 'Sempre manter', () => call('bg.keep', { exe: a.Exe, keep: !a.UserKeep }).then(again)))]], bg)),
    card('Memória', kv([['Em uso', mem.status.Pct + '% (' + mem.status.Pressure + ')'], ['Total', size(mem.status.Total)], ['Usada', size(mem.status.Used)],
        ['Cache (standby)', size(mem.status.Standby)], ['Modificada', size(mem.status.Modified)], ['Livre', size(mem.status.Free)]]),
      btn('Limpar o cache', async () => toast({ title: 'Memória', msg: size(await call('mem.purge')) + ' liberados', kind: 'ok' })),
      btn('Gravar a memória modificada', async () => toast({ title: 'Memória', msg: size(await call('mem.flush')) + ' gravados', kind: 'ok' })),
      btn('Enxugar os programas', async () => { const r = await call('mem.trim'); toast({ title: 'Memória', msg: r.trimmed + ' programas enxugados · ' + size(r.freed) + ' liberados', kind: 'ok' }); }),
      table([['Programa', p => p.Name], ['Tipo', p => p.Kind], ['Processos', p => p.Count], ['RAM', p => size(p.Ram)]], mem.top)),
    card('Análise de partidas', row('Analisar as partidas', 'Enquanto um jogo roda, o Hippo anota CPU, placa e RAM e diz o que segurou o FPS.', sw(ses.enabled, on => call('sessions.option', { key: 'enabled', on }))),
      row('Medir o FPS', ses.fpsSupported ? null : 'O medidor de FPS precisa do Windows rodando como administrador.', sw(ses.fpsOn, on => call('sessions.option', { key: 'fps', on }))),
      ses.history.length ? table([['Partida', r => h('span', {}, h('b', {}, r.game), h('div', { class: 'dim' }, when(r.start) + ' · ' + r.minutes + ' min'))],
        ['Veredito', r => h('span', {}, h('b', {}, r.verdict), h('div', { class: 'dim' }, r.tip))]], ses.history) : h('p', { class: 'dim' }, 'Nenhuma partida analisada ainda.')));
});

// ---------- Jogos ----------
// formulário a partir de [campo, rótulo, opções]: opções = null (sim/não), 'n' (número) ou lista de nomes
function form(values, fields) {
  const inputs = {};
  const el = h('div', { class: 'kv' }, fields.flatMap(([k, label, opts]) => {
    let i;
    if (opts === null) i = h('input', { type: 'checkbox', checked: !!values[k] });
    else if (opts === 'n') i = h('input', { type: 'number', value: values[k] });
    else i = h('select', {}, opts.map((o, n) => h('option', { value: n + (opts.base || 0), selected: n + (opts.base || 0) === values[k] }, o)));
    inputs[k] = i;
    return [h('span', {}, label), h('span', {}, i)];
  }));
  el.read = () => Object.assign({}, values, Object.fromEntries(Object.entries(inputs).map(([k, i]) => [k, i.type === 'checkbox' ? i.checked : +i.value])));
  return el;
}
const qualities = ['Baixa', 'Média', 'Alta', 'Épica'], windowModes = ['Tela cheia', 'Janela sem borda', 'Janela'];
const reflex = Object.assign(['Desligado (sem NVIDIA)', 'Desligado', 'Ligado', 'Ligado + Boost'], { base: -1 });
const fnFields = [['Perf', 'Modo Desempenho', null], ['Fps', 'Limite de FPS (0 = sem)', 'n'], ['LobbyFps', 'FPS no lobby', 'n'], ['Res3D', 'Resolução 3D (%)', 'n'],
  ['View', 'Distância de visão', qualities], ['Effects', 'Efeitos e sombras', qualities], ['Textures', 'Texturas', qualities], ['Window', 'Modo de tela', windowModes], ['Reflex', 'NVIDIA Reflex', reflex],
  ['VSync', 'VSync', null], ['MotionBlur', 'Desfoque de movimento', null], ['Grass', 'Grama', null], ['ShowFps', 'Mostrar FPS', null], ['MultiThread', 'Renderização multithread', null],
  ['Headphones3D', 'Áudio 3D', null], ['Hdr', 'HDR', null], ['MouseAccelOff', 'Sem aceleração do mouse', null], ['ResX', 'Largura', 'n'], ['ResY', 'Altura', 'n']];
const vlFields = [['Quality', 'Qualidade gráfica', qualities], ['Window', 'Modo de tela', windowModes], ['VSync', 'VSync', null], ['Letterbox', 'Letterbox', null],
  ['Extras', 'Sem bloom e distorção', null], ['ResX', 'Largura', 'n'], ['ResY', 'Altura', 'n']];
let netGame = 'fn';
const issues = list => list.length ? h('ul', {}, list.map(i => h('li', {}, h('b', {}, i.Title), ' · ', h('span', { class: 'dim' }, i.Why)))) : h('p', { class: 'ok' }, 'Nada custando FPS na config.');
const status = d => h('p', { class: 'dim' }, (d.installed ? 'Instalado' : 'Não encontrado') + ' · ' + (d.running ? 'aberto agora' : 'fechado') + ' · ' +
  (d.config ? 'config encontrada' : 'sem config (abra o jogo uma vez)') + (d.backup ? ' · backup guardado' : ''));
page('games', 'Jogos', async el => {
  const [fn, vl, games, net] = await Promise.all([call('fn.get'), call('vl.get'), call('games.list'), call('net.regions', { game: netGame })]);
  const again = () => show('games', true);
  const ok = msg => () => { toast({ title: 'Pronto', msg, kind: 'ok' }); again(); };
  const fnForm = form(fn.settings, fnFields), vlForm = form(vl.settings, vlFields);
  const fill = (f, box) => v => { const n = form(v, f === 'fn' ? fnFields : vlFields); box.replaceChildren(n); box.form = n; };
  const fnBox = h('div', {}, fnForm), vlBox = h('div', {}, vlForm); fnBox.form = fnForm; vlBox.form = vlForm;
  const boostFn = h('input', { type: 'checkbox' }), boostVl = h('input', { type: 'checkbox' });
  el.append(
    card('Fortnite', status(fn),
      row('Config só leitura', 'O jogo não desfaz o que você salvou.', sw(fn.readOnly, on => call('fn.readonly', { on }))),
      fn.eac ? row(fn.eac, 'O jogo não abre sem ele.', btn('Religar', () => call('fn.eacfix').then(ok('Easy Anti-Cheat religado.')))) : null,
      h('h2', {}, 'O que está pesando'), issues(fn.issues), fn.issues.length ? btn('Corrigir tudo', () => call('fn.fix').then(ok('Config corrigida e salva.')), 'main') : null,
      h('h2', {}, 'Configurações'), h('div', {}, ['Mais FPS', 'Equilibrado', 'Qualidade'].map((t, i) => btn(t, () => call('fn.preset', { which: i }).then(fill('fn', fnBox))))), fnBox,
      btn('Salvar', () => call('fn.save', { settings: fnBox.form.read() }).then(ok('Config do Fortnite salva.')), 'main'),
      fn.backup ? btn('Voltar o backup', () => call('fn.restore').then(ok('Config original de volta.'))) : null,
      h('div', {}, h('label', {}, boostFn, ' com Boost'), btn('Abrir o Fortnite', () => call('fn.launch', { boost: boostFn.checked }))),
      h('h2', {}, 'Ajustes do Windows pro Fortnite'), fn.tweaks.map(t => tweakRow(t))),
    card('Valorant', status(vl), vl.pod ? h('p', {}, 'Servidor que a Riot te deu por último: ' + vl.pod) : null,
      row('Config só leitura', null, sw(vl.readOnly, on => call('vl.readonly', { on }))),
      h('h2', {}, 'Vanguard'), vl.vanguard.map((v, i) => row(v.title, v.detail, v.ok ? h('span', { class: 'ok' }, '✓') : v.fixText ? btn(v.fixText, () => call('vl.vgfix', { index: i }).then(ok(v.title + ': religado.'))) : h('span', { class: 'warn' }, '!'))),
      btn('Destravar Riot Client', async () => toast({ title: 'Riot Client', msg: (await call('vl.killriot')) + ' processos fechados', kind: 'ok' })),
      h('h2', {}, 'O que está pesando'), issues(vl.issues),
      h('h2', {}, 'Configurações'), btn('Perfil competitivo', () => call('vl.competitive').then(fill('vl', vlBox))), vlBox,
      btn('Salvar', async () => { const n = await call('vl.save', { settings: vlBox.form.read() }); ok('Config salva em ' + n + ' conta(s).')(); }, 'main'),
      vl.backup ? btn('Voltar o backup', () => call('vl.restore').then(ok('Config original de volta.'))) : null,
      h('div', {}, h('label', {}, boostVl, ' com Boost'), btn('Abrir o Valorant', () => call('vl.launch', { boost: boostVl.checked }))),
      h('h2', {}, 'Miras'), table([['', c => h('span', { style: 'display:inline-block;width:14px;height:14px;border-radius:50%;background:' + c.colour })],
        ['Mira', c => h('span', {}, h('b', {}, c.name), h('div', { class: 'dim' }, c.note))], ['Código', c => h('input', { type: 'text', value: c.code, readonly: true, onclick: e => e.target.select() })]], vl.crosshairs),
      h('h2', {}, 'Ajustes do Windows pro Valorant'), vl.tweaks.map(t => tweakRow(t))),
    netCard(net),
    card('Seus jogos', h('p', { class: 'dim' }, 'O Boost automático e o Modo Foco seguem também estes jogos.'),
      games.map(g => row(g, null, btn('Tirar', () => call('games.remove', { path: g }).then(again)))),
      (() => { const i = h('input', { type: 'text', placeholder: 'C:\\Jogos\\MeuJogo\\jogo.exe', style: 'width:60%' });
        return h('div', {}, i, btn('Adicionar', () => call('games.add', { path: i.value }).then(again), 'main')); })()));
});
// conexão: regiões, qualidade, ping ao vivo, rota e roteador
function netCard(net) {
  const box = h('div'), out = h('div'), live = h('div');
  const regions = d => box.replaceChildren(table([['Região', r => h('span', {}, h('b', {}, r.name), h('div', { class: 'dim' }, r.city))],
    ['Ping', r => r.testing ? 'testando…' : r.ms > 0 ? r.ms + ' ms' + (d.best === r.id ? ' ★' : '') : r.ms < 0 ? 'sem resposta' : '-'],
    ['', r => h('span', {}, btn('Qualidade', async () => { const q = await call('net.quality', { game: netGame, region: r.id }); out.replaceChildren(quality(q)); }),
      netGame === 'fn' ? btn('Rota', () => trace(r.id)) : null, netGame === 'fn' ? sw(false, on => call('net.live', { region: r.id, on })) : null)]], d.regions),
    h('p', { class: 'dim' }, 'Conexão: ' + (d.connection || '-')));
  const quality = q => card(q.Region || q.Host, h('div', { class: 'big' }, q.Verdict || (q.Avg + ' ms')),
    kv([['Média', q.Avg + ' ms'], ['Mín / máx', q.Min + ' / ' + q.Max + ' ms'], ['Jitter', q.Jitter + ' ms'], ['Perda', q.Lost + ' de ' + q.Sent]]), q.Tip ? h('p', { class: 'dim' }, q.Tip) : null);
  async function trace(region) {
    const list = h('ol');
    out.replaceChildren(card('Rota', list));
    evts.hop = hp => list.append(h('li', {}, (hp.Host || hp.Ip || '*') + ' · ' + (hp.Avg < 0 ? 'sem resposta' : hp.Avg + ' ms')));
    const r = await call('net.trace', { region });
    out.append(h('p', { class: ['err', 'warn', 'ok', 'ok'][r.level] }, r.verdict));
  }
  evts.regions = regions;
  evts.live = d => live.replaceChildren(h('p', {}, 'Ao vivo · ' + d.region + ': ' + (d.cur > 0 ? d.cur + ' ms' : 'perdido') + ' · média ' + d.avg + ' ms · jitter ' + d.jitter + ' ms · perda ' + d.loss.toFixed(0) + '%'),
    spark(d.samples.map(x => Math.min(100, x < 0 ? 100 : x))));
  regions(net);
  const pick = h('select', { onchange: e => { netGame = e.target.value; show('games', true); } }, [['fn', 'Fortnite'], ['vl', 'Valorant']].map(([v, t]) => h('option', { value: v, selected: v === netGame }, t)));
  return card('Conexão', h('div', {}, pick, btn('Testar regiões', () => call('net.test', { game: netGame }).then(regions), 'main'),
    btn('Testar o roteador', async () => { const r = await call('net.gateway'); out.replaceChildren(quality(Object.assign(r.quality, { Region: 'Roteador ' + r.gateway }))); })), box, live, out);
}

// ---------- Sistema ----------
page('system', 'Sistema', async el => {
  const [boot, apps] = await Promise.all([call('startup.list'), call('debloat.list')]);
  const again = () => show('system', true);
  const picks = {};
  const result = h('div');
  const test = (label, cmd, args, view) => btn(label, async () => { result.replaceChildren(h('p', { class: 'dim' }, 'Testando…')); try { result.replaceChildren(view(await call(cmd, args && args()))); } catch (e) { result.replaceChildren(); } });
  const secs = h('select', {}, [5, 10, 30].map(n => h('option', { value: n, selected: n === 10 }, n + ' s')));
  el.append(
    card('Inicialização do Windows', boot.length ? boot.map(e => row(
      h('span', {}, e.icon ? h('img', { src: e.icon, width: 16, height: 16 }) : null, ' ', e.name, e.essential ? h('span', { class: 'badge' }, 'essencial') : null),
      (e.publisher ? e.publisher + ' · ' : '') + e.location + ' · ' + e.command,
      sw(e.enabled, on => call('startup.set', { location: e.location, name: e.key, enabled: on })))) : h('p', { class: 'dim' }, 'Nada abre junto com o Windows.')),
    card('Apps que vêm com o Windows', apps.filter(x => x.Installed).map(x => {
      picks[x.Package] = h('input', { type: 'checkbox' });
      return row(x.Name, x.Note, picks[x.Package]);
    }), apps.some(x => x.Installed) ? btn('Remover selecionados', () => call('debloat.remove', { packages: Object.keys(picks).filter(k => picks[k].checked) }), 'main')
      : h('p', { class: 'dim' }, 'Nenhum app da lista está instalado.')),
    card('Testes de especialista',
      test('Placa de vídeo e PCIe', 'expert.gpu', null, g => card('Placa de vídeo', kv([['Placas', g.gpus.join(', ') || 'não identificadas'],
        ['PCIe', g.link.Width > 0 ? 'x' + g.link.Width + ' de x' + g.link.WidthMax + ' · geração ' + g.link.Gen + ' de ' + g.link.GenMax : 'não medido'],
        ['Resizable BAR', g.link.Rebar === null ? 'não medido' : yes(g.link.Rebar)],
        ['Monitor na porta certa', g.wrongPort ? h('span', { class: 'err' }, 'não: o monitor está na placa ' + g.primary + ', ligue na ' + g.dedicated) : 'sim ou não medido']]))),
      h('span', {}, secs, test('Latência', 'expert.latency', () => ({ seconds: +secs.value }), r => card(r.Verdict, kv([['Média', r.Avg + ' µs'], ['99%', r.P99 + ' µs'], ['Máximo', r.Max + ' µs'], ['Picos', r.Spikes], ['Amostras', r.Samples]]), h('p', { class: 'dim' }, r.Tip)))),
      test('Disco', 'expert.disk', null, r => card(r.Verdict || 'Disco', kv([['Disco', r.Drive], ['Escrita', r.WriteMBs + ' MB/s'], ['Leitura', r.ReadMBs + ' MB/s']]))),
      test('Bufferbloat', 'expert.bloat', null, r => card((r.Grade ? 'Nota ' + r.Grade + ' · ' : '') + r.Verdict, kv([['Ping parado', r.Idle + ' ms'], ['Ping com download', r.Loaded + ' ms'], ['Aumento', r.Extra + ' ms'], ['Download', r.Mbps + ' Mb/s']]), h('p', { class: 'dim' }, r.Tip))),
      test('Reiniciar o driver de vídeo', 'expert.restartgpu', null, n => h('p', {}, n + ' placa(s) reiniciada(s).')),
      result));
});

// ---------- Automações e processos ----------
const prios = [[0, 'Padrão'], [1, 'Baixa'], [5, 'Abaixo do normal'], [2, 'Normal'], [6, 'Acima do normal'], [3, 'Alta']];
page('auto', 'Automações e processos', async el => {
  const [au, la] = await Promise.all([call('auto.list'), call('lasso.get')]);
  const again = () => show('auto', true);
  const f = { exe: h('input', { type: 'text', placeholder: 'jogo.exe' }), priority: h('select', {}, prios.map(([v, t]) => h('option', { value: v }, t))),
    cpu: h('select', {}, [[0, 'Todos os núcleos'], [1, 'Só núcleos P'], [2, 'Sem o núcleo 0']].map(([v, t]) => h('option', { value: v }, t))),
    io: h('input', { type: 'checkbox' }), noEco: h('input', { type: 'checkbox' }) };
  const edit = r => { f.exe.value = r.exe; f.priority.value = r.priority; f.cpu.value = r.cpu; f.io.checked = r.io; f.noEco.checked = r.noEco; };
  const opt = (key, label, desc, on) => row(label, desc, sw(on, v => call('lasso.option', { key, on: v })));
  el.append(
    card('Automações', btn('Ligar as recomendadas', async () => { toast({ title: 'Automações', msg: (await call('auto.recommended')) + ' ligadas', kind: 'ok' }); again(); }, 'main'),
      au.all.map(x => row(h('span', {}, x.name, x.pro ? h('span', { class: 'badge pro' }, 'PRO') : null),
        h('span', {}, x.desc, h('div', {}, (x.last ? 'Última vez: ' + when(x.last) : '') + (x.next ? ' · próxima: ' + when(x.next) : ''))),
        h('span', {}, x.interval ? h('select', { onchange: e => call('auto.every', { id: x.id, min: +e.target.value }).then(again) },
            x.options.map(m => h('option', { value: m, selected: m === x.every }, m < 60 ? m + ' min' : m < 1440 ? m / 60 + ' h' : m / 1440 + ' dia(s)'))) : null,
          x.runs ? btn('Rodar agora', async () => { toast({ title: x.name, msg: await call('auto.run', { id: x.id }), kind: 'ok' }); again(); }) : null,
          sw(x.on, on => call('auto.set', { id: x.id, on }).then(again))))),
      h('h2', {}, 'O que rodou'), au.history.length ? table([['Quando', l => l[0]], ['Automação', l => l[1]], ['Resultado', l => l[2]]], au.history) : h('p', { class: 'dim' }, 'Nada ainda.')),
    card('Regras de processo', h('p', { class: 'dim' }, la.cpu),
      table([['Programa', r => r.exe], ['Prioridade', r => r.priorityName], ['Núcleos', r => r.cpuName], ['Disco alto', r => yes(r.io)], ['Sem modo eco', r => yes(r.noEco)],
        ['', r => h('span', {}, btn('Editar', () => edit(r)), btn('Tirar', () => call('lasso.remove', { exe: r.exe }).then(again)))]], la.rules),
      h('div', { class: 'kv' }, h('span', {}, 'Programa'), f.exe, h('span', {}, 'Prioridade'), f.priority, h('span', {}, 'Núcleos'), f.cpu,
        h('span', {}, 'Prioridade alta de disco'), f.io, h('span', {}, 'Fora do modo eficiência'), f.noEco),
      btn('Salvar regra', () => call('lasso.set', { exe: f.exe.value, priority: +f.priority.value, cpu: +f.cpu.value, io: f.io.checked, noEco: f.noEco.checked }).then(again), 'main')),
    card('Modo Foco', opt('focus', 'Modo Foco', 'Com um jogo aberto: jogo em prioridade alta e fora do modo eficiência.', la.focus),
      opt('proBalance', 'Segurar quem pesa', 'Programa de fundo que passa de 8% de CPU fica em prioridade baixa até se acalmar.', la.proBalance),
      opt('launchers', 'Launchers quietos', 'Epic, Steam, Riot e outros em prioridade baixa enquanto você joga.', la.launchers),
      la.hybrid ? opt('pcores', 'Jogo só nos núcleos P', null, la.pcores) : null,
      h('p', { class: 'dim' }, la.game ? 'Focando em ' + la.game + '. Segurando: ' + (la.contained.join(', ') || 'ninguém') : 'Nenhum jogo em foco agora.')));
});

// ---------- Conta ----------
const plans = { free: 'Grátis', keygen: 'Key do PC', monthly: 'Mensal' };
const statuses = { none: 'Sem key', checking: 'Conferindo…', active: 'Ativa', invalid: 'Inválida', expired: 'Vencida', revoked: 'Desativada', relogin: 'Entre com o Discord de novo',
  offline: 'Sem conexão com o servidor', error: 'Não deu pra conferir' };
page('account', 'Conta', async el => {
  const d = await call('account.get');
  const lic = d.license;
  badge(lic);
  const again = () => show('account', true);
  const key = h('input', { type: 'text', placeholder: 'HIPPO-XXXXX-XXXXX-XXXXX-XXXXX ou IXNERO-...', style: 'width:70%' });
  const hwid = h('input', { type: 'text', value: d.hwid, readonly: true, onclick: e => e.target.select() });
  el.append(
    card('Discord', d.user ? row(h('span', {}, h('img', { src: d.user.avatar, width: 32, height: 32, style: 'border-radius:50%;vertical-align:middle' }), ' ', d.user.name), 'ID ' + d.user.id,
        btn('Sair', () => call('account.logout').then(again)))
      : h('div', {}, h('p', { class: 'dim' }, 'Entre com o Discord pra usar a sua assinatura.'),
        btn('Entrar com Discord', () => call('account.login').then(again), 'main'), btn('Cancelar', () => call('account.cancel')))),
    card('Este PC', row('ID do PC', 'Mande este código pra receber uma key deste PC.', hwid)),
    card('Plano', kv([['Plano', lic.pro ? 'PRO · ' + (plans[lic.plan] || lic.plan) : 'Grátis'], ['Situação', (statuses[lic.status] || lic.status) + (lic.offline ? ' (sem conexão, usando a última conferência)' : '')],
        ['Key', lic.key || '-'], ['Validade', lic.lifetime ? 'vitalícia' : when(lic.expires)]]), lic.reason ? h('p', { class: 'warn' }, lic.reason) : null,
      h('div', {}, key, btn('Ativar', () => call('license.activate', { key: key.value }).then(again), 'main')),
      lic.key ? btn('Remover', () => call('license.remove').then(again)) : null, lic.key ? btn('Verificar de novo', () => call('license.recheck').then(again)) : null));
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
