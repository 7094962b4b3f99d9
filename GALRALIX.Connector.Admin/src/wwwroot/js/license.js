// Licence page: status, activation request, activation with the licence file, recovery.
(() => {
  const $ = id => document.getElementById(id);
  const date = v => v ? new Date(v).toLocaleDateString('pt-PT') : '—';

  async function status() {
    try {
      const s = await ds.get('/api/license/status');
      const c = s.claims;
      $('license-title').textContent = s.isValid ? 'Licença ativa' : 'Licença não ativa';
      $('license-detail').textContent = s.message + (c ? ` · ${c.customer} · ${c.edition} · válida até ${date(c.expiresAtUtc)}` : '');
      $('license-badge').textContent = s.isValid ? 'Ativa' : 'Inativa';
      $('license-badge').className = 'badge ' + (s.isValid ? 'ok' : 'error');
      if (c && !$('license-store').value) $('license-store').value = c.storeUrl;
    } catch (e) {
      $('license-title').textContent = 'Não foi possível consultar a licença';
      $('license-detail').textContent = e.message;
    }
  }

  $('license-request-form').addEventListener('submit', async e => {
    e.preventDefault();
    try {
      const request = await ds.post('/api/license/request', { storeUrl: $('license-store').value });
      const text = JSON.stringify(request, null, 2);
      $('request-text').value = text;
      $('request-download').href = URL.createObjectURL(new Blob([text], { type: 'application/json' }));
      $('request-result').hidden = false;
      ds.msg($('request-msg'), 'Pedido criado. Envie-o ao fornecedor do ZGconnector.');
    } catch (x) { ds.msg($('request-msg'), x.message, false); }
  });

  $('request-copy').addEventListener('click', async () => {
    try { await navigator.clipboard.writeText($('request-text').value); }
    catch { $('request-text').select(); document.execCommand('copy'); }
    ds.msg($('request-msg'), 'Pedido copiado.');
  });

  $('license-file').addEventListener('change', async () => {
    const file = $('license-file').files[0];
    if (file) $('license-content').value = (await file.text()).trim();
  });

  $('license-activate').addEventListener('click', async () => {
    try {
      const r = await ds.post('/api/license/activate', { license: $('license-content').value });
      ds.msg($('license-msg'), r.message || 'Licença ativada.', r.isValid);
      await status();
    } catch (x) { ds.msg($('license-msg'), x.message, false); }
  });

  $('license-recover').addEventListener('click', async () => {
    if (!confirm('Será criada uma nova identificação de instalação e a licença atual deixa de valer neste computador. Continuar?')) return;
    try {
      await ds.post('/api/license/recover', { confirmNewInstallation: true });
      ds.msg($('recovery-msg'), 'Ativação recuperada. Gere um novo pedido de ativação.');
      await status();
    } catch (x) { ds.msg($('recovery-msg'), x.message, false); }
  });

  status();
})();
