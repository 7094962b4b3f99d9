// Shared helper of the admin pages: JSON calls to the service's API and status messages.
// State-changing calls carry the antiforgery token in the X-CSRF-TOKEN header.
window.ds = (() => {
  let token = null;
  async function csrf() {
    if (!token) token = (await call('GET', '/api/antiforgery/token')).requestToken;
    return token;
  }
  async function call(method, url, body, form) {
    const headers = {};
    if (method !== 'GET') headers['X-CSRF-TOKEN'] = await csrf();
    if (body !== undefined && !form) headers['Content-Type'] = 'application/json';
    const r = await fetch(url, { method, credentials: 'same-origin', headers, body: body === undefined ? undefined : form ? body : JSON.stringify(body) });
    const text = await r.text();
    let data = null;
    try { data = text ? JSON.parse(text) : null; } catch { data = text; }
    if (!r.ok) {
      // A failed reply says why in `error` or `message`; anything else gets the status code.
      const reason = data && typeof data === 'object' ? (data.error || data.message) : null;
      const error = new Error(reason || `O pedido falhou (${r.status}).`);
      error.status = r.status;
      error.data = data;
      throw error;
    }
    return data;
  }
  return {
    get: url => call('GET', url),
    post: (url, body) => call('POST', url, body ?? {}),
    put: (url, body) => call('PUT', url, body ?? {}),
    delete: url => call('DELETE', url),
    upload: (url, formData) => call('POST', url, formData, true),
    msg(el, text, ok = true) {
      el.textContent = text;
      el.classList.add('notice');
      el.classList.toggle('ok', !!ok);
      el.classList.toggle('error', !ok);
    },
  };
})();
