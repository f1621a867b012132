/*
 * Serves a German single-page parent interface: Seite returns the page markup, which has inline
 * styles, and the script in Js is served separately and loaded by the page's last script tag. The
 * markup only provides empty containers and the tab bar. The script fetches JSON from the preview,
 * relay and status endpoints, builds every row with its h() helper and writes the rows into those
 * containers. The script keeps demo state in S and relay state in R, and it switches to
 * real-device views once the relay reports at least one connected device. Seite(true) adds an
 * extra management tab by replacing placeholder comments in the shared markup.
 */
namespace FenvaRix;

/// <summary>
/// Holds only compile-time string constants and one builder method, with no fields that change, so
/// concurrent requests share nothing mutable. In Js, paint() rebuilds the overview and rules panels
/// on each render. Before rebuilding, it saves the schedule, rule and app editors whose form
/// carries data-dirty="1", then puts those saved nodes back in place of the fresh ones, so a
/// half-typed draft survives a refresh. The one exception is the key passed as discardPlan.
/// refreshIfIdle reloads every 20 seconds and skips the reload while a select or input has focus or
/// any form is dirty.
/// </summary>
internal static class VorschauPage {
  /// <summary>
  /// The data-tab value must equal the data-panel value of the section in MehrPanel. The script's
  /// show() hides every section whose data-panel differs from the clicked tab and calls mehr() only
  /// for the value "mehr". That call fills the panel, so any mismatch leaves the panel empty or
  /// never visible.
  /// </summary>
  private const string MehrTab = """<button role="tab" data-tab="mehr">Mehr</button>""";

  /// <summary>
  /// The raw literal carries a single $ prefix, so any brace added to this markup would open an
  /// interpolation hole. Literal braces would have to be doubled, or the prefix changed to $$. The
  /// rows with ids mehrDns, mehrAgent and mehrPersonen start as "Lade …" placeholders, and mehr()
  /// replaces them through set() from the status, agent and family endpoints. If a fetch fails,
  /// mehr() writes an error row instead. The superadmin row ships hidden, and mehr() unhides it
  /// only when the session endpoint reports the role superadmin.
  /// </summary>
  private const string MehrPanel = $"""
    <section data-panel="mehr" hidden><p class="sub">Verwaltung und bisherige Funktionen des Familien-Cockpits.</p>
    <h3>Verwaltung</h3><div class="group" id="mehrBereiche">
    <div class="item" data-bereich="adguard"><div class="l"><div class="t">AdGuard</div><div class="d">Eigene Sperr- und Freigabeliste, Kinderschutz-Schalter, Auswertung je Gerät, Abgleich Soll/Ist</div></div><a class="b" href="/adguard">Öffnen</a></div>
    <div class="item" data-bereich="action1"><div class="l"><div class="t">Geräte &amp; Updates (Action1)</div><div class="d">Inventar, fehlende Updates, Schwachstellen – nur lesen</div></div><a class="b" href="/action1">Öffnen</a></div>
    <div class="item" data-bereich="benachrichtigungen"><div class="l"><div class="t">Benachrichtigungen</div><div class="d">Telegram-Hinweise (nur ausgehend): Ereignisse, Ruhezeit, Testnachricht</div></div><a class="b" href="/benachrichtigungen">Öffnen</a></div>
    <div class="item" data-bereich="superadmin" hidden><div class="l"><div class="t">Superadmin</div><div class="d">Relay-Dienstzugang hinterlegen, testen oder entfernen</div></div><a class="b" href="/superadmin">Öffnen</a></div></div>
    <h3>DNS-Prüfung</h3><div class="group" id="mehrDns"><div class="item"><div class="l d">Lade …</div></div></div>
    <h3>Agent-Verbindung</h3><div class="group" id="mehrAgent"><div class="item"><div class="l d">Lade …</div></div></div>
    <h3>Personen</h3><div class="group" id="mehrPersonen"><div class="item"><div class="l d">Lade …</div></div></div>
    <h3>Bisheriges Cockpit</h3><div class="group"><div class="item" style="flex-wrap:wrap"><div class="l"><div class="t">Alle bisherigen Ansichten</div><div class="d">DNS-Prüfung im Detail, Web &amp; Dienste, Personen verwalten, Windows-Agent</div></div><a class="b" href="/mehr/index.html" data-mehr-alt>Öffnen</a></div></div></section>
    """;

