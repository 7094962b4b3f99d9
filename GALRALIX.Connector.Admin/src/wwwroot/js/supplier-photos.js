// Supplier photos: the supplier settings editor (showSettings) and the product-level search,
// preview and import that the photo editor opens (open).
window.supplierPhotos = (() => {
  const esc = s => String(s ?? '').replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]));

  async function showSettings() {
    const body = document.getElementById('supplier-settings-body');
    let suppliers;
    try { suppliers = (await ds.get('/api/media/suppliers/settings')).suppliers || []; }
    catch (e) { body.innerHTML = `<div class="notice error">${esc(e.message)}</div>`; return; }
    const row = s => `<tr><td><input class="sp-id" value="${esc(s.id)}" placeholder="fornecedor-a"></td><td><input class="sp-name" value="${esc(s.name)}"></td>
      <td><input class="sp-brands" value="${esc((s.brands || []).join(', '))}" placeholder="Marca A, Marca B"></td>
      <td><input class="sp-url" value="${esc(s.searchUrl)}" placeholder="https://fornecedor.pt/pesquisa?q={ref}"></td>
      <td><input class="sp-kind" value="${esc(s.kind || 'generic')}"></td><td><button class="btn secondary small sp-remove" type="button">Remover</button></td></tr>`;
    body.innerHTML = `<div class="table-scroll"><table><thead><tr><th>Identificador</th><th>Nome</th><th>Marcas</th><th>Endereço de pesquisa ({ref} = referência)</th><th>Tipo</th><th></th></tr></thead>
      <tbody id="sp-rows">${suppliers.map(row).join('')}</tbody></table></div>
      <p class="muted small">O identificador usa letras minúsculas, algarismos e hífenes. Tipo: generic, ou boss para sites que listam várias páginas de produto.</p>
      <div class="actions"><button class="btn secondary" type="button" id="sp-add">Adicionar fornecedor</button><button class="btn" type="button" id="sp-save">Guardar fornecedores</button></div><div id="sp-msg"></div>`;
    const rows = document.getElementById('sp-rows'), msg = document.getElementById('sp-msg');
    const wire = () => rows.querySelectorAll('.sp-remove').forEach(b => b.onclick = () => b.closest('tr').remove());
    wire();
    document.getElementById('sp-add').onclick = () => { rows.insertAdjacentHTML('beforeend', row({})); wire(); };
    document.getElementById('sp-save').onclick = async () => {
      const list = [...rows.querySelectorAll('tr')].map(tr => ({
        id: tr.querySelector('.sp-id').value.trim(), name: tr.querySelector('.sp-name').value.trim(),
        brands: tr.querySelector('.sp-brands').value.split(',').map(x => x.trim()).filter(Boolean),
        searchUrl: tr.querySelector('.sp-url').value.trim(), kind: tr.querySelector('.sp-kind').value.trim() || 'generic',
      }));
      try { await ds.post('/api/media/suppliers/settings', { suppliers: list }); ds.msg(msg, 'Fornecedores guardados.'); }
      catch (e) { ds.msg(msg, e.message, false); }
    };
  }

  // Renders the search into `container` for one product; `imported` runs after photos were added.
  async function open(container, product, imported) {
    let suppliers = [];
    try { suppliers = (await ds.get('/api/media/suppliers/settings')).suppliers || []; } catch { }
    if (!suppliers.length) {
      container.innerHTML = '<div class="notice">Nenhum fornecedor configurado. <a href="/Setup/PhotoSuppliers">Configurar fornecedores</a></div>';
      return;
    }
    const brand = (product.brand || '').toLowerCase();
    const preferred = suppliers.find(s => (s.brands || []).some(b => b.toLowerCase() === brand)) || suppliers[0];
    container.innerHTML = `<div class="row"><div><label>Fornecedor</label><select class="sp-supplier">${suppliers.map(s => `<option value="${esc(s.id)}" ${s === preferred ? 'selected' : ''}>${esc(s.name)}</option>`).join('')}</select></div>
      <div><label>Referência do fabricante</label><input class="sp-ref" value="${esc(product.parentKey)}"></div>
      <div><label>Link direto do produto (opcional)</label><input class="sp-link" type="url"></div></div>
      <div class="actions"><button class="btn sp-search" type="button">Procurar fotografias</button></div><div class="sp-msg"></div><div class="sp-results"></div>`;
    const q = s => container.querySelector(s), msg = q('.sp-msg');
    q('.sp-search').onclick = async () => {
      q('.sp-search').disabled = true;
      ds.msg(msg, 'A procurar no site do fornecedor…');
      try {
        const r = await ds.post('/api/media/suppliers/search', { parentKey: product.parentKey, supplierId: q('.sp-supplier').value, reference: q('.sp-ref').value, productUrl: q('.sp-link').value });
        ds.msg(msg, `${r.images.length} fotografia(s) encontradas em ${r.supplierName}.${r.warnings.length ? ' ' + r.warnings.join(' ') : ''}`, r.images.length > 0);
        results(r);
      } catch (e) { ds.msg(msg, e.message, false); }
      finally { q('.sp-search').disabled = false; }
    };

    function results(r) {
      const box = q('.sp-results');
      const colors = c => r.colors.map(x => `<option ${x === c ? 'selected' : ''}>${esc(x)}</option>`).join('');
      box.innerHTML = r.images.length ? `<div class="photo-list">${r.images.map(i => `<div class="photo" data-id="${esc(i.id)}"><img src="${esc(i.previewUrl)}" alt="" loading="lazy">
        <label><input type="checkbox" class="sp-pick"> Importar</label><div class="small muted">${esc(i.supplierColor || '')} ${esc(i.colorCode || '')}</div>
        <select class="sp-color">${colors(i.suggestedColor)}</select><label><input type="checkbox" class="sp-primary"> Principal</label></div>`).join('')}</div>
        <div class="actions"><button class="btn sp-import" type="button">Importar selecionadas</button></div>` : '';
      if (!r.images.length) return;
      box.querySelector('.sp-import').onclick = async () => {
        const images = [...box.querySelectorAll('.photo')].filter(p => p.querySelector('.sp-pick').checked)
          .map(p => ({ candidateId: p.dataset.id, color: p.querySelector('.sp-color').value, primary: p.querySelector('.sp-primary').checked }));
        if (!images.length) { ds.msg(msg, 'Selecione pelo menos uma fotografia.', false); return; }
        try {
          const result = await ds.post('/api/media/suppliers/import', { sessionId: r.sessionId, parentKey: product.parentKey, images });
          const failed = result.items.filter(x => x.error);
          ds.msg(msg, `${result.items.length - failed.length} fotografia(s) importadas.${failed.length ? ' Falhas: ' + failed.map(x => x.error).join(' | ') : ''}`, !failed.length);
          if (imported) imported();
        } catch (e) { ds.msg(msg, e.message, false); }
      };
    }
  }

  return { showSettings, open };
})();
