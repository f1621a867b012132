// Lokale Kontenansicht: spricht nur mit der eigenen Instanz (fetch + JSON), Namen werden als Text gesetzt.
'use strict';
(function () {
  const $ = id => document.getElementById(id);
  let csrf = '', sitzung = null, familie = null, bearbeiten = null;

  function meldung(text, ok) { $('meldung').textContent = text || ''; $('meldung').className = ok ? 'm ok' : 'm'; }

  async function api(methode, pfad, daten) {
    const init = { method: methode, credentials: 'same-origin', cache: 'no-store', headers: {} };
    if (methode === 'POST') {
      init.headers['X-Cockpit-Token'] = csrf;
      if (daten !== undefined) { init.headers['Content-Type'] = 'application/json'; init.body = JSON.stringify(daten); }
    }
    const r = await fetch(pfad, init);
    let body = null;
    if (r.status !== 204) { try { body = await r.json(); } catch (e) { body = null; } }
    if (!r.ok) {
      if (r.status === 401 && pfad !== '/api/auth/login') zeigeAnmeldung();
      throw new Error(body && body.nachricht ? body.nachricht : 'Anfrage fehlgeschlagen (' + r.status + ').');
    }
    return body;
  }

  function zelle(zeile, text) { const td = document.createElement('td'); td.textContent = text; zeile.appendChild(td); return td; }

  function zeigeAnmeldung() {
    sitzung = null; csrf = '';
    $('bereich').hidden = true; $('anmelden').hidden = false;
  }

  async function laden() {
    sitzung = await api('GET', '/api/auth/session');
    csrf = sitzung.csrfToken;
    $('anmelden').hidden = true; $('bereich').hidden = false;
    $('wer').textContent = sitzung.account.loginName;
    $('rolle').textContent = sitzung.account.role;
    const eltern = sitzung.account.role === 'Eltern';
    $('eltern').hidden = !eltern;
    if (eltern) await kontenLaden();
    await familieLaden();
  }

  async function kontenLaden() {
    const k = await api('GET', '/api/konten');
    csrf = k.csrfToken;
    const tb = $('konten'); tb.replaceChildren();
    const auswahl = $('r-kind'); auswahl.replaceChildren();
    for (const a of k.accounts) {
      const tr = document.createElement('tr'); zelle(tr, a.loginName); zelle(tr, a.role); tb.appendChild(tr);
      if (a.role === 'Kind') { const o = document.createElement('option'); o.value = a.accountId; o.textContent = a.loginName; auswahl.appendChild(o); }
    }
  }

  async function familieLaden() {
    familie = await api('GET', '/api/familie');
    csrf = familie.csrfToken;
    $('hinweis').textContent = familie.hinweis;
    const eltern = sitzung.account.role === 'Eltern';
    const tb = $('personen'); tb.replaceChildren();
    for (const p of familie.personen) {
      const tr = document.createElement('tr'); zelle(tr, p.name); zelle(tr, p.rolle);
      const td = zelle(tr, '');
      if (eltern && p.cloudBindingName === null) {
        const b = document.createElement('button'); b.type = 'button'; b.textContent = 'Bearbeiten';
        b.addEventListener('click', () => formular(p)); td.appendChild(b);
        const l = document.createElement('button'); l.type = 'button'; l.className = 'zweit'; l.textContent = 'Löschen';
        l.addEventListener('click', () => loeschen(p)); td.appendChild(l);
      }
      tb.appendChild(tr);
    }
    if (eltern) {
      const tr = document.createElement('tr'); const td = document.createElement('td'); td.colSpan = 3;
      const b = document.createElement('button'); b.type = 'button'; b.textContent = 'Person hinzufügen';
      b.addEventListener('click', () => formular(null)); td.appendChild(b); tr.appendChild(td); tb.appendChild(tr);
    }
  }

  function formular(p) {
    bearbeiten = p;
    $('p-titel').textContent = p ? 'Person bearbeiten' : 'Person hinzufügen';
    $('p-name').value = p ? p.name : ''; $('p-rolle').value = p ? p.rolle : 'Kind'; $('p-ok').checked = false;
    $('person').hidden = false;
  }

  async function aendern(aenderung) {
    familie = await api('POST', '/api/familie', Object.assign({ revision: familie.revision }, aenderung));
    await familieLaden();
  }

  async function loeschen(p) {
    if (!confirm('Profil „' + p.name + '“ löschen?')) return;
    try { await aendern({ aktion: 'loeschen', id: p.id, name: null, rolle: null, bestaetigung: true }); meldung('Profil gelöscht.', true); }
    catch (e) { meldung(e.message); }
  }

  function absenden(id, aktion) {
    $(id).addEventListener('submit', async ev => {
      ev.preventDefault(); meldung('');
      try { await aktion(); } catch (e) { meldung(e.message); }
    });
  }

  absenden('anmelden', async () => {
    await api('POST', '/api/auth/login', { login: $('a-login').value, password: $('a-passwort').value });
    $('a-passwort').value = '';
    await laden();
  });

  absenden('kind-neu', async () => {
    await api('POST', '/api/konten', { login: $('k-login').value, password: $('k-passwort').value,
      currentPassword: $('k-eigen').value, bestaetigung: $('k-ok').checked });
    $('kind-neu').reset(); await kontenLaden(); meldung('Kindkonto angelegt.', true);
  });

  absenden('kind-passwort', async () => {
    await api('POST', '/api/konten/child-password', { accountId: $('r-kind').value, currentPassword: $('r-eigen').value,
      newPassword: $('r-neu').value, bestaetigung: $('r-ok').checked });
    $('kind-passwort').reset(); meldung('Passwort des Kindes zurückgesetzt.', true);
  });

  absenden('person', async () => {
    const p = bearbeiten;
    await aendern({ aktion: p ? 'bearbeiten' : 'hinzufuegen', id: p ? p.id : null, name: $('p-name').value,
      rolle: $('p-rolle').value, bestaetigung: $('p-ok').checked });
    $('person').hidden = true; meldung('Profil gespeichert.', true);
  });
  $('p-abbrechen').addEventListener('click', () => { $('person').hidden = true; });

  absenden('eigenes-passwort', async () => {
    await api('POST', '/api/auth/password', { currentPassword: $('e-alt').value, newPassword: $('e-neu').value });
    $('eigenes-passwort').reset(); zeigeAnmeldung(); meldung('Passwort geändert. Bitte neu anmelden.', true);
  });

  $('abmelden').addEventListener('click', async () => {
    try { await api('POST', '/api/auth/logout'); } catch (e) { meldung(e.message); }
    zeigeAnmeldung();
  });

  laden().catch(() => zeigeAnmeldung());
})();