  /// <summary>
  /// Seite depends on three exact substrings here: the two HTML comment placeholders inside nav and
  /// after the last section, and the literal title element. Editing any of them makes the matching
  /// Replace a silent no-op. The script looks up most containers by id, so a renamed id leaves that
  /// area stuck on its loading text. On load, only the overview section is visible and its tab is
  /// marked selected. The script then reads location.hash and calls show() only if a button with
  /// that data-tab exists. For example, "#zeit" opens the screen-time tab, while "#mehr" on the
  /// plain page matches nothing and stays on the overview.
  /// </summary>
  public const string Html = """
    <!doctype html>
    <html lang="de"><head><meta charset="utf-8"><link rel="icon" href="data:,"><meta name="viewport" content="width=device-width,initial-scale=1">
    <title>FamilyGuard</title>
    <style>
    :root{--bg:#f2f2f7;--card:#fff;--ink:#1d1d1f;--mute:#6e6e73;--line:#e5e5ea;--blue:#0062cc;--green:#34c759;--orange:#ff9500;--red:#ff3b30;--indigo:#5856d6;--okt:#1e7a34;--badt:#c00;--r:14px}
    @media (prefers-color-scheme:dark){:root{--bg:#000;--card:#1c1c1e;--ink:#f5f5f7;--mute:#98989d;--line:#38383a;--okt:#34c759;--badt:#ff453a}}
    *{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--ink);font:16px/1.4 -apple-system,BlinkMacSystemFont,"Segoe UI Variable","Segoe UI",system-ui,sans-serif}
    main{max-width:760px;margin:0 auto;padding:20px 16px 70px;overflow-wrap:anywhere}
    h1{font-size:32px;letter-spacing:-.02em;margin:6px 0 2px}.sub{color:var(--mute);margin:0 0 14px;font-size:14px}
    nav{display:flex;gap:4px;background:color-mix(in srgb,var(--ink) 7%,transparent);border-radius:10px;padding:3px;overflow-x:auto;position:sticky;top:0;z-index:2;backdrop-filter:blur(10px)}
    nav button{flex:1 0 auto;border:0;background:none;border-radius:8px;padding:8px 12px;font:inherit;font-size:14px;color:var(--ink);cursor:pointer;white-space:nowrap}
    nav button[aria-selected=true]{background:var(--card);box-shadow:0 1px 3px rgba(0,0,0,.12);font-weight:600}
    .badge{display:inline-block;min-width:18px;padding:0 5px;border-radius:9px;background:var(--red);color:#fff;font-size:12px;margin-left:4px}
    h3{font-size:13px;font-weight:400;text-transform:uppercase;color:var(--mute);margin:22px 16px 6px;letter-spacing:.02em}
    .group{background:var(--card);border-radius:var(--r);overflow:hidden}
    .item{display:flex;align-items:center;gap:12px;padding:11px 16px;min-height:48px;border-top:1px solid var(--line)}.item:first-child{border-top:0}
    .item .l{flex:1;min-width:0}.item .t{font-size:16px}.item .d{font-size:13px;color:var(--mute)}
    .foot{font-size:13px;color:var(--mute);margin:6px 16px 0}
    .ok{color:var(--okt);font-weight:600}.bad{color:var(--badt);font-weight:600}
    a.b{display:inline-block;text-decoration:none;line-height:20px}button.b,a.b{font:inherit;font-size:15px;border:0;border-radius:980px;padding:8px 14px;background:color-mix(in srgb,var(--ink) 7%,transparent);color:var(--ink);cursor:pointer;min-height:36px}
    button.p{background:var(--blue);color:#fff}button.no{color:var(--red)}button.red{background:var(--red);color:#fff}
    button:disabled{opacity:.45;cursor:default}
    button:focus-visible,select:focus-visible,input:focus-visible{outline:3px solid color-mix(in srgb,var(--blue) 55%,transparent);outline-offset:2px}
    select,input[type=time]{font:inherit;font-size:15px;border:0;background:color-mix(in srgb,var(--ink) 6%,transparent);color:var(--ink);border-radius:8px;padding:6px 8px}
    .who{display:flex;align-items:center;gap:12px;padding:14px 16px}
    .av{width:44px;height:44px;border-radius:50%;display:grid;place-items:center;color:#fff;font-weight:600;font-size:19px;flex:none}
    .ring{--p:0;--c:var(--green);width:84px;height:84px;border-radius:50%;background:conic-gradient(var(--c) calc(var(--p)*1%),var(--line) 0);display:grid;place-items:center;flex:none}
    .ring>div{width:68px;height:68px;border-radius:50%;background:var(--card);display:grid;place-items:center;text-align:center;font-size:11px;color:var(--mute)}.ring b{display:block;font-size:18px;color:var(--ink)}
    .state{display:flex;gap:16px;align-items:center;padding:0 16px 12px}.big{font-size:19px;font-weight:600}
    .row{display:flex;flex-wrap:wrap;gap:8px;padding:0 16px 14px}
    .bar{height:6px;border-radius:3px;background:var(--line);overflow:hidden;margin-top:4px}.bar>i{display:block;height:100%;background:var(--orange)}
    .dot{display:inline-block;width:9px;height:9px;border-radius:50%;margin-right:6px;background:var(--mute)}.dot.on{background:var(--green)}
    .note{background:color-mix(in srgb,var(--indigo) 12%,var(--card));border-radius:12px;padding:10px 14px;font-size:14px;margin-top:12px}
    .toast{position:fixed;left:50%;bottom:22px;transform:translateX(-50%);background:var(--ink);color:var(--bg);padding:10px 18px;border-radius:980px;font-size:14px;opacity:0;transition:.25s;pointer-events:none;max-width:90vw;text-align:center}.toast.s{opacity:1}
    details summary{cursor:pointer;color:var(--blue);font-size:14px;padding:0 16px 12px}
    [hidden]{display:none!important}
    .plan{margin:12px 0}.plan summary{padding:14px 16px;font-weight:600}.plan fieldset{min-width:0;margin:12px 16px;padding:12px;border:1px solid var(--line);border-radius:10px}
    .plan input[name=fensterName]{display:block;width:100%;font:inherit;border:1px solid var(--line);background:var(--bg);color:var(--ink);border-radius:8px;padding:8px}
    .plan-times,.plan-cats{display:flex;flex-wrap:wrap;gap:12px;margin:12px 0}.plan-cats label{display:flex;align-items:center;gap:5px;min-height:36px}.plan input[type=checkbox]{width:20px;height:20px}.plan .row{padding-top:14px}
    [data-rule] input[name=kategorieName]{display:block;width:100%;font:inherit;border:1px solid var(--line);background:var(--bg);color:var(--ink);border-radius:8px;padding:8px}
    [data-rule] .row{padding-top:14px}
    @media(max-width:450px){[data-rule] .item,#demoTools .item{flex-wrap:wrap}#demoTools .item .l{flex:1 1 100%}}
    /* CLS: Inhalt unter #kids erst zeigen, wenn die Kinderkarten stehen (neu erscheinende Inhalte verschieben nichts) */
    #kids:empty~*,#kids:has(>[data-laedt])~*{visibility:hidden}
    </style></head><body><main>
    <h1>Familie</h1><p class="sub" id="clock">…</p>
    <nav role="tablist">
    <button role="tab" data-tab="uebersicht" aria-selected="true">Übersicht</button>
    <button role="tab" data-tab="zeit">Bildschirmzeit</button>
    <button role="tab" data-tab="inhalte">Inhalte &amp; Apps</button>
    <button role="tab" data-tab="anfragen">Anfragen<span class="badge" id="badge" hidden></span></button>
    <button role="tab" data-tab="geraete">Geräte</button>
    <!--MEHR-TAB--></nav>
    <section data-panel="uebersicht"><div class="note" id="modusHinweis" hidden></div><div id="kids"></div>
    <div id="demoTools"><h3>Uhrzeit simulieren</h3><div class="group"><div class="item"><div class="l"><div class="t">Zum Ausprobieren</div><div class="d">Setzt die Simulation zurück</div></div>
    <button class="b" data-clk="jetzt">Jetzt</button><button class="b" data-clk="nachmittag">16 Uhr</button><button class="b" data-clk="samstag">Samstag</button></div></div>
    <div class="note"><b>Demo:</b> Bildschirmzeit ist hier Simulation mit dem echten Regelwerk. Echte Daten erscheinen, sobald ein Wächter-Gerät mit der Familie verbunden ist (Geräte › Mit Familie verbinden). „Inhalte &amp; Apps“ und „Geräte“ sind echt.</div></div></section>
    <section data-panel="zeit" hidden><div id="kategorieHinweise" class="note"></div><div id="regeln"></div></section>
    <section data-panel="inhalte" hidden><div id="inhalte"><p class="sub">Lade AdGuard …</p></div><div id="webfrei"></div></section>
    <section data-panel="anfragen" hidden><div id="anfragen"></div><div id="relayAnfragen"></div>
    <div id="demoWeb"><h3>Website anfragen · Kind-Seite ausprobieren</h3><p class="note" id="websiteHinweis">Nur Simulation, keine Gerätewirkung.</p>
    <form class="group plan" id="browseForm" novalidate>
    <div class="item"><label>Kind <select name="kind"><option value="lena">Lena</option><option value="paul">Paul</option></select></label></div>
    <div class="item"><label style="width:100%">Website <input name="adresse" required maxlength="2048" placeholder="z. B. wikipedia.org" autocomplete="off" autocapitalize="none" spellcheck="false" style="display:block;width:100%;min-width:0;font:inherit"></label></div>
    <div class="item"><label style="width:100%">Warum? (freiwillig) <input name="notiz" maxlength="200" placeholder="z. B. Für meine Hausaufgabe" style="display:block;width:100%;min-width:0;font:inherit"></label></div>
    <div class="row"><button class="b p" data-send-website>Website anfragen (Simulation)</button></div></form>
    <div id="websiteAnfragen"></div></div></section>
    <section data-panel="geraete" hidden><h3>Mit Familie verbinden</h3><div id="relayStatus" class="group"><div class="item"><div class="l d">Lade Familienverbindung …</div></div></div>
    <form class="group" id="kopplungForm" hidden style="margin-top:10px">
    <div class="item"><div class="l"><div class="t">Wächter-PC hinzufügen</div><div class="d">Erzeugt einen Einmalcode (10 Min. gültig). Auf dem Kinder-PC koppelt der Wächter sich damit an eure Familie.</div></div></div>
    <div class="item" style="flex-wrap:wrap"><label style="flex:1 1 200px;min-width:0">Gerätename <input name="name" required maxlength="64" value="Pauls PC" autocomplete="off" style="display:block;width:100%;min-width:0;font:inherit"></label><button class="b p" data-pair>Kopplungscode erzeugen</button></div>
    <div id="relayCode"></div></form>
    <div id="relayGeraete"></div>
    <div id="devs"><p class="sub">Lade Action1 …</p></div></section>
    <!--MEHR-PANEL-->
    </main><div class="toast" id="toast" role="status" aria-live="polite"></div>
    <script src="/sitzung.js"></script><script src="/app.js"></script></body></html>
    """;

