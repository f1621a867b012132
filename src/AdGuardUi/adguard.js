(()=>{const $=s=>document.querySelector(s),m=t=>{$('#m').textContent=t};let listen=null,schutz=null,abgleich=null;
function el(tag,text){const e=document.createElement(tag);if(text!=null)e.textContent=text;return e}
function knopf(text,f){const b=el('button',text);b.type='button';b.addEventListener('click',f);return b}
async function senden(pfad,body){if(!confirm('Änderung wirklich ausführen? Sie gilt am Kinderserver.')){laden();return}
 const r=await fetch(pfad,{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(Object.assign(body,{bestaetigung:true}))});
 const j=await r.json().catch(()=>({}));m(r.ok?(j.nachricht||'Gespeichert und zurückgelesen.'):(j.fehler||('Fehler '+r.status)));laden()}
async function holen(pfad){const r=await fetch(pfad,{cache:'no-store'});const j=await r.json().catch(()=>({}));
 if(!r.ok){m(j.status==='nicht-eingerichtet'?j.hinweis:(j.fehler||('Fehler '+r.status)));return null}return j}
function liste(ziel,eintraege){const u=$(ziel);u.replaceChildren();if(!eintraege.length)u.appendChild(el('li','Keine eigenen Einträge.'));
 for(const e of eintraege){const li=el('li',e.domain+' · '+(e.kind?'nur '+e.kind:'beide Kinder')+(e.bis?' · bis '+new Date(e.bis).toLocaleString('de-DE'):'')+' ');
  li.appendChild(knopf('Entfernen',()=>senden('/api/adguard/regeln',{aktion:'entfernen',art:e.art,domain:e.domain,id:e.id,revision:listen.revision})));u.appendChild(li)}}
function zeigeListen(j){listen=j;$('#hinweis').textContent=j.serverName+': '+j.hinweis+' '+j.ablaufZustand;liste('#sperrliste',j.sperrliste);liste('#freigabeliste',j.freigabeliste);
 const k=$('#kind'),g=$('#geraet');k.replaceChildren(el('option','beide Kinder'));k.firstChild.value='';g.replaceChildren();
 for(const n of j.proKind.kinder){const o=el('option',n);o.value=n;g.appendChild(o);if(j.proKind.eingeschaltet){const o2=el('option','nur '+n);o2.value=n;k.appendChild(o2)}}}
function zeigeSchutz(j){schutz=j;const d=$('#kinderschutz');d.replaceChildren(el('p',(j.hauptschalter?'Schutz an':'Schutz aus')+' · '+j.hinweis));
 for(const s of j.schalter){const l=el('label');const c=document.createElement('input');c.type='checkbox';c.checked=s.ist;
  c.addEventListener('change',()=>senden('/api/adguard/kinderschutz',{feld:s.feld,wert:c.checked,revision:schutz.revision}));l.append(c,document.createTextNode(' '+s.titel));d.appendChild(l)}}
function zeigeAbgleich(j){abgleich=j;const d=$('#abgleich');const t=el('table');const kopf=el('tr');for(const h of['Bereich','Eintrag','Soll','AdGuard','Stand'])kopf.appendChild(el('th',h));t.appendChild(kopf);
 for(const z of j.zeilen){const r=el('tr');for(const v of[z.bereich,z.titel,z.soll,z.ist,z.status])r.appendChild(el('td',v));t.appendChild(r)}
 d.replaceChildren(el('p',j.gleich?'Soll und AdGuard stimmen überein.':'Soll und AdGuard weichen ab.'),t);for(const h of j.hinweise)d.appendChild(el('p',h));
 if(!j.gleich)d.appendChild(knopf('AdGuard-Stand als Soll übernehmen',()=>senden('/api/adguard/abgleich',{aktion:'ist-uebernehmen',revision:abgleich.revision})))}
function zeigeDienste(j){const d=$('#dienste');d.replaceChildren(el('p',j.serverName+' · gilt für '+(j.betroffeneGeraete.join(', ')||'keine Geräte')));
 for(const x of j.dienste){const l=el('label');const c=document.createElement('input');c.type='checkbox';c.checked=x.gesperrt;
  c.addEventListener('change',async()=>{if(!confirm('„'+x.name+'“ '+(c.checked?'sperren':'freigeben')+'? Das gilt für beide Kinder.')){c.checked=!c.checked;return}
   const r=await fetch('/api/dienste',{method:'POST',headers:{'Content-Type':'application/json','X-Cockpit-Token':j.csrfToken},body:JSON.stringify({dienstId:x.id,gesperrt:c.checked,revision:j.revision,bestaetigung:true})});
   const a=await r.json().catch(()=>({}));m(a.nachricht||('Fehler '+r.status));laden()});
  l.append(c,document.createTextNode(' '+x.name));d.appendChild(l)}}
async function laden(){const a=await holen('/api/adguard/regeln');if(a)zeigeListen(a);const b=await holen('/api/adguard/kinderschutz');if(b)zeigeSchutz(b);
 const c=await holen('/api/adguard/abgleich');if(c)zeigeAbgleich(c);
 const r=await fetch('/api/dienste',{cache:'no-store'});const d=await r.json().catch(()=>({}));if(r.ok)zeigeDienste(d);else $('#dienste').textContent=d.nachricht||('Nicht verfügbar ('+r.status+')')}
$('#neu').addEventListener('submit',ev=>{ev.preventDefault();if(!listen)return;const b={aktion:'hinzufuegen',art:$('#art').value,domain:$('#domain').value.trim(),revision:listen.revision};
 if($('#kind').value)b.kind=$('#kind').value;if($('#dauer').value)b.minuten=Number($('#dauer').value);senden('/api/adguard/regeln',b)});
$('#auswerten').addEventListener('click',async()=>{const j=await holen('/api/adguard/auswertung?geraet='+encodeURIComponent($('#geraet').value)+'&zeitraum='+$('#zeitraum').value);if(!j)return;
 const d=$('#auswertung');d.replaceChildren(el('p',j.geraet+' ('+j.zeitraum+'): '+j.anfragen+' Anfragen, '+j.blockiert+' blockiert'+(j.hinweis?' · '+j.hinweis:'')));
 const u=el('ul');for(const t of j.topBlockiert)u.appendChild(el('li',t.domain+' · '+t.anzahl+'× · '+t.grund));d.appendChild(u)});
laden();})();
