// Remote monitor page: pairing with the shop's monitor plugin, status, send now, disconnect and
// the QR code that pairs the Android app.
(() => {
  const $ = id => document.getElementById(id);
  const when = v => v ? new Date(v).toLocaleString('pt-PT') : '—';
  const say = (text, ok = true) => ds.msg($('remote-message'), text, ok);

  function show(s) {
    const state = $('remote-state');
    state.textContent = '';
    const lines = [
      s.enabled ? `Associado a ${s.site}` : 'Monitorização desligada',
      `Última tentativa: ${when(s.lastAttemptAt)}`,
      `Último envio com sucesso: ${when(s.lastSentAt)}`,
    ];
    if (s.lastError) lines.push(`Último erro: ${s.lastError}`);
    lines.forEach(text => { const p = document.createElement('div'); p.textContent = text; state.appendChild(p); });
    state.className = 'notice ' + (s.enabled && !s.lastError ? 'ok' : s.lastError ? 'error' : '');
    if (s.site && !$('remote-site').value) $('remote-site').value = s.site;
    $('remote-qr-create').disabled = !s.enabled;
    $('remote-send').disabled = $('remote-disconnect').disabled = !s.enabled;
  }

  async function load() {
    try { show(await ds.get('/api/remote-monitor/status')); } catch (e) { say(e.message, false); }
  }

  async function act(url, done) {
    try { show(await ds.post(url)); say(done); } catch (e) { say(e.message, false); }
  }

  $('remote-form').addEventListener('submit', async e => {
    e.preventDefault();
    try {
      show(await ds.post('/api/remote-monitor/pair', { site: $('remote-site').value.trim(), code: $('remote-code').value.trim() }));
      $('remote-code').value = '';
      say('Conector associado à loja.');
    } catch (x) { say(x.message, false); }
  });
  $('remote-send').addEventListener('click', () => act('/api/remote-monitor/send', 'Resumo enviado.'));
  $('remote-disconnect').addEventListener('click', () => {
    if (confirm('Desligar a monitorização remota desta loja?')) act('/api/remote-monitor/disconnect', 'Monitorização desligada.');
  });
  $('remote-qr-create').addEventListener('click', async () => {
    try {
      const m = await ds.post('/api/remote-monitor/mobile-code');
      const qr = $('remote-qr');
      qr.textContent = '';
      new QRCode(qr, { text: m.qrText, width: 256, height: 256 });
      $('remote-qr-code').textContent = `Código: ${m.code}`;
      $('remote-qr-expiry').textContent = `Válido até ${when(m.expiresAt)}`;
      $('remote-qr-panel').hidden = false;
    } catch (e) { say(e.message, false); }
  });

  load();
  setInterval(load, 30000);
})();
