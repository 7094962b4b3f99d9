// Photo editor of a product: photos grouped per colour plus Unclassified; upload, order, primary,
// delete, classify, ownership state, sync to the shop, import of the shop's photos and the
// supplier search.
window.productPhotos = (() => {
  const UNCLASSIFIED = 'Unclassified';
  const esc = s => String(s ?? '').replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]));
  const enc = encodeURIComponent;
  let product, photos, editor;

  const colorOf = v => (v.color || '').trim() || 'Sem cor';
  const same = (a, b) => a.toLowerCase() === b.toLowerCase();

  function render(p, list) {
    product = p; photos = list || []; editor = document.getElementById('editor');
    editor.classList.remove('hidden');
    editor.innerHTML = `<div class="card"><div class="actions" style="margin-top:0"><span>Estado das fotografias: <strong id="pp-state"></strong></span>
      <button class="btn secondary" type="button" data-own="Imported">Marcar como importadas</button><button class="btn secondary" type="button" data-own="Managed">Gerir no conector (Managed)</button>
      <button class="btn" type="button" id="pp-sync">Sincronizar fotografias</button><button class="btn secondary" type="button" id="pp-import">Importar fotografias da loja</button>
      <button class="btn secondary" type="button" id="pp-supplier-open">Procurar no fornecedor</button></div>
      <div id="pp-msg"></div><div id="pp-supplier"></div><div id="pp-groups"></div></div>`;
    editor.querySelectorAll('[data-own]').forEach(b => b.onclick = () => act(() => ds.post(`/api/media/${enc(product.parentKey)}/ownership`, { state: b.dataset.own }), 'Estado das fotografias atualizado.'));
    editor.querySelector('#pp-sync').onclick = () => act(async () => {
      const r = await ds.post(`/api/media/${enc(product.parentKey)}/sync`);
      return `Fotografias sincronizadas: ${r.uploaded} enviadas, ${r.reused} reutilizadas, ${r.variationImages} variações atualizadas.`;
    });
    editor.querySelector('#pp-import').onclick = () => act(async () => {
      const r = await ds.post(`/api/media/${enc(product.parentKey)}/import-existing`);
      return `${r.imported} fotografia(s) importadas da loja, ${r.alreadyPresent} já existentes.${r.warnings.length ? ' ' + r.warnings.join(' ') : ''}`;
    });
    editor.querySelector('#pp-supplier-open').onclick = () => supplierPhotos.open(editor.querySelector('#pp-supplier'), product, reload);
    groups();
  }

  function groups() {
    editor.querySelector('#pp-state').textContent = product.mediaState;
    const colors = [...new Set(product.variants.map(colorOf))];
    photos.forEach(x => { if (!colors.some(c => same(c, x.color)) && !same(x.color, UNCLASSIFIED)) colors.push(x.color); });
    if (photos.some(x => same(x.color, UNCLASSIFIED))) colors.push(UNCLASSIFIED);
    const productColors = [...new Set(product.variants.map(colorOf))];
    editor.querySelector('#pp-groups').innerHTML = colors.map(color => {
      const list = photos.filter(x => same(x.color, color)).sort((a, b) => a.sortOrder - b.sortOrder);
      const foreign = !productColors.some(c => same(c, color));
      return `<div class="photo-group" data-color="${esc(color)}"><h3>${color === UNCLASSIFIED ? 'Por classificar' : esc(color)} <span class="badge">${list.length}</span></h3>
        <div class="photo-list">${list.map((x, i) => `<div class="photo ${x.isPrimary ? 'primary' : ''}" data-asset="${esc(x.assetId)}">
          <img src="/api/media/assets/${enc(x.assetId)}" alt="">${x.isPrimary ? '<span class="badge ok">Principal</span>' : ''}
          <div class="actions">${i > 0 ? '<button class="btn secondary small" data-move="-1" type="button">◀</button>' : ''}${i < list.length - 1 ? '<button class="btn secondary small" data-move="1" type="button">▶</button>' : ''}
          ${x.isPrimary ? '' : '<button class="btn secondary small" data-primary type="button">Principal</button>'}<button class="btn secondary small" data-delete type="button">Apagar</button></div>
          ${foreign ? `<select class="pp-target">${productColors.map(c => `<option>${esc(c)}</option>`).join('')}</select><button class="btn small" data-classify type="button">Classificar</button>` : ''}</div>`).join('') || '<span class="muted">Sem fotografias.</span>'}</div>
        ${color === UNCLASSIFIED ? '' : '<div class="actions"><input type="file" multiple accept="image/jpeg,image/png,image/webp"><button class="btn secondary" data-upload type="button">Carregar</button></div>'}</div>`;
    }).join('');
    editor.querySelectorAll('.photo-group').forEach(group => {
      const color = group.dataset.color, base = `/api/media/${enc(product.parentKey)}/${enc(color)}`;
      const ids = [...group.querySelectorAll('.photo')].map(p => p.dataset.asset);
      group.querySelectorAll('.photo').forEach((card, i) => {
        const id = card.dataset.asset, on = (sel, fn) => { const b = card.querySelector(sel); if (b) b.onclick = fn; };
        card.querySelectorAll('[data-move]').forEach(b => b.onclick = () => {
          const order = [...ids], j = i + Number(b.dataset.move);
          [order[i], order[j]] = [order[j], order[i]];
          act(() => ds.put(`${base}/order`, { assetIds: order }), 'Ordem guardada.');
        });
        on('[data-primary]', () => act(() => ds.put(`${base}/primary/${enc(id)}`), 'Fotografia principal definida.'));
        on('[data-delete]', () => confirm('Apagar esta fotografia desta cor?') && act(() => ds.delete(`${base}/${enc(id)}`), 'Fotografia apagada.'));
        on('[data-classify]', () => act(() => ds.post(`/api/media/${enc(product.parentKey)}/classify`, { assetId: id, color: card.querySelector('.pp-target').value }), 'Fotografia classificada.'));
      });
      const upload = group.querySelector('[data-upload]');
      if (upload) upload.onclick = () => {
        const files = group.querySelector('input[type=file]').files;
        if (!files.length) { say('Escolha pelo menos uma imagem.', false); return; }
        const form = new FormData();
        [...files].forEach(f => form.append('files', f, f.name));
        act(async () => `${(await ds.upload(`${base}/upload`, form)).assets.length} fotografia(s) carregadas.`);
      };
    });
  }

  function say(text, ok = true) { ds.msg(editor.querySelector('#pp-msg'), text, ok); }

  // Runs one call, reloads the product and its photos, then shows the call's outcome.
  async function act(call, done) {
    try {
      const r = await call();
      await reload();
      say(typeof r === 'string' ? r : done);
    } catch (e) { say(e.message, false); await reload().catch(() => { }); }
  }

  async function reload() {
    const r = await ds.get('/api/catalog/products/' + enc(product.parentKey));
    product = r.product; photos = r.photos || [];
    groups();
  }

  return { render };
})();