  // Keine HTML-Einfügung aus Markup-Strings, Werte nur als Text oder
  // Attribut, Ereignisse per addEventListener, IDs in Selektoren per CSS.escape und in URLs per encodeURIComponent.
  // Ausgeliefert als /app.js (CSP script-src 'self', kein 'unsafe-inline').
  public const string Js = """
    'use strict';
    // FamilyGuard Cockpit/Vorschau – Oberfläche. Keine HTML-Einfügung aus Markup-Strings, Werte nur als Text oder
    // Attribut, Ereignisse per addEventListener, IDs in Selektoren per CSS.escape und in URLs per encodeURIComponent.
    // Ausgeliefert als /app.js (CSP script-src 'self', kein 'unsafe-inline').
    const colors={lena:'#cc0044',paul:'#0062cc'};let S=null,I=null;
    const $=s=>document.querySelector(s);
    const sel=(attr,val)=>'['+attr+'="'+CSS.escape(String(val))+'"]';
    const enc=encodeURIComponent;
    function add(e,kids){for(const c of kids.flat(Infinity)){if(c==null||c===false||c==='')continue;e.append(c instanceof Node?c:String(c))}return e}
    function h(tag,attrs,...kids){const e=document.createElement(tag);
     for(const [k,v] of Object.entries(attrs||{})){if(v==null||v===false)continue;
      if(k==='class')e.className=v;else if(k==='style')e.style.cssText=v;
      else if(k.startsWith('on')&&typeof v==='function')e.addEventListener(k.slice(2),v);
      else e.setAttribute(k,v===true?'':String(v))}
     return add(e,kids)}
    function set(el,...kids){if(!el)return el;el.replaceChildren();return add(el,kids)}
    const dirty=e=>{e.currentTarget.dataset.dirty='1'};
    const btn=(text,fn,cls='b',attrs={})=>h('button',{class:cls,...attrs,onclick:fn},text);
    const dot=on=>h('span',{class:'dot'+(on?' on':'')});
    const av=(farbe,zeichen)=>h('div',{class:'av',style:'background:'+farbe},zeichen);
    const item=(...kids)=>h('div',{class:'item'},...kids);
    const leer=text=>item(h('div',{class:'l d'},text));
    function ring(p,c,...kids){const r=h('div',{class:'ring'},h('div',null,h('span',null,...kids)));r.style.setProperty('--p',String(p));r.style.setProperty('--c',c);return r}
    function dur(sec){const m=Math.max(0,Math.round(sec/60));if(m<60)return m+' Min.';const x=Math.floor(m/60),r=m%60;return x+' Std.'+(r?' '+r+' Min.':'')}
    function mins(m){return m==null?'Kein Limit':m<60?m+' Min.':(m%60?Math.floor(m/60)+' Std. '+m%60+' Min.':m/60+' Std.')}
    function toast(t,dringend){const e=$('#toast');e.setAttribute('role',dringend?'alert':'status');e.setAttribute('aria-live',dringend?'assertive':'polite');e.textContent=t;e.classList.add('s');clearTimeout(e._t);e._t=setTimeout(()=>e.classList.remove('s'),2600)}
    function fehler(t){toast(t,true)}
    document.querySelectorAll('nav button').forEach(b=>b.addEventListener('click',()=>show(b.dataset.tab)));
    document.querySelectorAll('[data-clk]').forEach(b=>b.addEventListener('click',()=>clk(b.dataset.clk)));
    function show(t){document.querySelectorAll('nav button').forEach(b=>b.setAttribute('aria-selected',b.dataset.tab===t));document.querySelectorAll('section').forEach(s=>s.hidden=s.dataset.panel!==t);if(t==='inhalte'){inhalte();webFreigaben()}if(t==='geraete'){devices();relayLoad()}if(t==='anfragen'||t==='zeit'||t==='uebersicht')relayLoad();if(t==='mehr')mehr();history.replaceState(null,'','#'+t)}
    async function post(u,body,msg,beforeRender){const r=await fetch(u,{method:'POST',headers:{'X-Vorschau':'1','Content-Type':'application/json'},body:body?JSON.stringify(body):'{}'});const j=await r.json().catch(()=>({}));if(!r.ok){fehler(j.fehler||'Nicht möglich');return false}if(beforeRender)beforeRender();render(j);if(msg)toast(msg);return true}
    function line(k){
     if(k.status==='Unlimited')return['Heute unbegrenzt','bis Mitternacht',100,'var(--indigo)'];
     if(k.status==='Blocked'){if(k.grund==='Paused')return['Pausiert','bis '+k.pauseBis,100,'var(--indigo)'];if(k.grund==='Downtime')return['Auszeit','Ruhezeit '+(k.auszeit||''),100,'var(--indigo)'];if(k.grund==='Schedule')return['Laut Zeitplan gesperrt','Diese Kategorie ist jetzt nicht erlaubt',100,'var(--indigo)'];return['Zeit aufgebraucht','für heute',100,'var(--red)']}
     const used=k.budgetMin?Math.min(100,Math.round(k.genutztMin*100/k.budgetMin)):0;
     return['Noch '+dur(k.restSek),k.warnung==='OneMinute'?'Gleich vorbei':k.warnung==='FiveMinutes'?'Bald vorbei':'bis zur nächsten Grenze',used,k.warnung!=='None'?'var(--orange)':'var(--green)']}
    function reqRow(k,r){return h('div',{class:'item',style:'flex-wrap:wrap'},
     h('div',{class:'l'},h('div',{class:'t'},k.name+' bittet um mehr Zeit'),h('div',{class:'d'},r.um+(r.notiz?' · „'+r.notiz+'“':''))),
     h('div',{style:'display:flex;gap:6px;flex-wrap:wrap'},btn('15 Min.',()=>dec(r.id,'15'),'b p'),btn('1 Std.',()=>dec(r.id,'60'),'b p'),btn('Ganzer Tag',()=>dec(r.id,'tag')),btn('Ablehnen',()=>dec(r.id,'nein'),'b no')))}
    function kid(k){const [big,sm,p,c]=line(k);const games=k.spieleLimitMin?Math.min(100,Math.round(k.spieleMin*100/k.spieleLimitMin)):0;
     const open=k.anfragen.filter(r=>r.status==='Pending');
     return [h('h3',null,k.name),h('div',{class:'group','data-kind':k.id},
      h('div',{class:'who'},av(colors[k.id]||'#8e8e93',k.name[0]),h('div',null,h('div',{class:'t',style:'font-weight:600'},k.name),h('div',{class:'d',style:'color:var(--mute);font-size:13px'},k.tag+' · Auszeit '+(k.auszeit||'keine')))),
      h('div',{class:'state'},ring(p,c,h('b',null,String(k.genutztMin)),'von '+(k.budgetMin??'∞')+' Min.'),h('div',null,h('div',{class:'big','data-state':true},big),h('div',{class:'d',style:'color:var(--mute);font-size:14px'},sm+(k.extraMin?' · inkl. '+k.extraMin+' Min. extra':'')),
       h('div',{style:'font-size:13px;color:var(--mute);margin-top:6px'},k.spieleStatus==='Blocked'&&k.spieleGrund==='Category'?'Spiele für heute vorbei':k.spieleLimitMin==null?'Spiele · kein eigenes Limit':'Spiele '+k.spieleMin+' von '+k.spieleLimitMin+' Min.'),h('div',{class:'bar'},h('i',{style:'width:'+games+'%'})))),
      h('div',{class:'row'},k.grund==='Paused'?btn('Pause beenden',()=>act(k.id,'pause-ende','Pause beendet')):btn('Jetzt pausieren',()=>act(k.id,'pause','Pausiert für 30 Min.')),btn('+15 Min.',()=>act(k.id,'plus15','+15 Min. für heute')),btn('Heute unbegrenzt',()=>act(k.id,'unbegrenzt','Heute unbegrenzt')),btn('Heute anderer Plan',()=>todaySchedule(k.id),'b',{'data-today':true})),
      open.map(r=>reqRow(k,r)),
      h('details',null,h('summary',null,'Kind-Seite ausprobieren (Simulation)'),h('div',{class:'row'},btn('30 Min. Web',()=>act(k.id,'web30')),btn('30 Min. Minecraft',()=>act(k.id,'spiel30')),btn('Noch eine Minute',()=>act(k.id,'eine-minute','Noch eine Minute')),btn('Um mehr Zeit bitten',()=>act(k.id,'anfrage','Anfrage geschickt')),btn('Zurücksetzen',()=>act(k.id,'zuruecksetzen','Tag zurückgesetzt')))))]}
    // ---------- Echte Geräte (Relay): Übersicht und Regel ----------
    const REAL=()=>relayOn()&&RD().geraete.length>0;
    function devKid(g){const r=g.regel;return r?{id:g.id,name:g.name,echt:true,version:g.regelVersion,vorlage:g.regelVorlage,regeln:r.regeln,zeitplaene:r.zeitplaene,appKategorien:r.appKategorien,immerErlaubt:r.immerErlaubt,tag:r.tag}:null}
    function K(id){if(REAL()){const g=RD().geraete.find(x=>x.id===id);if(g)return devKid(g)}return S?.kinder.find(k=>k.id===id)}
    function farbe(n){const c=['#cc0044','#0062cc','#1e7a34','#b25000','#5856d6','#8944ab'];let x=0;for(const ch of String(n))x=(x*31+ch.charCodeAt(0))>>>0;return c[x%c.length]}
    function devCard(g){const hd=g.heute||{},lim=hd.limitMin,used=hd.genutztMin,rest=lim!=null&&used!=null?Math.max(0,lim-used):null;
     const p=lim&&used!=null?Math.min(100,Math.round(used*100/lim)):0,c=rest===0?'var(--red)':p>=80?'var(--orange)':'var(--green)';
     const sperre=hd.jetztGesperrt==='Downtime'?'Auszeit':hd.jetztGesperrt==='Schedule'?'Laut Zeitplan gesperrt':null;
     const big=g.regelFehler?'Regel nicht lesbar':sperre?sperre:used==null?'Heute noch keine Nutzung gemeldet':lim==null?(g.regelVorlage?'Noch keine Regel gesendet':'Kein Tageslimit'):rest===0?'Zeit aufgebraucht':'Noch '+mins(rest);
     const tagRegel=g.regel?.regeln.find(r=>r.tag===(hd.tag==='Wochenende'?'wochenende':'schule'));
     return [h('h3',null,g.name),h('div',{class:'group','data-geraet':g.id},
      h('div',{class:'who'},av(farbe(g.name),(g.name||'?')[0]),h('div',null,h('div',{class:'t',style:'font-weight:600'},dot(g.online),g.name),h('div',{class:'d',style:'color:var(--mute);font-size:13px','data-seen':true},(g.online?'online':g.zuletzt?'zuletzt gesehen '+g.zuletzt:'noch nie verbunden')+' · '+(hd.tag||'')+(tagRegel?' · Auszeit '+(tagRegel.auszeitVon?tagRegel.auszeitVon+'–'+tagRegel.auszeitBis:'keine'):'')))),
      h('div',{class:'state'},ring(sperre?100:p,sperre?'var(--indigo)':c,h('b',{'data-genutzt':true},String(used??'–')),'von '+(lim??'∞')+' Min.'),h('div',null,h('div',{class:'big','data-state':true},big),
       h('div',{class:'d',style:'color:var(--mute);font-size:14px'},(sperre?(hd.jetztGesperrt==='Downtime'?'nur „Immer erlaubt“ nutzbar · ':'')+'laut Regel · ':'')+'heute genutzt'+(used==null?': noch nichts gemeldet':' '+mins(used))),
       h('div',{class:'d',style:'font-size:13px;color:var(--mute);margin-top:6px','data-ack':true},ackText(g)),
       g.offeneAnfragen?h('div',{class:'d',style:'margin-top:4px'},btn(g.offeneAnfragen+' offene Anfrage'+(g.offeneAnfragen>1?'n':''),()=>show('anfragen'),'b',{'data-open-requests':true})):null)),
      h('div',{class:'row'},btn('Bildschirmzeit bearbeiten',()=>editDevice(g.id),'b',{'data-edit-rules':true}),g.regel?btn('Heute anderer Plan',()=>todaySchedule(g.id),'b',{'data-today':true}):null))]}
    function devRules(g){const k=devKid(g);if(!k)return [h('h3',null,g.name),h('div',{class:'group','data-device-rules':g.id},item(h('div',{class:'l'},h('div',{class:'t bad'},'Regel des Geräts nicht bearbeitbar'),h('div',{class:'d'},g.regelFehler||''))))];return rules(k)}
    function editDevice(id){show('zeit');document.querySelector(sel('data-device-rules',id))?.scrollIntoView({block:'start'})}
    function discard(id,key){if(K(id)?.echt)relayLoad(key);else load(key)}
    async function sendReal(id,art,body,clean){const k=K(id);if(!k)return false;
     if(!confirm(`Regel für „${k.name}“ ändern?\nDas Gerät bekommt sie als Version ${k.version+1}, sobald es online ist. Alles andere an der Regel bleibt gleich.`))return false;
     let r,j;try{r=await fetch(`/api/vorschau/relay/regel/${enc(id)}/${enc(art)}?basis=${enc(k.version)}`,{method:'POST',headers:{'X-Vorschau':'1','Content-Type':'application/json'},body:JSON.stringify(body)});j=await r.json().catch(()=>({}))}
     catch{fehler('Keine Antwort – nicht bestätigt. Bitte neu laden und prüfen.');return false}
     if(!r.ok){fehler(j.fehler||'Nicht gesendet');return false}
     if(clean)clean();toast(`Regel v${j.version} an ${k.name} gesendet – wartet auf Bestätigung`);await relayLoad();return true}
    const opts=(vals,cur,fmt)=>vals.map(v=>h('option',{value:v??'',selected:String(v??'')===String(cur??'')},fmt(v)));
    function quotaRow(k,name,limit,custom=false){const count=Object.values(k.appKategorien).filter(c=>c===name).length;
     const vals=[...new Set([0,15,30,45,60,90,120,180,240,1440,limit??null,null])].sort((a,b)=>a===null?1:b===null?-1:a-b);
     return h('div',{class:'item','data-quota':name},
      h('div',{class:'l'},custom?h('label',null,'Eigene Kategorie ',h('input',{name:'kategorieName',required:true,maxlength:80,value:name,placeholder:'Name der Kategorie'})):h('div',{class:'t'},name),
       h('div',{class:'d'},count?count+' Apps zugeordnet':'Keine App zugeordnet · unten unter App-Kategorien zuordnen')),
      h('select',{'data-limit':true,name:name==='Spiele'?'spiele':null,'aria-label':(name||'Eigene Kategorie')+' – Minuten'},opts(vals,limit,v=>v===0?'Gesperrt':mins(v))),
      custom?h('button',{class:'b no',type:'button','data-remove-category':true,onclick:e=>{const b=e.currentTarget;b.closest('form').dataset.dirty='1';b.closest('[data-quota]').remove()}},'Entfernen'):null)}
    function addCategory(button,id){const form=button.closest('form');if(form.querySelectorAll('[data-quota]').length>=32){fehler('Höchstens 32 Kategorien');return}form.dataset.dirty='1';form.querySelector('[data-quotas]').append(quotaRow(K(id),'',30,true));form.querySelector('[data-quota]:last-child [name=kategorieName]').focus()}
    function rulePayload(form,tag){const v=n=>form.querySelector(`[name=${n}]`),num=x=>x.value===''?null:Number(x.value),categories=Object.create(null),names=new Set();
     for(const row of form.querySelectorAll('[data-quota]')){const name=row.querySelector('[name=kategorieName]')?.value??row.dataset.quota;if(!name.trim()||name!==name.trim()||names.has(name)){fehler('Kategorien brauchen eindeutige Namen ohne Leerzeichen am Rand');return null}names.add(name);const limit=num(row.querySelector('[data-limit]'));if(limit!==null)categories[name]=limit}
     return {tag,budget:num(v('budget')),kategorien:categories,auszeitVon:v('von').value,auszeitBis:v('bis').value,auszeitAus:!v('an').checked}}
    function ruleForm(k,r){const std=['Spiele','Unterhaltung','Soziale Netzwerke'],zugeordnet=Object.values(k.appKategorien);
     return h('form',{class:'group','data-rule':k.id+'-'+r.tag,style:'margin-bottom:10px',oninput:dirty,onsubmit:e=>{e.preventDefault();saveRule(k.id,r.tag)}},
      item(h('div',{class:'l'},h('div',{class:'t',style:'font-weight:600'},r.tag==='schule'?'Schultage (Mo–Fr)':'Wochenende (Sa–So)'))),
      item(h('div',{class:'l'},h('div',{class:'t'},'Tageslimit'),h('div',{class:'d'},'alle Apps zusammen')),h('select',{name:'budget','aria-label':'Tageslimit'},opts([30,60,90,120,150,180,240,300,null],r.budget,mins))),
      h('p',{class:'foot'},'Kategorie-Kontingente zählen pro Tag innerhalb des Tageslimits. Zeitplan und Auszeit begrenzen zusätzlich, auch bei „Kein Limit“. Werte sind eigene Beispielwerte, keine Apple-Altersempfehlung.'),
      h('div',{'data-quotas':true},[...new Set([...std,...zugeordnet,...Object.keys(r.kategorien)])].map(c=>quotaRow(k,c,r.kategorien[c]??null,!zugeordnet.includes(c)&&!std.includes(c)))),
      h('div',{class:'row'},h('button',{class:'b',type:'button','data-add-category':true,onclick:e=>addCategory(e.currentTarget,k.id)},'Eigene Kategorie hinzufügen')),
      item(h('div',{class:'l'},h('div',{class:'t'},'Auszeit'),h('div',{class:'d'},'nur „Immer erlaubt“ nutzbar')),h('label',{style:'font-size:14px'},h('input',{type:'checkbox',name:'an',checked:!!r.auszeitVon}),' an'),
       h('input',{type:'time',name:'von',value:r.auszeitVon||'21:00','aria-label':'Auszeit von'}),h('span',null,'–'),h('input',{type:'time',name:'bis',value:r.auszeitBis||'07:00','aria-label':'Auszeit bis'})),
      item(h('div',{class:'l'}),h('button',{class:'b',type:'button','data-rule-discard':true,onclick:()=>discard(k.id,'rule:'+k.id+'-'+r.tag)},'Entwurf verwerfen / neu laden'),h('button',{class:'b p'},'Sichern')))}
    function rules(k){const g=k.echt?RD().geraete.find(x=>x.id===k.id):null;
     const info=k.echt?[h('p',{class:'foot'},'Echt: Änderungen gehen als neue Regelversion an „'+k.name+'“. '+(k.vorlage?'Auf dem Gerät liegt noch keine Regel – beim ersten Sichern wird diese Vorlage als Version 1 gesendet.':'Gezeigt wird die Regel v'+k.version+' vom Relay.')),
       h('div',{class:'group',style:'margin-bottom:10px','data-relay-target':k.id},item(h('div',{class:'l'},h('div',{class:'t'},dot(g?.online),k.name),h('div',{class:'d','data-ack':true},g?ackText(g):''))))]
      :[h('p',{class:'foot'},'Demo/Simulation, keine Gerätewirkung. Zeitpläne, Limits und Auszeit gelten gemeinsam; „Immer erlaubt“ bleibt frei.')];
     return [h('h3',null,k.name),h('div',{'data-device-rules':k.id}),info,k.zeitplaene.map(p=>scheduleEditor(k,p)),k.regeln.map(r=>ruleForm(k,r)),
      h('div',{class:'group'},item(h('div',{class:'l'},h('div',{class:'t'},'Immer erlaubt'),h('div',{class:'d'},k.immerErlaubt.join(', '))))),
      h('details',{'data-kategorien':true,'data-app-editor':k.id},h('summary',null,'App-Kategorien zuordnen · '+k.name),appCategoryEditor(k))]}
    function appCategoryEditor(k){const cats=[...new Set([...Object.values(k.appKategorien),...k.regeln.flatMap(r=>Object.keys(r.kategorien))])].sort();
     const form=h('form',{class:'group plan',novalidate:true,oninput:dirty,onsubmit:e=>{e.preventDefault();saveAppCategory(e.currentTarget,k.id)}},
      h('label',null,'Prozessname ',h('input',{name:'prozess',required:true,maxlength:124,placeholder:'z. B. minecraft.exe',list:'apps-'+k.id})),h('datalist',{id:'apps-'+k.id},Object.keys(k.appKategorien).sort().map(a=>h('option',{value:a}))),
      h('label',null,'Kategorie ',h('input',{name:'appKategorie',maxlength:80,placeholder:'Kategorie wählen oder eigener Name',list:'cats-'+k.id})),h('datalist',{id:'cats-'+k.id},cats.map(c=>h('option',{value:c}))),
      h('div',{class:'row'},h('button',{class:'b p','data-save-app':true},'Zuordnung sichern'),h('button',{class:'b no',type:'button','data-remove-app':true,onclick:e=>saveAppCategory(e.currentTarget.closest('form'),k.id,true)},'Zuordnung entfernen'),h('button',{class:'b',type:'button','data-discard-app':true,onclick:()=>discard(k.id,'app:'+k.id)},'Entwurf verwerfen')));
     return [h('p',{class:'foot'},(k.echt?'Echt: wird als neue Regelversion an „'+k.name+'“ gesendet. Keine Erkennung installierter Programme.':'Nur Simulation, bis zum Neustart des Vorschau-Hosts. Keine Erkennung installierter Programme, keine Geräteübertragung.')+' Die Zuordnung gilt für beide Tagestypen und nur für künftige Nutzung; frühere Kategoriezeit bleibt erhalten. Entfernen macht eine App nicht „Immer erlaubt“.'),form,
      h('div',{class:'group'},Object.entries(k.appKategorien).sort((a,b)=>a[0].localeCompare(b[0])).map(([app,cat])=>item(h('div',{class:'l'},h('div',{class:'t'},app),h('div',{class:'d'},cat)),h('button',{class:'b',type:'button','data-edit-app':app,'data-category':cat,onclick:e=>editAppCategory(e.currentTarget)},'Ändern'))))]}
    function appCategoryPayload(form){return {app:form.querySelector('[name=prozess]').value,kategorie:form.querySelector('[name=appKategorie]').value}}
    function editAppCategory(button){const form=button.closest('[data-app-editor]').querySelector('form');form.querySelector('[name=prozess]').value=button.dataset.editApp;form.querySelector('[name=appKategorie]').value=button.dataset.category;form.dataset.dirty='1';form.querySelector('[name=appKategorie]').focus()}
    async function saveAppCategory(form,id,remove=false){const draft=appCategoryPayload(form),sent=JSON.stringify(draft);
     if(!draft.app.trim()||!remove&&!draft.kategorie.trim()){fehler(remove?'Prozessname angeben':'Prozessname und Kategorie angeben');form.querySelector(draft.app.trim()?'[name=appKategorie]':'[name=prozess]').focus();return}
     const clean=()=>{if(JSON.stringify(appCategoryPayload(form))===sent)delete form.dataset.dirty};
     if(K(id)?.echt){await sendReal(id,'app-kategorie',{...draft,kategorie:remove?null:draft.kategorie},clean);return}
     await post(`/api/vorschau/app-kategorie/${enc(id)}`,{...draft,kategorie:remove?null:draft.kategorie},remove?'Zuordnung in Simulation entfernt':'Zuordnung in Simulation gesichert',clean)}
    function scheduleEditor(k,p){const title=p.tag==='heute'?'Heute anderer Plan · '+p.datum:p.tag==='schule'?'Zeitplan · Schultage':'Zeitplan · Wochenende';
     const form=h('form',{'data-date':p.datum||'',onsubmit:e=>{e.preventDefault();saveSchedule(e.currentTarget,k.id,p.tag)},oninput:dirty},
      h('p',{class:'foot'},(p.tag==='heute'?'Gilt nur am gezeigten Datum bis Mitternacht. Budget und Auszeit bleiben bestehen.':'Wiederholt sich an diesen Tagen.')+' Ohne Fenster ist der Zeitplan aus. Mit Fenstern sind Lücken und nicht ausgewählte Kategorien gesperrt. Leere Kategorienliste sperrt alle Apps außer „Immer erlaubt“.'),
      h('p',{class:'foot'},'Ende vor Beginn bedeutet über Nacht. Der Nachlauf des Vorabends bleibt auch bei einem heutigen Sonderplan wirksam; bei Überschneidung gilt die strengere Auswahl.'),
      h('div',{'data-windows':true},p.fenster.map(w=>scheduleWindow(k,w))),
      h('div',{class:'row'},h('button',{class:'b',type:'button','data-add':true,onclick:e=>addWindow(e.currentTarget,k.id)},'Zeitfenster hinzufügen'),h('button',{class:'b p','data-save':true},'Plan sichern'),
       h('button',{class:'b',type:'button','data-discard':true,onclick:()=>discard(k.id,k.id+'-'+p.tag)},'Entwurf verwerfen / neu laden'),
       p.tag==='heute'?h('button',{class:'b',type:'button','data-restore':true,onclick:()=>restoreSchedule(k.id)},'Wochenplan wiederherstellen'):null));
     return h('details',{class:'group plan','data-plan':k.id+'-'+p.tag},h('summary',null,title+' · '+(p.tag==='heute'?(p.sonderplan?'Sonderplan':'Wochenplan'):p.fenster.length+' Fenster')),form)}
    function scheduleWindow(k,w){const cats=[...new Set([...Object.values(k.appKategorien),...w.allowedCategories])].sort();
     return h('fieldset',{'data-window':true},h('legend',null,'Zeitfenster'),h('label',null,'Name ',h('input',{name:'fensterName',required:true,maxlength:80,value:w.name,placeholder:'z. B. Vor der Schule'})),
      h('div',{class:'plan-times'},h('label',null,'Von ',h('input',{type:'time',name:'start',required:true,value:w.start.slice(0,5)})),h('label',null,'Bis ',h('input',{type:'time',name:'end',required:true,value:w.end.slice(0,5)}))),
      h('div',{class:'plan-cats'},cats.map(c=>h('label',null,h('input',{type:'checkbox',name:'kategorie',value:c,checked:w.allowedCategories.includes(c)}),' '+c))),
      h('button',{class:'b no',type:'button','data-remove':true,onclick:e=>{const b=e.currentTarget;b.closest('form').dataset.dirty='1';b.closest('fieldset').remove()}},'Fenster entfernen'))}
    function addWindow(button,id){const g=button.closest('form');if(g.querySelectorAll('[data-window]').length>=32){fehler('Höchstens 32 Fenster');return}g.dataset.dirty='1';g.querySelector('[data-windows]').append(scheduleWindow(K(id),{name:'Eigenes Fenster',start:'14:00:00',end:'20:00:00',allowedCategories:['Web']}));g.querySelector('[data-window]:last-child [name=fensterName]').focus()}
    function schedulePayload(form,tag){return {tag,datum:form.dataset.date||null,fenster:[...form.querySelectorAll('[data-window]')].map(f=>({name:f.querySelector('[name=fensterName]').value,start:f.querySelector('[name=start]').value+':00',end:f.querySelector('[name=end]').value+':00',allowedCategories:[...f.querySelectorAll('[name=kategorie]:checked')].map(c=>c.value)}))}}
    async function saveSchedule(form,id,tag){const body=schedulePayload(form,tag),sent=JSON.stringify(body);
     // Erst nach Erfolg genau diesen Entwurf freigeben; während HTTP neu eingegebene Werte behalten.
     const clean=()=>{if(JSON.stringify(schedulePayload(form,tag))===sent)delete form.dataset.dirty};
     if(K(id)?.echt?await sendReal(id,'zeitplan',body,clean):await post(`/api/vorschau/zeitplan/${enc(id)}`,body,'Plan in Simulation gesichert',clean))document.querySelector(sel('data-plan',id+'-'+tag))?.setAttribute('open','')}
    async function restoreSchedule(id){const form=document.querySelector(sel('data-plan',id+'-heute')+' form'),sent=JSON.stringify(schedulePayload(form,'heute'));
     const clean=()=>{if(JSON.stringify(schedulePayload(form,'heute'))===sent)delete form.dataset.dirty},body={tag:'heute',datum:form.dataset.date,wochenplan:true};
     if(K(id)?.echt?await sendReal(id,'zeitplan',body,clean):await post(`/api/vorschau/zeitplan/${enc(id)}`,body,'Heute gilt wieder der Wochenplan',clean))document.querySelector(sel('data-plan',id+'-heute'))?.setAttribute('open','')}
    function todaySchedule(id){show('zeit');const g=document.querySelector(sel('data-plan',id+'-heute'));g.open=true;g.scrollIntoView({block:'start'});g.querySelector('summary').focus()}
    async function saveRule(id,tag){const form=document.querySelector(sel('data-rule',id+'-'+tag)),body=rulePayload(form,tag);if(!body)return;const sent=JSON.stringify(body);
     const clean=()=>{if(JSON.stringify(rulePayload(form,tag))===sent)delete form.dataset.dirty};
     if(K(id)?.echt){await sendReal(id,'regel',body,clean);return}
     await post(`/api/vorschau/regel/${enc(id)}`,body,'Kontingente in Simulation gesichert',clean)}
    function websitePayload(form){return Object.fromEntries(new FormData(form))}
    async function requestWebsite(form){const button=form.querySelector('[data-send-website]');if(button.disabled)return;const body=websitePayload(form),sent=JSON.stringify(body);
     if(!String(body.adresse||'').trim()){fehler('Bitte eine Website angeben, z. B. wikipedia.org');form.querySelector('[name=adresse]').focus();return}
     button.disabled=true;
     try{await post(`/api/vorschau/browse/${enc(body.kind)}`,{adresse:body.adresse,notiz:body.notiz},'Website-Anfrage in Simulation geschickt',()=>{if(JSON.stringify(websitePayload(form))===sent){form.reset();delete form.dataset.dirty}})}
     catch{toast('Website-Anfrage nicht bestätigt. Entwurf bleibt erhalten.')}
     finally{button.disabled=false}}
    const browseForm=$('#browseForm');browseForm.addEventListener('input',dirty);browseForm.addEventListener('submit',e=>{e.preventDefault();requestWebsite(e.currentTarget)});
    function websiteTime(t){return new Intl.DateTimeFormat('de-DE',{timeZone:'Europe/Madrid',day:'2-digit',month:'2-digit',hour:'2-digit',minute:'2-digit'}).format(new Date(t))}
    const browseDec=(id,o)=>post(`/api/vorschau/browse-entscheidung/${enc(id)}/${enc(o)}`,null,o==='nein'?'Website-Anfrage abgelehnt (Simulation)':'Website in Simulation genehmigt');
    const browseRevoke=(kind,id)=>post(`/api/vorschau/browse-widerruf/${enc(kind)}/${enc(id)}`,null,'Website-Freigabe in Simulation beendet');
    function renderBrowse(j){
     $('#websiteHinweis').textContent=j.website.hinweis;
     const all=j.kinder.flatMap(k=>k.webAnfragen.map(r=>({k,r}))),open=all.filter(x=>x.r.status==='Pending'),done=all.filter(x=>x.r.status!=='Pending');
     const grants=j.kinder.flatMap(k=>k.webFreigaben.map(g=>({k,g}))),st={Approved:'In Simulation genehmigt',Denied:'Abgelehnt',Expired:'Verfallen'};
     set($('#websiteAnfragen'),
      h('h3',null,'Offene Website-Anfragen'),h('div',{class:'group'},open.length?open.map(({k,r})=>h('div',{class:'item','data-browse-request':r.id,style:'flex-wrap:wrap'},
       h('div',{class:'l'},h('div',{class:'t'},k.name+' · '+r.domain),h('div',{class:'d'},websiteTime(r.erstellt)+(r.notiz?' · '+r.notiz:''))),
       h('div',{class:'row',style:'padding:0'},btn('15 Min.',()=>browseDec(r.id,'15'),'b p',{'data-approve':'15'}),btn('1 Std.',()=>browseDec(r.id,'60'),'b p',{'data-approve':'60'}),btn('Rest des Tages',()=>browseDec(r.id,'tag'),'b',{'data-approve':'tag'}),btn('Ablehnen',()=>browseDec(r.id,'nein'),'b no',{'data-deny':true})))):item('Keine offenen Website-Anfragen')),
      h('h3',null,'Website-Freigaben · nur Simulation'),h('div',{class:'group'},grants.length?grants.map(({k,g})=>h('div',{class:'item','data-browse-grant':g.id,style:'flex-wrap:wrap'},
       h('div',{class:'l'},h('div',{class:'t'},k.name+' · '+g.domain),h('div',{class:'d'},(g.widerrufen?'Widerrufen':g.aktiv?'In Simulation genehmigt':'Abgelaufen')+' · bis '+websiteTime(g.bis))),
       g.aktiv?btn('Freigabe beenden',()=>browseRevoke(k.id,g.id),'b no',{'data-revoke':true}):null)):item('Keine Website-Freigaben')),
      h('h3',null,'Website-Anfragen · Verlauf'),h('div',{class:'group'},done.length?done.map(({k,r})=>item(h('div',{class:'l'},h('div',{class:'t'},k.name+' · '+r.domain),h('div',{class:'d'},(st[r.status]||r.status)+' · '+websiteTime(r.entschieden||r.erstellt)+(r.notiz?' · '+r.notiz:''))))):item('Noch nichts')));
     return open.length}
    function render(j,discardPlan=null){S=j;paint(discardPlan)}
    function paint(discardPlan=null){
     // DOM-Knoten sichern: aktuelle Eingaben/Checkboxen und ihr Datum bleiben erhalten.
     const plans=[...document.querySelectorAll('[data-plan]')].map(p=>({key:p.dataset.plan,node:p,open:p.open,dirty:p.querySelector('form')?.dataset.dirty==='1'}));
     const appEditors=[...document.querySelectorAll('[data-app-editor]')].map(node=>({key:node.dataset.appEditor,node,open:node.open,dirty:node.querySelector('form')?.dataset.dirty==='1'}));
     const ruleDrafts=[...document.querySelectorAll('[data-rule][data-dirty="1"]')].map(node=>({key:node.dataset.rule,node}));
     const real=REAL(),j=S;document.body.dataset.modus=real?'echt':'demo';$('#demoTools').hidden=real;$('#demoWeb').hidden=real;$('#anfragen').hidden=real;
     const mh=$('#modusHinweis');mh.hidden=!real;set(mh,real?[h('b',null,'Echt:'),' Daten der verbundenen Wächter-Geräte. Änderungen unter „Bildschirmzeit“ gehen als neue Regel an das Gerät.']:[]);
     $('#clock').textContent=real?'Echte Geräte · Stand '+RD().abgerufen:j?'Demo · '+j.zeit+(j.uhr!=='jetzt'?' (simuliert)':''):'…';
     set($('#kids'),real?RD().geraete.map(devCard):R.status==='laedt'?h('p',{class:'sub','data-laedt':true},'Lade Familienverbindung …'):j?j.kinder.map(kid):[]);
     set($('#regeln'),real?RD().geraete.map(devRules):j?j.kinder.map(rules):[]);
     for(const p of plans){const next=document.querySelector(sel('data-plan',p.key));if(!next)continue;if(p.dirty&&p.key!==discardPlan)next.replaceWith(p.node);else next.open=p.open}
     for(const r of ruleDrafts)if(discardPlan!=='rule:'+r.key)document.querySelector(sel('data-rule',r.key))?.replaceWith(r.node);
     for(const e of appEditors){const next=document.querySelector(sel('data-app-editor',e.key));if(!next)continue;if(e.dirty&&discardPlan!=='app:'+e.key)next.replaceWith(e.node);else next.open=e.open}
     if(!j){badge();return}
     set($('#kategorieHinweise'),j.kategorieKatalog.hinweise.map(n=>h('p',null,n)));
     const all=j.kinder.flatMap(k=>k.anfragen.map(r=>({k,r})));const open=all.filter(x=>x.r.status==='Pending'),done=all.filter(x=>x.r.status!=='Pending');const webOpen=renderBrowse(j);simOpen=real?0:open.length+webOpen;badge();
     const st={Approved:'Genehmigt',Denied:'Abgelehnt',Expired:'Verfallen'};
     set($('#anfragen'),h('h3',null,'Offen'),h('div',{class:'group'},open.length?open.map(x=>reqRow(x.k,x.r)):leer('Keine offenen Anfragen')),
      h('h3',null,'Verlauf heute'),h('div',{class:'group'},done.length?done.map(x=>item(h('div',{class:'l'},h('div',{class:'t'},x.k.name+' · '+x.r.um)),h('span',{class:x.r.status==='Approved'?'ok':'d'},st[x.r.status]))):leer('Noch nichts')))}
    const act=(k,a,m)=>post(`/api/vorschau/zeit/${enc(k)}/${enc(a)}`,null,m);
    const dec=(id,o)=>post(`/api/vorschau/anfrage/${enc(id)}/${enc(o)}`,null,{'15':'15 Min. genehmigt','60':'1 Std. genehmigt','tag':'Für heute freigegeben','nein':'Abgelehnt'}[o]);
    const clk=m=>post(`/api/vorschau/uhr/${enc(m)}`,null,'Uhrzeit umgestellt');
    function flag(on,t,d){return item(h('div',{class:'l'},h('div',{class:'t'},t),h('div',{class:'d'},d)),h('span',{class:on?'ok':'bad'},on?'An':'AUS'))}
    async function inhalte(){const el=$('#inhalte');try{const r=await fetch('/api/vorschau/inhalte');I=await r.json()}catch{I={status:'fehler',hinweis:'Nicht erreichbar'}}
     if(I.status!=='live'){set(el,h('p',{class:'bad'},I.hinweis));return}const s=I.schutz;
     set(el,h('p',{class:'sub','data-geltung':true},'Gilt für beide Kinder: '+I.geraete.join(' und ')+' teilen sich den AdGuard-'+I.server+'. Lena und Paul lassen sich hier nicht getrennt einstellen. Wirkt sofort im Browser und in Apps.'),
      h('h3',null,'Websites & Suche'),h('div',{class:'group'},flag(s.erwachsene,'Websites für Erwachsene sperren','Pornografie und Erwachseneninhalte'),flag(s.sichereSuche,'Sichere Suche','Google, Bing u. a. filtern anstößige Treffer'),flag(s.youtubeEingeschraenkt,'YouTube eingeschränkter Modus','blendet nicht jugendfreie Videos aus'),flag(s.kinderschutz,'Kinderschutz insgesamt','Grundschalter')),
      I.gruppen.map(g=>[h('h3',null,g.name),h('div',{class:'group'},g.apps.map(a=>h('div',{class:'item','data-app':a.id},
       h('div',{class:'l'},h('div',{class:'t'},a.name),h('div',{class:'d'},a.gesperrt?h('span',{class:'bad'},'Gesperrt'):a.id==='youtube'&&s.youtubeEingeschraenkt?'Erlaubt · eingeschränkter Modus':'Erlaubt')),
       btn(a.gesperrt?'Erlauben':'Sperren',()=>toggleApp(a.id,!a.gesperrt,a.name),'b'+(a.gesperrt?'':' red')))))]),
      I.weitereGesperrt?h('p',{class:'foot'},'Zusätzlich '+I.weitereGesperrt+' weitere Dienste gesperrt.'):null,
      h('h3',null,'Wirkt der Filter wirklich? (letzte 24 Std.)'),h('div',{class:'group'},I.aktivitaet.map(a=>item(h('div',{class:'l'},h('div',{class:'t'},a.name),h('div',{class:'d'},a.anfragen.toLocaleString('de-DE')+' Anfragen, '+a.blockiert.toLocaleString('de-DE')+' blockiert')),h('span',{class:a.anfragen>0?'ok':'bad'},a.anfragen>0?'Anfragen über den Filter':'Keine Daten')))),
      h('p',{class:'foot'},'Lücken: VPN, mobiler Hotspot oder ein Browser mit eigenem DNS umgehen den Filter. Dagegen hilft erst der Wächter-Dienst auf dem PC.'))}
    async function toggleApp(id,block,name){if(!confirm(`${name} für ${I.geraete.join(' und ')} ${block?'sperren':'wieder erlauben'}?\nGilt sofort auf beiden Kinder-PCs.`))return;
     document.querySelectorAll('[data-app] button').forEach(b=>b.disabled=true);
     const r=await fetch('/api/vorschau/inhalte',{method:'POST',headers:{'X-Vorschau':'1','X-Token':I.token,'Content-Type':'application/json'},body:JSON.stringify({dienstId:id,gesperrt:block,revision:I.revision,bestaetigung:true})});
     const j=await r.json().catch(()=>({}));toast(r.ok&&j.verifiziert?`${name} ${block?'gesperrt':'erlaubt'} – bestätigt`:(j.fehler||'Nicht bestätigt. Bitte neu laden.'));await inhalte()}
    let W=null;
    async function webFreigaben(){const el=$('#webfrei');if(!el)return;try{const r=await fetch('/api/vorschau/websites');if(!r.ok){set(el);W=null;return}W=await r.json()}catch{W=null;set(el);return}
     const kopf=h('h3',null,'Erlaubte Websites (aus Anfragen)');
     if(W.status==='nicht-eingerichtet'){set(el,kopf,h('p',{class:'foot'},W.hinweis||''));return}
     if(W.status!=='live'){set(el,kopf,h('p',{class:'bad'},W.hinweis||'Gerade nicht lesbar.'));return}
     const all=[...W.dauerhaft.map(x=>({...x,art:'dauerhaft'})),...W.befristet.map(x=>({...x,art:'befristet'}))];
     set(el,kopf,h('p',{class:'sub','data-geltung':true},'Gilt für beide Kinder.'),h('p',{class:'sub','data-web-hinweis':true},W.hinweis),
      h('div',{class:'group'},all.length?all.map(x=>h('div',{class:'item','data-webfrei':x.id},h('div',{class:'l'},h('div',{class:'t'},x.domain),h('div',{class:'d'},x.art==='dauerhaft'?'Dauerhaft erlaubt (für alle Kinder)':'Erlaubt bis '+x.bisText+' (für alle Kinder)')),btn('Wieder sperren',()=>webSperren(x.id),'b red',{'data-websperren':true}))):leer('Keine Website aus Anfragen freigegeben')),
      h('p',{class:'foot'},'Umsetzung durch diesen PC: '+W.umsetzung,h('br'),'Ablauf: '+W.ablauf))}
    async function webSperren(id){if(!W||W.status!=='live')return;const x=[...W.dauerhaft,...W.befristet].find(y=>y.id===id);if(!x)return;
     if(!confirm(`„${x.domain}“ wieder sperren?\nGilt sofort am Kinderfilter für ALLE Kinder, nicht nur für das Kind, das gefragt hat.`))return;
     document.querySelectorAll('[data-websperren]').forEach(b=>b.disabled=true);
     const r=await fetch('/api/vorschau/websites/sperren',{method:'POST',headers:{'X-Vorschau':'1','X-Token':W.token,'Content-Type':'application/json'},body:JSON.stringify({freigabeId:x.id,domain:x.domain,revision:W.revision,bestaetigung:true})});
     const j=await r.json().catch(()=>({}));toast(r.ok&&j.verifiziert?j.hinweis:(j.hinweis||'Nicht bestätigt. Bitte neu laden.'));await webFreigaben()}
    async function devices(){const el=$('#devs');try{const r=await fetch('/api/vorschau/geraete');let j=await r.json();
     if(j.status==='nicht-eingerichtet'||j.status==='fehler'){set(el,h('p',{class:'bad'},j.hinweis));return}
     let warn=null;if(j.status==='veraltet'){warn=h('p',{class:'bad'},j.hinweis+' Letzter Stand:');j=j.vorher}
     set(el,warn,h('h3',null,'Notebooks (Action1)'),h('div',{class:'group'},j.geraete.map(d=>item(h('div',{class:'l'},h('div',{class:'t'},dot(d.agentMeldung==='SUCCESS'),d.name,d.gleichnamig?h('span',{class:'d'},' · Gerät '+d.kennung):null),
       h('div',{class:'d'},(d.system||'')+' · zuletzt gesehen '+(d.zuletzt||'?'))),h('span',{class:d.neustart==='Yes'?'bad':'d'},d.neustart==='Yes'?'Neustart nötig':'Aktuell')))),h('p',{class:'foot'},'Stand '+j.abgerufen+' · nur lesend'))}catch{set(el,h('p',{class:'bad'},'Geräte gerade nicht ladbar.'))}}
    async function load(discardPlan=null){const r=await fetch('/api/vorschau/zeit');if(!r.ok){toast('Nicht ladbar');return}render(await r.json(),discardPlan)}
    function refreshIfIdle(){if(!document.querySelector('select:focus,input:focus,form[data-dirty="1"]'))return load()}
    // ---------- Familienverbindung (echter FamilyGuard-Relay; Zugang nur serverseitig) ----------
    let R={status:'laedt'},relaySeq=0,relayCode=null,simOpen=0;
    const relayOn=()=>R.status==='live'||R.status==='veraltet';
    const RD=()=>R.status==='veraltet'?R.vorher:R;
    function badge(){const n=simOpen+relayPending(),b=$('#badge');b.hidden=!n;b.textContent=n}
    function relayPending(){return relayOn()?RD().anfragen.filter(a=>a.status==='pending').length:0}
    async function relayLoad(discardPlan=null){try{const r=await fetch('/api/vorschau/relay');R=await r.json()}catch{R={status:'fehler',hinweis:'Cockpit nicht erreichbar'}}renderRelay(discardPlan)}
    function ackText(g){if(!g.regelVersion)return 'Noch keine Regeln gesendet';if(g.bestaetigtVersion===g.regelVersion&&g.bestaetigung==='applied')return `Regeln v${g.regelVersion} vom Gerät bestätigt${g.bestaetigtUm?' um '+g.bestaetigtUm:''}`;if(g.bestaetigtVersion===g.regelVersion&&g.bestaetigung==='failed')return `Regeln v${g.regelVersion} vom Gerät abgelehnt${g.bestaetigungDetail?': '+g.bestaetigungDetail:''}`;return `Regeln v${g.regelVersion} gesendet · wartet auf Bestätigung`}
    function relayRequestRow(a){
     const text=a.typ==='website'?a.geraet+' möchte '+(a.domain||'eine Website')+' öffnen':a.geraet+' bittet um mehr Zeit';
     const aktion=a.entscheidbar?[btn('15 Min.',()=>relayDec(a.id,'15'),'b p',{'data-relay-approve':'15'}),btn('1 Std.',()=>relayDec(a.id,'60'),'b p',{'data-relay-approve':'60'}),btn('Ganzer Tag',()=>relayDec(a.id,'tag'),'b',{'data-relay-approve':'tag'}),btn('Ablehnen',()=>relayDec(a.id,'nein'),'b no',{'data-relay-deny':true})]
      :a.typ==='website'?h('span',{class:'d','data-web-handy':true},'Entscheiden in der Eltern-App am Handy'):h('span',{class:'d'},'Unbekanntes Format');
     return h('div',{class:'item','data-relay-request':a.id,style:'flex-wrap:wrap'},h('div',{class:'l'},h('div',{class:'t'},text),h('div',{class:'d'},a.um+(a.app?' · '+a.app:'')+(a.notiz?' · „'+a.notiz+'“':'')+(a.webNotiz?' · „'+a.webNotiz+'“':''))),h('div',{style:'display:flex;gap:6px;flex-wrap:wrap'},aktion))}
    function relayDoneRow(a,st){
     const web=a.typ==='website'?(a.domain||'Website')+(a.webDauer?' · '+(a.webDauer==='dauerhaft'?'dauerhaft':'1 Tag'):'')+(a.status==='approved'?' · '+(a.umsetzung==='applied'?'am Kinderfilter umgesetzt':a.umsetzung==='failed'?'nicht umgesetzt: '+(a.umsetzungDetail||''):'wartet auf Umsetzung durch den Eltern-PC'):''):'';
     return h('div',{class:'item','data-relay-done':a.id},h('div',{class:'l'},h('div',{class:'t'},a.geraet+' · '+a.um),h('div',{class:'d'},(a.freigabe?(a.freigabe.art==='UnlimitedToday'?'für heute frei':a.freigabe.minuten+' Min.'):'')+web)),h('span',{class:a.status==='approved'?'ok':'d'},st[a.status]||a.status))}
    function renderRelay(discardPlan=null){const d=RD();$('#kopplungForm').hidden=!relayOn();
     const live=relayOn()&&R.status==='live';
     set($('#relayStatus'),item(h('div',{class:'l'},h('div',{class:'t'},relayOn()?'Verbunden mit '+d.relay:R.status==='laedt'?'Lade …':'Nicht verbunden'),
      h('div',{class:'d'},relayOn()?(R.status==='veraltet'?[h('span',{class:'bad'},R.hinweis),' · letzter Stand '+d.abgerufen]:(d.quelle||'')+' · Stand '+d.abgerufen):(R.hinweis||''))),h('span',{class:live?'ok':'bad'},live?'Live':'—')));
     set($('#relayCode'),relayCode?h('div',{class:'item','data-code':true},h('div',{class:'l'},h('div',{class:'t',style:'font-size:28px;font-weight:700;letter-spacing:.08em;font-family:ui-monospace,Consolas,monospace'},relayCode.code),h('div',{class:'d'},'für „'+relayCode.name+'“ · gültig bis '+relayCode.ablauf+' Uhr · nur einmal verwendbar'))):null);
     set($('#relayGeraete'),relayOn()?[h('h3',null,'Verbundene Wächter-Geräte'),h('div',{class:'group'},d.geraete.length?d.geraete.map(g=>h('div',{class:'item','data-relay-device':g.id,style:'flex-wrap:wrap'},
       h('div',{class:'l'},h('div',{class:'t'},dot(g.online),g.name),h('div',{class:'d','data-seen':true},(g.online?'online':g.zuletzt?'zuletzt gesehen '+g.zuletzt:'noch nie verbunden')+' · gekoppelt '+g.gekoppelt),h('div',{class:'d','data-ack':true},ackText(g))),
       btn('Widerrufen',()=>revokeDevice(g.id),'b no',{'data-revoke-device':true}))):leer('Noch kein Wächter-Gerät verbunden')),
      h('p',{class:'foot'},(d.widerrufen?d.widerrufen+' widerrufene Geräte ausgeblendet. ':'')+'Widerrufen trennt das Gerät sofort; seine letzte Regel gilt dort offline weiter.')]:null);
     const open=relayOn()?d.anfragen.filter(a=>a.status==='pending'):[],done=relayOn()?d.anfragen.filter(a=>a.status!=='pending'):[];
     const st={approved:'Genehmigt',denied:'Abgelehnt',cancelled:'Zurückgezogen'};
     set($('#relayAnfragen'),relayOn()?[h('h3',null,'Von verbundenen Geräten · echt'),h('div',{class:'group'},open.length?open.map(relayRequestRow):leer('Keine offenen Anfragen von Geräten')),
      h('h3',null,'Verlauf · Geräte (24 Std.)'),h('div',{class:'group'},done.length?done.map(a=>relayDoneRow(a,st)):leer('Noch nichts'))]
      :(R.status==='laedt'?null:h('p',{class:'foot'},'Echte Geräte-Anfragen: '+(R.hinweis||'Familienverbindung nicht eingerichtet.'))));
     paint(discardPlan)}
    async function rpost(u,body,msg){const r=await fetch(u,{method:'POST',headers:{'X-Vorschau':'1','Content-Type':'application/json'},body:JSON.stringify(body||{})});const j=await r.json().catch(()=>({}));if(!r.ok){toast(j.fehler||'Nicht möglich');return null}if(msg)toast(msg);return j}
    async function pairCode(f){const b=f.querySelector('[data-pair]');if(b.disabled)return;b.disabled=true;try{const j=await rpost('/api/vorschau/relay/kopplungscode',{name:f.querySelector('[name=name]').value},'Kopplungscode erzeugt');if(j){relayCode=j;renderRelay()}}catch{toast('Kopplungscode nicht bestätigt')}finally{b.disabled=false}}
    $('#kopplungForm').addEventListener('submit',e=>{e.preventDefault();pairCode(e.currentTarget)});
    async function revokeDevice(id){const g=RD().geraete.find(x=>x.id===id);if(!g||!confirm(`„${g.name}“ wirklich von der Familie trennen?\nDer Wächter dort bekommt danach keine neuen Regeln oder Antworten mehr; seine letzte Regel gilt offline weiter. Neu verbinden geht nur mit einem neuen Kopplungscode.`))return;if(await rpost('/api/vorschau/relay/widerruf/'+enc(id),{bestaetigung:true},`„${g.name}“ widerrufen`))await relayLoad()}
    async function relayDec(id,o){document.querySelectorAll(sel('data-relay-request',id)+' button').forEach(b=>b.disabled=true);await rpost(`/api/vorschau/relay/anfrage/${enc(id)}/${enc(o)}`,null,{'15':'15 Min. genehmigt – an das Gerät gesendet','60':'1 Std. genehmigt – an das Gerät gesendet','tag':'Für heute freigegeben – an das Gerät gesendet','nein':'Abgelehnt – an das Gerät gesendet'}[o]);await relayLoad()}
    const pause=ms=>new Promise(r=>setTimeout(r,ms));
    // ---------- Mehr (nur Cockpit): bisherige Funktionen, dieselben Routen wie das bisherige Cockpit ----------
    const ampel={Gruen:['ok','OK'],Gelb:['d','Achtung'],Rot:['bad','Problem'],Grau:['d','unbekannt']};
    async function mehr(){
     // Superadmin-Bereich nur fuer Superadmins anzeigen (der Server prueft die Rolle ohnehin: Routentabelle, 403).
     try{const j=await (await fetch('/api/auth/sitzung',{cache:'no-store'})).json();const z=$('[data-bereich=superadmin]');if(z)z.hidden=j.rolle!=='superadmin'}catch{}
     try{const s=await (await fetch('/api/status')).json();set($('#mehrDns'),[s.server,...s.kinder.map(k=>({titel:k.name,ampel:k.gesamt,text:k.zusammenfassung}))].map(x=>h('div',{class:'item','data-dns':true},h('div',{class:'l'},h('div',{class:'t'},x.titel),h('div',{class:'d'},x.text||'')),h('span',{class:(ampel[x.ampel]||ampel.Grau)[0]},(ampel[x.ampel]||ampel.Grau)[1]))),
      leer('Stand '+new Date(s.zeit).toLocaleTimeString('de-DE')+(s.testmodus?' · TESTMODUS':'')))}
     catch{set($('#mehrDns'),item(h('div',{class:'l bad'},'DNS-Prüfung gerade nicht lesbar')))}
     try{const a=await (await fetch('/api/agenten')).json();const lab={AgentVerbunden:'kürzlich verbunden',Veraltet:'Lebenszeichen veraltet',NichtEingerichtet:'nicht eingerichtet',Unbekannt:'unbekannt'};
      set($('#mehrAgent'),a.geraete.length?a.geraete.map(g=>h('div',{class:'item','data-agent':true},h('div',{class:'l'},h('div',{class:'t'},g.name+' ',h('span',{class:'d'},'· '+g.rolle)),h('div',{class:'d'},(g.hinweis||'')+(g.zuletztGesehen?' · zuletzt '+new Date(g.zuletztGesehen).toLocaleString('de-DE'):''))),h('span',{class:g.status==='AgentVerbunden'?'ok':g.status==='Veraltet'?'bad':'d'},lab[g.status]||g.status))):leer('Keine Profile'))}
     catch{set($('#mehrAgent'),item(h('div',{class:'l bad'},'Agent-Verbindung gerade nicht lesbar')))}
     try{const f=await (await fetch('/api/familie')).json();set($('#mehrPersonen'),(f.personen||[]).map(p=>h('div',{class:'item','data-person':true},h('div',{class:'l'},h('div',{class:'t'},p.name),h('div',{class:'d'},p.rolle||'')))),
      item(h('div',{class:'l d'},'Bearbeiten unter „Bisheriges Cockpit › Personen verwalten“'),h('a',{class:'b',href:'/mehr/index.html'},'Öffnen')))}
     catch{set($('#mehrPersonen'),item(h('div',{class:'l bad'},'Personen gerade nicht lesbar')))}}
    async function relayWatch(){for(;;){if(!relayOn()){await pause(20000);await relayLoad();continue}try{const r=await fetch('/api/vorschau/relay/warten?nach='+enc(relaySeq));if(r.status===200){const j=await r.json();if(j.seq!==relaySeq){relaySeq=j.seq;await relayLoad()}}else if(r.status!==204)await pause(10000)}catch{await pause(10000)}}}
    load();const hash=location.hash.slice(1);if(hash&&document.querySelector(sel('data-tab',hash)))show(hash);setInterval(refreshIfIdle,20000);relayLoad().then(relayWatch);
    """;
  /// <summary>
  /// Builds the page variant per call. The result is either the shared constant unchanged, or a new
  /// string with the extra tab, the extra panel and a longer title spliced in. The nav holds five
  /// tab buttons without the cockpit flag and six with it. The sixth button leads to the management
  /// panel.
  /// </summary>
  public static string Seite(bool cockpit) {
    // Returns the constant itself, with the placeholders left as HTML comments, which browsers do
    // not render. Because no button carries data-tab="mehr", neither a click nor the hash check in
    // the script can open the management panel.
    if (!cockpit) return Html;
    // Each Replace uses ordinal matching and replaces every occurrence. Html contains each
    // placeholder once, so the order of the three calls does not matter. Each call allocates a new
    // string, and nothing here is cached between requests. The title literal must match Html
    // exactly, including case, or the cockpit page keeps the plain title.
    return Html.Replace("<!--MEHR-TAB-->", MehrTab).Replace("<!--MEHR-PANEL-->", MehrPanel)
      .Replace("<title>FamilyGuard</title>", "<title>FamilyGuard Cockpit</title>");
  }
}
