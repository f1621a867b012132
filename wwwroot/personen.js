// Profilverwaltung über /api/familie: Namen werden als Text gesetzt, Änderungen mit Revision, Bestätigung und Prozess-Token.
'use strict';
(function () {
  const $ = id => document.getElementById(id);
  let familie = null, bearbeiten = null;

  async function senden(aenderung) {
    const r = await fetch('/api/familie', { method: 'POST', cache: 'no-store',
      headers: { 'Content-Type': 'application/json', 'X-Cockpit-Token': familie.csrfToken },
      body: JSON.stringify(Object.assign({ revision: familie.revision }, aenderung)) });
    const body = await r.json();
    if (!r.ok) throw new Error(body.nachricht || 'Änderung abgelehnt.');
    zeigen(body);
  }

  function formular(p) {
    bearbeiten = p;
    $('titel').textContent = p ? 'Person bearbeiten' : 'Person hinzufügen';
    $('name').value = p ? p.name : ''; $('rolle').value = p ? p.rolle : 'Kind'; $('ok').checked = false;
  }

  function zeigen(f) {
    familie = f;
    $('hinweis').textContent = f.hinweis;
    const tb = $('personen'); tb.replaceChildren();
    for (const p of f.personen) {
      const tr = document.createElement('tr');
      for (const t of [p.name, p.rolle]) { const td = document.createElement('td'); td.textContent = t; tr.appendChild(td); }
      const td = document.createElement('td');
      if (p.cloudBindingName === null) {
        const b = document.createElement('button'); b.type = 'button'; b.textContent = 'Bearbeiten';
        b.addEventListener('click', () => formular(p));
        const l = document.createElement('button'); l.type = 'button'; l.textContent = 'Löschen';
        l.addEventListener('click', () => {
          if (confirm('Profil „' + p.name + '“ löschen?'))
            senden({ aktion: 'loeschen', id: p.id, name: null, rolle: null, bestaetigung: true }).catch(e => { $('meldung').textContent = e.message; });
        });
        td.append(b, ' ', l);
      }
      tr.appendChild(td); tb.appendChild(tr);
    }
  }

  $('person').addEventListener('submit', async ev => {
    ev.preventDefault(); $('meldung').textContent = '';
    const p = bearbeiten;
    try {
      await senden({ aktion: p ? 'bearbeiten' : 'hinzufuegen', id: p ? p.id : null, name: $('name').value,
        rolle: $('rolle').value, bestaetigung: $('ok').checked });
      formular(null);
    } catch (e) { $('meldung').textContent = e.message; }
  });
  $('neu').addEventListener('click', () => formular(null));

  fetch('/api/familie', { cache: 'no-store' }).then(async r => {
    const body = await r.json();
    if (!r.ok) throw new Error(body.nachricht || 'Profile nicht lesbar.');
    zeigen(body);
  }).catch(e => { $('meldung').textContent = e.message; });
})();
