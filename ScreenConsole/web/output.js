/* One output window: draws, for its screen, the live layout (or the program media) from the host
 * state, and runs layer timing, the panel chase, blackout and pause on a short tick. */
(function () {
  var query = new URLSearchParams(location.search);
  var SCREEN = query.get("screen") || "", AUDIO = query.get("audio") === "1", TOKEN = query.get("captureToken") || "";
  var webview = window.chrome && window.chrome.webview;
  var stage = document.getElementById("stage");
  var state = null, transition = null, blackout = false, paused = false, pausedAt = 0, beat = null, lastUpdate = null;
  var shown = null, ready = false, chaseStep = null;

  function post(message) { if (webview) webview.postMessage(message); }
  function same(a, b) { return String(a || "").toLowerCase() === String(b || "").toLowerCase(); }
  // While paused the whole page stands still at the moment of the pause.
  function now() { return pausedAt || Date.now(); }
  function media(id) {
    return id ? (state.library || []).filter(function (m) { return m && same(m.id, id); })[0] : null;
  }

  function live() {
    var scene = (state.scenes || []).filter(function (s) { return s && s.id === state.currentSceneId; })[0];
    var layouts = scene && scene.outputLayouts && scene.outputLayouts.length ? scene.outputLayouts : state.outputLayouts || [];
    var join = scene && scene.panelJoin || state.panelJoin;
    return {
      scene: scene,
      layout: layouts.filter(function (l) { return same(l.screenId, SCREEN); })[0],
      members: (join && join.members || []).filter(function (m) { return same(m.screenId, SCREEN); }),
      program: media(state.programMediaId || scene && scene.mediaId)
    };
  }

  function setFlags(black, pause) {
    blackout = !!black;
    if (!!pause !== paused) { paused = !!pause; pausedAt = paused ? Date.now() : 0; }
  }

  // Rebuilds only when something this screen shows has changed, so videos and widgets keep
  // running across unrelated edits.
  function apply() {
    if (!state) return;
    var L = live(), items = [];
    if (L.layout) L.layout.zoneLayers.forEach(function (z) { (z || []).forEach(function (l) { items.push(media(l.mediaId)); }); });
    var locked = !!(state.settings && state.settings.panelsLocked === true);
    var key = JSON.stringify([L.layout, L.members, L.program, items, locked]);
    if (shown && shown.key === key) return;
    var programKey = (L.scene && L.scene.id) + "|" + (L.program && L.program.id);
    build(L, key, programKey, locked);
    if (!ready) { ready = true; post({ action: "output-ready" }); }
  }

  function build(L, key, programKey, locked) {
    var next = { key: key, programKey: programKey, programId: L.program && L.program.id, el: document.createElement("div"), handles: [], zones: [], layers: [], layout: L.layout };
    var root = next.el;
    root.className = "scene" + (locked ? "" : " unlocked");
    function draw(box, item, transform, playback, slice) {
      // Playback pauses through the host's stamps; the clock stops what runs by the time alone.
      next.handles.push(SourceRender.render(box, item, { audio: AUDIO, transform: transform, playback: playback, slice: slice, clock: now }));
    }
    function cell(parent) { var d = document.createElement("div"); d.className = "layer"; parent.appendChild(d); return d; }
    var lay = L.layout;
    if (!lay) { if (L.program) draw(cell(root), L.program, null, L.program, null); }
    else {
      var cols = lay.columns, count = lay.zoneLayers.length, merged = lay.mergedZoneIndices || [];
      var chase = lay.panelChase && lay.panelChase.enabled ? lay.panelChase : null;
      root.style.display = "grid";
      root.style.gridTemplateColumns = lay.columnRatios.map(function (r) { return r + "fr"; }).join(" ");
      root.style.gridTemplateRows = lay.rowRatios.map(function (r) { return r + "fr"; }).join(" ");
      // A layout with an output size is drawn in that many pixels from the top-left.
      if (lay.outputWidth > 0 && lay.outputHeight > 0) { root.style.width = lay.outputWidth + "px"; root.style.height = lay.outputHeight + "px"; }
      if (chase) { root.className += " tr-" + chase.transition; root.style.setProperty("--t", chase.transitionMs + "ms"); }
      for (var i = 0; i < count; i++) {
        if ((lay.disabledZoneIndices || []).indexOf(i) >= 0 || merged.indexOf(i) > 0) continue;
        // The first merged index stands for the whole merge and spans its bounding cells.
        var idx = merged.indexOf(i) === 0 ? merged : [i];
        var rs = idx.map(function (k) { return Math.floor(k / cols); }), cs = idx.map(function (k) { return k % cols; });
        var zone = document.createElement("div"), content = document.createElement("div");
        zone.className = "zone";
        content.className = "zc";
        zone.appendChild(content);
        zone.style.gridArea = (Math.min.apply(0, rs) + 1) + "/" + (Math.min.apply(0, cs) + 1) + "/" +
          (Math.max.apply(0, rs) + 2) + "/" + (Math.max.apply(0, cs) + 2);
        var p = lay.zonePositions[i] || { x: 0, y: 0 };
        zone.style.transform = "translate(" + p.x + "%," + p.y + "%)";
        root.appendChild(zone);
        var member = L.members.filter(function (m) { return m.zoneIndex === i; })[0];
        if (member && L.program) draw(cell(content), L.program, null, L.program, member.slice);
        else (lay.zoneLayers[i] || []).forEach(function (layer) {
          var item = media(layer.mediaId);
          if (!item) return;
          var box = cell(content);
          draw(box, item, layer.transform, layer, null);
          next.layers.push({ el: box, layer: layer });
        });
        next.zones.push({ el: zone, idx: idx });
        if (!locked) draggable(zone, i, p);
      }
    }
    stage.appendChild(root);
    var old = shown, t = transition || state.transition || {};
    shown = next;
    tick();
    if (!old) return;
    // Only a change of what is live gets the transition; edits to the same program just swap.
    if (old.programKey !== programKey && t.kind === "fade" && t.durationMs > 0) {
      root.style.opacity = 0;
      root.getBoundingClientRect();
      root.style.transition = "opacity " + t.durationMs + "ms";
      root.style.opacity = 1;
      setTimeout(function () { drop(old); }, t.durationMs);
    } else drop(old);
  }

  function drop(view) {
    view.handles.forEach(function (h) { h.dispose(); });
    if (view.el.parentNode) stage.removeChild(view.el);
  }

  // Which zone indices the chase lights now; null when no chase runs.
  function chaseLit(lay) {
    var c = lay.panelChase;
    if (!c || !c.enabled) return null;
    var steps = c.steps && c.steps.length ? c.steps : lay.zoneLayers.map(function (_, i) { return { zones: [i] }; });
    // `count` is steps taken since the start, so alternate flips on every step, across cycles too.
    var order = SyncUtils.stepOrder(steps.length, c.direction), at = 0, gap = false, count = beat ? beat.beatIndex : 0;
    if (c.rhythm === "music") at = count % order.length;
    else {
      var due = SyncUtils.stepAt(order.map(function (k) { return steps[k].durationMs || c.stepMs; }), c.gapMs,
        c.playbackOffsetMs + now() - c.playbackStartedAt);
      at = due.index;
      gap = due.gap;
      count = due.cycle * order.length + at;
    }
    var marked = {}, invert = false, mode = c.mode;
    function mark(pos) { steps[order[pos]].zones.forEach(function (z) { marked[z] = true; }); }
    if (mode === "build-light" || mode === "build-dark") {
      for (var j = 0; j <= at; j++) mark(j);
      invert = mode === "build-dark";
    } else {
      mark(at);
      // Edges: the step and its mirror from the other end of the order, closing in from both sides.
      if (mode === "edges") mark(order.length - 1 - at);
      invert = mode === "dark" || mode === "alternate" && count % 2 === 1;
    }
    chaseStep = order[at];
    return function (i) { return !gap && !marked[i] === invert; };
  }

  function tick() {
    document.body.classList.toggle("black", blackout);
    if (!shown) return;
    var t = now();
    shown.layers.forEach(function (l) {
      var L = l.layer, pos = SyncUtils.position(L.playbackStartedAt, L.playbackOffsetSec, L.playbackPaused, t);
      l.el.style.visibility = pos >= L.startSec && (L.endSec == null || pos < L.endSec) ? "" : "hidden";
    });
    chaseStep = null;
    var lit = shown.layout && chaseLit(shown.layout);
    shown.zones.forEach(function (z) {
      z.el.classList.toggle("off", !!lit && !z.idx.some(lit));
    });
  }

  function draggable(zone, index, start) {
    zone.onpointerdown = function (e) {
      var x0 = e.clientX, y0 = e.clientY, w = zone.offsetWidth, h = zone.offsetHeight, pos = null;
      function clamp(v) { return Math.max(-200, Math.min(200, Math.round(v * 10) / 10)); }
      zone.setPointerCapture(e.pointerId);
      zone.onpointermove = function (m) {
        pos = { x: clamp(start.x + (m.clientX - x0) / w * 100), y: clamp(start.y + (m.clientY - y0) / h * 100) };
        zone.style.transform = "translate(" + pos.x + "%," + pos.y + "%)";
      };
      zone.onpointerup = function () {
        zone.onpointermove = zone.onpointerup = null;
        if (!pos) return;
        fetch("/api/message", { method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify({
          type: "panel-position", captureToken: TOKEN, edit: { screenId: SCREEN, zoneIndex: index, position: pos } }) })
          .then(function (r) { return r.json(); })
          .then(function (a) { if (!a.accepted) throw 0; })
          // A refused or failed move puts the zone back where the state has it.
          .catch(function () { zone.style.transform = "translate(" + start.x + "%," + start.y + "%)"; });
      };
    };
  }

  function poll() {
    return fetch("/api/status").then(function (r) { return r.json(); }).then(function (s) {
      setFlags(s.blackout, s.outputPaused);
      if (s.updatedAt === lastUpdate && state) return apply();
      return fetch("/api/host-init").then(function (r) { return r.json(); }).then(function (init) {
        lastUpdate = s.updatedAt;
        state = init.state;
        transition = init.transition;
        apply();
      });
    }).catch(function () {});
  }

  addEventListener("keydown", function (e) { if (e.key === "Escape") post({ action: "close-output" }); });
  setInterval(tick, 40);
  if (webview) {
    webview.addEventListener("message", function (e) {
      var m = e.data || {};
      if (m.type === "state") { state = m.state; transition = m.transition; setFlags(m.blackout, m.paused); apply(); }
      // A paused output keeps its chase frozen, so beats are not taken then.
      else if (m.type === "panel-chase-beat" && !paused) beat = m;
    });
    // Retried until the host answers, since pushes only start once the page has said it is ready.
    var first = setInterval(function () { if (ready) clearInterval(first); else poll(); }, 1000);
    poll();
    setInterval(function () {
      post({ action: "output-diagnostics", snapshot: { screen: SCREEN, layoutZones: shown && shown.layout ? shown.layout.zoneLayers.length : 0,
        liveSceneId: state && state.currentSceneId, programMediaId: shown && shown.programId,
        blackout: blackout, paused: paused, chaseStep: chaseStep, at: new Date().toISOString() } });
    }, 5000);
  } else { poll(); setInterval(poll, 1000); }
})();
