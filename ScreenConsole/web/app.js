/* The control page. It holds no state of its own worth keeping: it draws plain forms from the
 * project state the host gives (/api/host-init), sends every edit back as the whole state
 * (update-state) and takes the host's normalized answer, so the host's rules always win. It talks to
 * the host only through fetch, so it works the same in WebView2 and in a plain browser. */
(function () {
  "use strict";

  // ---- Rules (pure, tested with node) ----

  function newId(prefix, list) {
    var id;
    do id = prefix + "-" + Date.now().toString(36) + Math.random().toString(36).slice(2, 6);
    while ((list || []).some(function (x) { return x && x.id === id; }));
    return id;
  }

  // Mirrors JsonUtil.NormalizeOutputLayouts, so the page lists the zones the host will keep.
  var FIXED = { single: [1, 1], "columns-2": [2, 1], "columns-3": [3, 1], "grid-4": [2, 2], "columns-5": [5, 1] };
  function grid(layout) {
    if (layout.template !== "custom") {
      var t = FIXED.hasOwnProperty(layout.template) ? FIXED[layout.template] : FIXED.single;
      return { columns: t[0], rows: t[1] };
    }
    var c = Math.max(1, Math.min(8, layout.columns | 0)), r = Math.max(1, Math.min(8, layout.rows | 0));
    if (c * r > 36) r = Math.max(1, Math.floor(36 / c));
    return { columns: c, rows: r };
  }
  function zoneCount(layout) { var g = grid(layout); return g.columns * g.rows; }

  function sceneForKey(scenes, key) {
    key = String(key || "").toUpperCase();
    if (key.length !== 1) return null;
    return scenes.filter(function (s) { return (s.shortcutKey || "").toUpperCase() === key; })[0] || null;
  }

  function sceneFromMedia(item, scenes) {
    return { id: newId("scene", scenes), name: item.name || "场景", mediaId: item.id, shortcutKey: "",
      follow: null, outputLayouts: null, panelJoin: null, lightingLinkId: "" };
  }

  // A scene keeps its own copy, so later edits of the project's layouts do not change it.
  function keepLayouts(scene, state) {
    scene.outputLayouts = JSON.parse(JSON.stringify(state.outputLayouts || []));
    scene.panelJoin = state.panelJoin ? JSON.parse(JSON.stringify(state.panelJoin)) : null;
  }

  function findLayout(state, screenId) {
    var id = String(screenId).toLowerCase();
    return state.outputLayouts.filter(function (l) { return String(l.screenId).toLowerCase() === id; })[0] || null;
  }
  function newLayout(screenId) {
    return { screenId: screenId, template: "single", columns: 1, rows: 1, columnRatios: [], rowRatios: [],
      outputWidth: 0, outputHeight: 0, zoneMediaIds: [], zoneTransforms: [], zoneLayers: [], zonePositions: [],
      mergedZoneIndices: [], disabledZoneIndices: [], panelChase: null };
  }
  function ensureLayout(state, screenId) {
    var l = findLayout(state, screenId);
    if (!l) state.outputLayouts.push(l = newLayout(screenId));
    return l;
  }

  // The host rebuilds a zone's layer from zoneMediaIds when the zone has none, so the mirror is
  // kept in step here or a removed last layer would come back.
  function removeLayer(layout, zone, index) {
    var layers = layout.zoneLayers[zone] || [];
    layers.splice(index, 1);
    var top = layers[layers.length - 1];
    if (layout.zoneMediaIds) layout.zoneMediaIds[zone] = top ? top.mediaId : null;
  }

  // The host drops a join of fewer than two valid members, so the first add makes two (halves) and
  // each later add takes the next zone not yet in the join (whole slice).
  function joinAdd(state, screens) {
    var join = state.panelJoin || { members: [] }, used = {}, free = [];
    join.members.forEach(function (m) { used[String(m.screenId).toLowerCase() + "/" + m.zoneIndex] = 1; });
    screens.forEach(function (s) {
      var l = findLayout(state, s.id), n = l ? zoneCount(l) : 1;
      for (var z = 0; z < n; z++) if (!used[s.id.toLowerCase() + "/" + z]) free.push([s.id, z]);
    });
    var want = join.members.length ? 1 : 2;
    if (free.length < want) return false;
    free.slice(0, want).forEach(function (f, i) {
      ensureLayout(state, f[0]);
      join.members.push({ screenId: f[0], zoneIndex: f[1],
        slice: want === 2 ? { left: i / 2, top: 0, width: 0.5, height: 1 } : { left: 0, top: 0, width: 1, height: 1 } });
    });
    state.panelJoin = join;
    return true;
  }

  // A layer (re)starts at its start time; every layer in its sync group, on any screen or scene,
  // restarts with it on the same stamp, so they share one clock.
  function restartLayer(state, layer, now, paused) {
    var layouts = state.outputLayouts.concat.apply(state.outputLayouts, state.scenes.map(function (s) { return s.outputLayouts || []; }));
    layouts.forEach(function (l) {
      (l.zoneLayers || []).forEach(function (zone) {
        (zone || []).forEach(function (y) {
          if (y !== layer && !(layer.syncGroup && y.syncGroup === layer.syncGroup)) return;
          y.playbackStartedAt = now;
          y.playbackOffsetSec = y.startSec;
          y.playbackPaused = paused;
        });
      });
    });
  }

  function parseNums(text) {
    return String(text).split(/[,，\s]+/).filter(Boolean).map(Number).filter(isFinite);
  }
  // Zones are shown counted from 1; the state counts from 0.
  function parseZones(text) {
    return parseNums(text).map(function (n) { return n - 1; }).filter(function (n, i, a) {
      return n >= 0 && n % 1 === 0 && a.indexOf(n) === i;
    });
  }

  var api = { newId: newId, grid: grid, zoneCount: zoneCount, sceneForKey: sceneForKey, sceneFromMedia: sceneFromMedia,
    keepLayouts: keepLayouts, findLayout: findLayout, ensureLayout: ensureLayout, removeLayer: removeLayer,
    joinAdd: joinAdd, restartLayer: restartLayer, parseNums: parseNums, parseZones: parseZones };
  if (typeof module !== "undefined") { module.exports = api; return; }

  // ---- Page ----

  var S = null, pending = null, screens = [], outputs = [], status = {}, stamp, recent = [];
  var sel = null, cur = null, shown = null, view = null;

  function opts(s) { return s.split(",").map(function (p) { return p.split(":"); }); }
  var KIND = { image: "图片", video: "视频", text: "文字", color: "颜色", widget: "组件", source: "来源" };
  var WIDGETS = opts("clock:时钟,weather:天气,countdown:倒计时,lottery:抽奖,table:表格");
  var FITS = opts("contain:适应,cover:填满,fill:拉伸");
  var TRANS = opts("fade:淡入淡出,cut:直切");
  var BLENDS = opts("normal:正常,multiply:正片叠底,screen:滤色,overlay:叠加,darken:变暗,lighten:变亮,soft-light:柔光,difference:差值,color:颜色");
  var TEMPLATES = opts("single:单画面,columns-2:两列,columns-3:三列,grid-4:四宫格,columns-5:五列,custom:自定义");
  var MODES = opts("light:逐个点亮,dark:逐个熄灭,build-light:依次累加点亮,build-dark:依次累加熄灭,alternate:交替,edges:两端");
  var RHYTHMS = opts("fixed:固定节奏,music:跟随音乐");
  var DIRS = opts("forward:正向,reverse:反向,pingpong:往返,reverse-pingpong:反向往返");
  var CHASE_TRANS = opts("cut:直切,fade:淡入淡出,slide:滑动,scale:缩放,mosaic:马赛克");

  function $(id) { return document.getElementById(id); }
  // Children may be nested lists and may hold null/false for parts left out.
  function kids(args, from) {
    return [].slice.call(args, from).flat(9).filter(function (k) { return k != null && k !== false; });
  }
  function h(tag, props) {
    var e = document.createElement(tag);
    Object.assign(e, props || {});
    e.append.apply(e, kids(arguments, 2));
    return e;
  }
  function put(id) {
    var e = $(id);
    e.replaceChildren.apply(e, kids(arguments, 1));
  }
  function btn(text, fn) { return h("button", { type: "button", textContent: text, onclick: fn }); }
  function box(legend) { return h("fieldset", {}, h("legend", { textContent: legend }), [].slice.call(arguments, 1)); }
  function msg(text, error) { var s = $("msg"); s.textContent = text; s.className = error ? "error" : ""; }

  // One labelled control bound to obj[key]. type: t text, a textarea, c colour, b checkbox, i/n whole/decimal
  // number, i?/n? number that may be empty (null), or a list of [value, label] options.
  function f(label, obj, key, type, after) {
    var v = obj[key], e;
    if (Array.isArray(type)) {
      e = h("select", {}, type.map(function (o) { return h("option", { value: o[0], textContent: o[1] }); }));
      e.value = v == null ? "" : v;
    } else if (type === "a") e = h("textarea", { value: v || "", rows: 3 });
    else {
      e = h("input", { type: { t: "text", c: "color", b: "checkbox" }[type] || "number" });
      if (type === "b") e.checked = !!v;
      else e.value = v == null ? "" : v;
      if (type[0] === "n") e.step = "any";
    }
    e.onchange = function () {
      var x = type === "b" ? e.checked : e.value;
      if (typeof type === "string" && /^[in]/.test(type)) x = x === "" && type[1] === "?" ? null : type[0] === "i" ? Math.round(+x || 0) : +x || 0;
      obj[key] = x;
      if (after) after(x);
      save();
    };
    return h("label", { className: type === "a" ? "wide" : "" }, label, e);
  }
  function row() { return h("div", { className: "row" }, [].slice.call(arguments)); }

  // ---- Talking to the host ----

  function cmd(body) {
    return fetch("/api/command", { method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify(body) })
      .then(function (r) { return r.json(); })
      .then(function (r) {
        if (!r.ok) msg(r.error || "操作失败", true);
        else if (r.state) take(r.state);
        return r;
      }, function (e) { msg("无法连接主程序：" + e.message, true); return { ok: false }; });
  }
  function save() {
    return cmd({ action: "update-state", state: S });
  }

  // Nothing is redrawn under a field being typed in, nor under a pressed mouse button (the edit
  // committed on mousedown would otherwise replace the button before its click); the newer state
  // waits until then.
  var down = false;
  function busy() {
    var a = document.activeElement;
    return down || a && (a.tagName === "TEXTAREA" || a.tagName === "INPUT" && !/checkbox|color/.test(a.type));
  }
  function take(state) {
    if (busy()) { pending = state; return; }
    S = state;
    pending = null;
    render();
  }
  function redraw() { take(pending || S); }
  function flush() { setTimeout(function () { if (pending && !busy()) take(pending); }); }

  function load() {
    return fetch("/api/host-init").then(function (r) { return r.json(); }).then(function (init) {
      screens = init.screens || [];
      outputs = init.outputs || [];
      if (!S) sel = init.state.previewMediaId;
      take(init.state);
    });
  }
  function poll() {
    fetch("/api/status").then(function (r) { return r.json(); }).then(function (st) {
      status = st;
      paintStatus();
      if (st.updatedAt !== stamp) return load().then(function () { stamp = st.updatedAt; });
    }).catch(function () { $("state").textContent = "未连接主程序"; })
      .then(function () { setTimeout(poll, 1000); });
  }
  function loadRecent() {
    cmd({ action: "recent-projects" }).then(function (r) { if (r.ok) { recent = r.projects || []; if (S) renderProject(); } });
  }
  function done(r) {
    if (!r.ok || r.cancelled) return;
    msg(r.path ? "工程：" + r.path : "完成");
    if (r.path) loadRecent();
  }
  function show(obj) { $("out").textContent = JSON.stringify(obj, null, 2); }

  // ---- Drawing ----

  function render() {
    var all = document.querySelectorAll("input,select,textarea,button"), old = document.activeElement, at = [].indexOf.call(all, old);
    renderProject(); renderLibrary(); renderEditor(); renderScenes(); renderScreens(); renderLayout(); renderJoin(); renderMisc();
    paintStatus();
    // Focus goes back to the control at the same place, since the one that had it was redrawn;
    // only to one of the same sort (never a text field, which would hold back later redraws).
    var again = document.querySelectorAll("input,select,textarea,button")[at];
    if (at >= 0 && old !== document.activeElement && again && again.tagName === old.tagName && again.type === old.type) again.focus();
    renderPreview();
  }

  function paintStatus() {
    $("blackout").textContent = status.blackout ? "取消黑屏" : "黑屏";
    $("pause").textContent = status.outputPaused ? "继续播放" : "暂停";
    $("state").textContent = status.version ? "版本 " + status.version + " · 输出 " + (status.outputs || []).length + " 个" +
      (status.blackout ? " · 黑屏中" : "") + (status.outputPaused ? " · 已暂停" : "") : "";
  }

  function renderProject() {
    put("project", f("工程名称", S.settings, "projectName", "t"),
      h("div", { className: "note", textContent: "最近的工程" }),
      h("ul", { className: "list" }, recent.map(function (p) {
        return h("li", { title: p.path, onclick: function () { cmd({ action: "open-project", path: p.path }).then(done); } },
          p.name + " ", h("small", { textContent: p.modifiedAt || "" }));
      })));
  }

  function renderLibrary() {
    put("library", S.library.map(function (m) {
      return h("li", { className: m.id === sel ? "sel" : "", onclick: function () { select(m.id); } },
        "[" + (KIND[m.kind] || m.kind) + "] " + m.name,
        m.id === S.programMediaId && h("b", { textContent: " 节目" }), m.id === S.previewMediaId && h("i", { textContent: " 预览" }));
    }));
  }

  function select(id) {
    sel = id;
    redraw();
    cmd({ action: "preview", mediaId: id });
  }

  function addMedia(item) {
    item.id = newId("media", S.library);
    S.library.push(item);
    save().then(function (r) { if (r.ok) select(item.id); });
  }

  function renderPreview() {
    var m = S.library.filter(function (x) { return x.id === sel; })[0], key = m ? JSON.stringify(m) : "";
    // Redrawn only when the item changed, so a playing video is not restarted by every reload.
    if (key === shown) return;
    shown = key;
    if (view) view.dispose();
    view = null;
    put("preview");
    if (m && window.SourceRender) view = window.SourceRender.render($("preview"), m, { audio: false });
  }

  function renderEditor() {
    var m = S.library.filter(function (x) { return x.id === sel; })[0], k = m && m.kind, out = [];
    if (!m) return put("editor", "在媒体库中选择一个素材");
    out.push(row(f("名称", m, "name", "t"),
      btn("直接上屏", function () { cmd({ action: "go-live", mediaId: m.id }); }),
      btn("删除", function () {
        if (!confirm("删除素材“" + m.name + "”？")) return;
        S.library.splice(S.library.indexOf(m), 1);
        save();
      })));
    if (m.path) out.push(h("div", { className: "note", textContent: m.path }));
    if (k === "text") out.push(f("文字", m, "text", "a"));
    out.push(row((k === "text" || k === "color" || k === "widget") && f(k === "color" ? "颜色" : "文字颜色", m, "color", "c"),
      f("背景", m, "background", "c")));
    if (k === "video") out.push(row(f("音量", m, "volume", "i"), f("循环", m, "loop", "b"), f("静音", m, "muted", "b")));
    if (k === "widget") out.push(widgetBox(m));
    if (k === "source") out.push(sourceBox(m));
    // The host resets the fit of images and videos unless fitUserSet says the user chose it.
    out.push(box("画面", k !== "color" && k !== "text" && f("适配", m, "fit", FITS, function () { m.fitUserSet = true; }),
      row(f("亮度", m, "brightness", "i"), f("对比度", m, "contrast", "i"), f("饱和度", m, "saturation", "i"), f("不透明度", m, "opacity", "i")),
      row(f("红", m, "redGain", "i"), f("绿", m, "greenGain", "i"), f("蓝", m, "blueGain", "i")),
      row(f("缩放", m, "scale", "n"), f("横向缩放", m, "scaleX", "n"), f("纵向缩放", m, "scaleY", "n"), f("旋转°", m, "rotation", "i")),
      row(f("水平偏移%", m, "offsetX", "n"), f("垂直偏移%", m, "offsetY", "n")),
      row(f("裁左%", m, "cropLeft", "n"), f("裁右%", m, "cropRight", "n"), f("裁上%", m, "cropTop", "n"), f("裁下%", m, "cropBottom", "n"))));
    out.push(effectsBox(m));
    put("editor", out);
  }

  function widgetBox(m) {
    var w = m.widgetData || (m.widgetData = { type: m.widgetType }), t = m.widgetType, out = [];
    out.push(f("类型", m, "widgetType", WIDGETS, function (v) { m.widgetKind = v; w.type = v; }),
      row(f("标题", w, "title", "t"), f("主文字", w, "primaryText", "t"), f("副文字", w, "secondaryText", "t")));
    if (t === "weather") out.push(row(f("城市", w, "city", "t"), f("温度", w, "temperature", "t"), f("天气", w, "condition", "t")));
    if (t === "countdown") out.push(row(f("时长(秒)", w, "durationSeconds", "i"), f("运行", w, "running", "b"), f("开始时间", w, "startedAt", "t"),
      btn("从现在开始", function () { w.startedAt = new Date().toISOString(); w.running = true; save(); })));
    if (t === "lottery") out.push(f("候选项(逗号分隔)", w, "candidates", "t"));
    if (t === "table") out.push(f("表格(每行一行，逗号分隔单元格)", w, "tableData", "a"));
    return box("组件", out);
  }

  function sourceBox(m) {
    var c = m.sourceConfig || (m.sourceConfig = {});
    c.slides = c.slides || [];
    return box("来源（网页、幻灯片、采集设备，按此顺序取第一个已填的）",
      f("网页地址", c, "url", "t"),
      row(f("每张秒数", c, "intervalSec", "n"), f("循环", c, "loop", "b")),
      c.slides.map(function (s, i) {
        return row(f("名称", s, "name", "t"), f("文件路径", s, "path", "t"), f("地址", s, "url", "t"),
          btn("删除", function () { c.slides.splice(i, 1); save(); }));
      }),
      btn("添加幻灯片", function () { c.slides.push({ name: "幻灯片 " + (c.slides.length + 1), path: "", url: "" }); save(); }),
      row(f("设备名称", c, "deviceName", "t"), f("设备编号", c, "sourceId", "t")),
      row(f("帧率", c, "fps", "i"), f("宽", c, "width", "i"), f("高", c, "height", "i")));
  }

  function effectsBox(m) {
    m.effects = m.effects || [];
    return box("效果", m.effects.map(function (e, i) {
      return row(f("编号", e, "id", "t"), f("启用", e, "enabled", "b"), f("强度%", e, "amount", "i"), f("颜色", e, "color", "c"),
        f("文字", e, "text", "t"), f("混合", e, "blendMode", BLENDS), f("周期秒", e, "cycleSec", "n?"), f("闪动", e, "animated", "b"),
        btn("删除", function () { m.effects.splice(i, 1); save(); }));
    }), btn("添加效果", function () {
      m.effects.push({ id: newId("effect", m.effects), enabled: true, amount: 50, color: "#000000", text: "", blendMode: "normal", cycleSec: null, animated: false });
      save();
    }));
  }

  function mediaOptions() {
    return [["", "（无）"]].concat(S.library.map(function (m) { return [m.id, m.name]; }));
  }

  function renderScenes() {
    put("scenes", S.scenes.map(function (s, i) {
      var live = s.id === S.currentSceneId, fo = s.follow;
      return h("div", { className: "scene" + (live ? " live" : "") },
        row(btn(live ? "● 直播中" : "上屏", function () { cmd({ action: "go-live", sceneId: s.id }); }),
          f("名称", s, "name", "t"), h("span", { className: "key" }, f("快捷键", s, "shortcutKey", "t")),
          btn("删除", function () { S.scenes.splice(i, 1); save(); })),
        f("素材", s, "mediaId", mediaOptions()),
        row(f("自动接续", { v: !!fo }, "v", "b", function (v) {
          var other = S.scenes.filter(function (o) { return o !== s; })[0];
          s.follow = v ? { targetSceneId: other ? other.id : "", delayMs: 5000, transition: "fade", transitionMs: 800 } : null;
        }), fo && [
          f("接续到", fo, "targetSceneId", S.scenes.filter(function (o) { return o !== s; }).map(function (o) { return [o.id, o.name]; })),
          f("延时ms", fo, "delayMs", "i"), f("转场", fo, "transition", TRANS), f("转场ms", fo, "transitionMs", "i")]),
        s.outputLayouts ? row("场景使用自己的布局和拼接", btn("清除", function () { s.outputLayouts = null; s.panelJoin = null; save(); }))
          : btn("把当前布局和拼接存入场景", function () { keepLayouts(s, S); save(); }));
    }));
  }

  function renderScreens() {
    put("screens", screens.map(function (sc) {
      var on = S.selectedScreens.indexOf(sc.id) >= 0;
      return h("li", { className: sc.id === cur ? "sel" : "" },
        f("输出", { v: on }, "v", "b", function (v) {
          if (v) S.selectedScreens.push(sc.id);
          else S.selectedScreens.splice(S.selectedScreens.indexOf(sc.id), 1);
        }),
        h("span", { onclick: function () { cur = sc.id; redraw(); } },
          " 屏幕" + (sc.index + 1) + " " + sc.name + " " + sc.width + "×" + sc.height + (sc.primary ? " 主屏" : "") +
          (outputs.indexOf(sc.id) >= 0 ? " [输出中]" : "")));
    }));
  }

  // Chase times are counted from playbackStartedAt, so every change restarts it for all outputs alike.
  function restart(chase) { chase.playbackStartedAt = Date.now(); chase.playbackOffsetMs = 0; }

  function renderLayout() {
    var sc = screens.filter(function (x) { return x.id === cur; })[0] || screens[0];
    if (!sc) return put("layout", "没有检测到屏幕");
    cur = sc.id;
    var L = findLayout(S, sc.id) || newLayout(sc.id), n = zoneCount(L);
    // The layout joins the state only once something in it is edited.
    function F(label, obj, key, type, after) {
      return f(label, obj, key, type, function (v) {
        if (!findLayout(S, sc.id)) S.outputLayouts.push(L);
        if (after) after(v);
      });
    }
    function flag(label, list, z) {
      return F(label, { v: L[list].indexOf(z) >= 0 }, "v", "b", function (v) {
        if (v) L[list].push(z); else L[list].splice(L[list].indexOf(z), 1);
      });
    }
    var zones = [];
    for (var z = 0; z < n; z++) zones.push(zoneBox(L, z, F, flag));
    var ch = L.panelChase, C = function (label, key, type) { return F(label, ch, key, type, function () { restart(ch); }); };
    put("layout", h("h3", { textContent: "屏幕" + (sc.index + 1) + " 布局" }),
      row(F("模板", L, "template", TEMPLATES, function () { var g = grid(L); L.columns = g.columns; L.rows = g.rows; }),
        L.template === "custom" && [F("列", L, "columns", "i"), F("行", L, "rows", "i")]),
      row(F("列比例", { v: (L.columnRatios || []).join(",") }, "v", "t", function (v) { L.columnRatios = parseNums(v); }),
        F("行比例", { v: (L.rowRatios || []).join(",") }, "v", "t", function (v) { L.rowRatios = parseNums(v); })),
      // The host keeps a size only with both sides set, so the other side starts at the screen's.
      row(F("输出宽", L, "outputWidth", "i", function () { L.outputHeight = L.outputHeight || sc.height; }),
        F("输出高", L, "outputHeight", "i", function () { L.outputWidth = L.outputWidth || sc.width; }), h("small", { textContent: "0 = 屏幕大小" })),
      // The host drops a merge of fewer than two zones, so the zones are given together.
      row(F("合并区域", { v: L.mergedZoneIndices.map(function (x) { return x + 1; }).join(",") }, "v", "t", function (v) { L.mergedZoneIndices = parseZones(v); }),
        h("small", { textContent: "如 4,5；合并为包含这些区域的矩形" })),
      zones,
      n < 2 ? h("div", { className: "note", textContent: "面板追逐需要至少两个区域" }) : box("面板追逐",
        F("启用", { v: !!(ch && ch.enabled) }, "v", "b", function (v) {
          ch = L.panelChase = L.panelChase || { mode: "light", rhythm: "fixed", direction: "forward", stepMs: 500, gapMs: 0,
            transition: "cut", transitionMs: 240, steps: [] };
          ch.enabled = v;
          restart(ch);
        }),
        ch && [row(C("模式", "mode", MODES), C("节奏", "rhythm", RHYTHMS), C("方向", "direction", DIRS)),
          row(C("每步ms", "stepMs", "i"), C("间隔ms", "gapMs", "i"), C("切换", "transition", CHASE_TRANS), C("切换ms", "transitionMs", "i")),
          h("div", { className: "note", textContent: "步骤（不填则逐个区域）" }),
          ch.steps.map(function (st, i) {
            return row(F("区域", { v: st.zones.map(function (x) { return x + 1; }).join(",") }, "v", "t", function (v) { st.zones = parseZones(v); restart(ch); }),
              F("时长ms", st, "durationMs", "i?", function () { restart(ch); }),
              btn("删除", function () { ch.steps.splice(i, 1); restart(ch); save(); }));
          }),
          btn("添加步骤", function () { ch.steps.push({ zones: [ch.steps.length % n], durationMs: null }); restart(ch); save(); })]));
  }

  function zoneBox(L, z, F, flag) {
    var pos = L.zonePositions[z] || (L.zonePositions[z] = { x: 0, y: 0 }), layers = L.zoneLayers[z] || [];
    return box("区域 " + (z + 1),
      row(flag("停用", "disabledZoneIndices", z), F("位置X", pos, "x", "n"), F("位置Y", pos, "y", "n")),
      layers.map(function (ly, i) {
        var t = ly.transform || (ly.transform = {}), restart = function () { restartLayer(S, ly, Date.now(), !!status.outputPaused); };
        return h("div", { className: "layer" },
          row("图层" + (i + 1), F("素材", ly, "mediaId", mediaOptions()), F("开始秒", ly, "startSec", "n", restart), F("结束秒", ly, "endSec", "n?", restart),
            F("同步组", ly, "syncGroup", "t", restart), btn("删除", function () { removeLayer(L, z, i); save(); })),
          row(F("适配", t, "fit", [["", "（素材）"]].concat(FITS)), F("缩放", t, "scale", "n?"), F("横向", t, "scaleX", "n?"), F("纵向", t, "scaleY", "n?"),
            F("偏移X", t, "offsetX", "n?"), F("偏移Y", t, "offsetY", "n?"), F("旋转", t, "rotation", "i?")),
          row(F("裁左", t, "cropLeft", "n?"), F("裁右", t, "cropRight", "n?"), F("裁上", t, "cropTop", "n?"), F("裁下", t, "cropBottom", "n?")));
      }),
      btn("添加图层（选中的素材）", function () {
        if (!sel) return msg("请先在媒体库选择素材", true);
        if (!findLayout(S, L.screenId)) S.outputLayouts.push(L);
        while (L.zoneLayers.length <= z) L.zoneLayers.push([]);
        var layer = { id: newId("layer", L.zoneLayers[z]), mediaId: sel, startSec: 0, endSec: null, syncGroup: "", transform: {} };
        L.zoneLayers[z].push(layer);
        restartLayer(S, layer, Date.now(), !!status.outputPaused);
        save();
      }));
  }

  function renderJoin() {
    var J = S.panelJoin, members = J ? J.members : [];
    var scr = screens.map(function (s) { return [s.id, "屏幕" + (s.index + 1) + " " + s.name]; });
    put("join", h("div", { className: "note", textContent: "节目素材跨这些区域显示，每个区域显示其中一块（0~1 的比例）" }),
      members.map(function (m, i) {
        var s = m.slice || (m.slice = { left: 0, top: 0, width: 1, height: 1 });
        return row(f("屏幕", m, "screenId", scr), f("区域", { v: m.zoneIndex + 1 }, "v", "i", function (v) { m.zoneIndex = v - 1; }),
          f("左", s, "left", "n"), f("上", s, "top", "n"), f("宽", s, "width", "n"), f("高", s, "height", "n"),
          btn("删除", function () { members.splice(i, 1); save(); }));
      }),
      btn("添加拼接区域", function () { if (joinAdd(S, screens)) save(); else msg("没有可加入的空闲区域", true); }),
      J && btn("取消拼接", function () { S.panelJoin = null; save(); }));
  }

  function renderMisc() {
    put("misc", row(f("转场", S.transition, "kind", TRANS), f("时长ms", S.transition, "durationMs", "i")),
      row(f("窗口置顶", S.settings, "topMost", "b"), f("启动时打开输出", S.settings, "startOutputsOnLaunch", "b"),
        f("锁定面板位置", S.settings, "panelsLocked", "b")));
  }

  // ---- Buttons in the page's frame ----

  function widgetItem() {
    var t = $("widgetType").value;
    return { kind: "widget", name: $("widgetType").selectedOptions[0].textContent, widgetType: t, widgetKind: t, widgetData: { type: t } };
  }
  function importMedia(kind) {
    cmd({ action: "import-media", kind: kind }).then(function (r) {
      if (!r.ok || r.cancelled) return;
      var failed = r.failed || [];
      if (failed.length) msg("导入失败：" + failed.map(function (x) { return x.name + "（" + x.error + "）"; }).join("；"), true);
      else msg("已导入 " + (r.added || []).length + " 个文件");
      if (r.added && r.added.length) select(r.added[0]);
    });
  }
  function installUpdate() {
    cmd({ action: "install-update" }).then(function (r) { if (r.ok) progress(); });
    function progress() {
      cmd({ action: "update-progress" }).then(function (r) {
        var p = r.progress;
        if (!r.ok || !p) return;
        if (p.error) return msg("更新失败：" + p.error, true);
        msg(p.done ? "下载完成，正在启动安装程序" : "正在下载更新 " + Math.round(p.percentage || 0) + "%");
        if (!p.done) setTimeout(progress, 500);
      });
    }
  }
  var ACT = {
    "new-project": function () { if (confirm("新建工程？当前工程未保存的修改将丢失。")) cmd({ action: "new-project" }).then(done); },
    "import-image": function () { importMedia("image"); },
    "import-video": function () { importMedia("video"); },
    "add-text": function () { addMedia({ kind: "text", name: "文字", text: "文字" }); },
    "add-color": function () { addMedia({ kind: "color", name: "颜色", color: "#2060c0" }); },
    "add-widget": function () { addMedia(widgetItem()); },
    "add-source": function () { addMedia({ kind: "source", name: "来源", sourceConfig: { url: "", slides: [] } }); },
    "add-scene": function () {
      var m = S.library.filter(function (x) { return x.id === sel; })[0];
      if (!m) return msg("请先在媒体库选择素材", true);
      S.scenes.push(sceneFromMedia(m, S.scenes));
      save();
    },
    blackout: function () { cmd({ action: "blackout", value: !status.blackout }).then(poll1); },
    pause: function () { cmd({ action: "pause-outputs", value: !status.outputPaused }).then(poll1); },
    "output-diagnostics": function () { cmd({ action: "output-diagnostics" }).then(function (r) { if (r.ok) show(r.outputs); }); },
    "check-update": function () {
      cmd({ action: "check-update" }).then(function (r) {
        var u = r.update;
        if (!r.ok || !u) return;
        msg("当前版本 " + u.currentVersion + "，最新版本 " + (u.availableVersion || "无") + (u.isUpdateAvailable ? "，可以安装更新" : "，已是最新"));
        show(u);
      });
    },
    "install-update": installUpdate
  };
  // The toggles read the host's answer through the status, so the label follows the real state.
  function poll1() {
    fetch("/api/status").then(function (r) { return r.json(); }).then(function (st) { status = st; paintStatus(); }, function () {});
  }

  document.addEventListener("click", function (e) {
    var a = e.target.getAttribute && e.target.getAttribute("data-act");
    if (!a || !S) return;
    if (ACT[a]) ACT[a]();
    else cmd({ action: a }).then(done);
  });
  document.addEventListener("keydown", function (e) {
    if (!S || e.ctrlKey || e.altKey || e.metaKey || /^(INPUT|TEXTAREA|SELECT)$/.test(e.target.tagName)) return;
    var s = sceneForKey(S.scenes, e.key);
    if (s) { e.preventDefault(); cmd({ action: "go-live", sceneId: s.id }); }
  });
  document.addEventListener("focusout", flush);
  // A select's list may swallow the mouseup, and a select is not redrawn from under its click anyway.
  document.addEventListener("mousedown", function (e) { down = !/^(SELECT|OPTION)$/.test(e.target.tagName); }, true);
  document.addEventListener("mouseup", function () { setTimeout(function () { down = false; flush(); }); }, true);

  load().then(poll, poll);
  loadRecent();
})();
