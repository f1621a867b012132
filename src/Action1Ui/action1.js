(()=>{const $=s=>document.querySelector(s);
function el(tag,text,cls){const e=document.createElement(tag);if(text!=null)e.textContent=text;if(cls)e.className=cls;return e}
function liste(titel,l,zeile){const d=el('div');d.appendChild(el('p',titel+': '+(l.stand==='ok'?l.eintraege.length:l.stand)+(l.hinweis?' · '+l.hinweis:''),'k'));
 const u=el('ul');for(const x of l.eintraege)u.appendChild(el('li',zeile(x),x.kritisch?'rot':null));d.appendChild(u);return d}
function geraet(g){const d=el('section');d.appendChild(el('h2',g.name+(g.zuordnung?' – '+g.zuordnung.name:' – nicht zugeordnet')));
 d.appendChild(el('p',[g.status,'Kontakt '+g.letzterKontakt,g.osName||'',g.osVersion||'','Build '+g.build,'SN '+(g.seriennummer||'–')].join(' · '),'k'));
 d.appendChild(el('p','Updates: '+g.updatesAmpel.text,g.updatesAmpel.ampel));
 d.appendChild(liste('Fehlende Updates',g.updates,x=>x.name+' '+(x.kb||'')+' · '+x.schweregrad+(x.veroeffentlicht?' · '+x.veroeffentlicht:'')));
 if(g.schwachstellen)d.appendChild(liste('Schwachstellen',g.schwachstellen,x=>x.cve+' · CVSS '+(x.cvss||'–')+(x.software.length?' · '+x.software.join(', '):'')));
 for(const h of g.hinweise)d.appendChild(el('p','Hinweis: '+h.text,'gelb'));
 for(const a of g.aktionen)d.appendChild(el('p',a.titel+': '+a.status+' – '+a.grund,'k'));return d}
async function laden(){$('#stand').textContent='Lese Action1 …';const r=await fetch('/api/action1/geraete',{cache:'no-store'});
 if(!r.ok){$('#stand').textContent='Nicht verfügbar ('+r.status+')';return}const j=await r.json();
 $('#stand').textContent='Stand: '+j.status+(j.hinweis?' – '+j.hinweis:'')+' · abgerufen '+new Date(j.abgerufenUtc).toLocaleString('de-DE')+(j.diagnose?' · Anfragen letzte Minute '+j.diagnose.anfragenLetzteMinute+'/'+j.diagnose.maxProMinute:'');
 $('#geraete').replaceChildren(...j.geraete.map(geraet))}
laden();})();
