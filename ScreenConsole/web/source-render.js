/* Draws one MediaItem into an element, for the outputs and for the control page's preview alike,
 * so both show an item the same way. Needs sync-utils.js loaded first (video sync). */
(function (root) {
  var serial = 0, styled = false;
  var CSS = ".sr{position:relative;width:100%;height:100%;overflow:hidden;container-type:size}" +
    ".sr div,.sr img,.sr video,.sr iframe{position:absolute;left:0;top:0;width:100%;height:100%;border:0;box-sizing:border-box}" +
    ".sr .srt,.sr .srt div{position:static;height:auto;display:flex;flex-direction:column;align-items:center;" +
    "justify-content:center;text-align:center;white-space:pre-wrap;font-family:'Microsoft YaHei',sans-serif}" +
    ".sr .srt{position:absolute;height:100%;font-size:min(7cqh,5cqw)}.sr .srm{font-size:min(18cqh,10cqw);font-weight:bold}" +
    ".sr table{border-collapse:collapse;font-size:min(6cqh,4cqw)}.sr td,.sr th{border:1px solid currentColor;padding:.2em .6em}" +
    "@keyframes srpulse{50%{opacity:0}}";

  function el(tag, cls, parent) {
    var e = document.createElement(tag);
    if (cls) e.className = cls;
    if (parent) parent.appendChild(e);
    return e;
  }

  function render(container, item, options) {
    options = options || {};
    if (!styled) { el("style", null, document.head).textContent = CSS; styled = true; }
    container.innerHTML = "";
    var timers = [], stream = null, dead = false, video = null;
    var box = el("div", "sr", container);
    box.style.background = item.background || "#000";
    // Seconds into the item by its stored playback, or since it was drawn when it has none.
    var clock = options.clock || Date.now, pb = options.playback || item;
    var started = pb.playbackStartedAt > 0 || pb.playbackPaused ? pb.playbackStartedAt : Date.now();
    function position() { return root.SyncUtils.position(started, pb.playbackOffsetSec, pb.playbackPaused, clock()); }
    // A join slice: the whole item is laid out on a larger canvas so this box shows only its part.
    var area = box, slice = options.slice;
    if (slice) {
      area = el("div", null, box);
      area.style.cssText = "width:" + 100 / slice.width + "%;height:" + 100 / slice.height + "%;left:" +
        -100 * slice.left / slice.width + "%;top:" + -100 * slice.top / slice.height + "%";
    }
    var look = el("div", null, area);
    // A zone transform value that is set wins over the item's own.
    var t = options.transform || {};
    function get(k) { return t[k] != null && t[k] !== "" ? t[k] : item[k]; }
    var fit = { cover: "cover", fill: "fill" }[get("fit")] || "contain";
    var filter = "brightness(" + item.brightness + "%) contrast(" + item.contrast + "%) saturate(" +
      item.saturation + "%) opacity(" + item.opacity + "%)";
    if (item.redGain !== 100 || item.greenGain !== 100 || item.blueGain !== 100) {
      var id = "srgain" + ++serial, svg = document.createElementNS("http://www.w3.org/2000/svg", "svg");
      svg.setAttribute("style", "position:absolute;width:0;height:0");
      svg.innerHTML = '<filter id="' + id + '" color-interpolation-filters="sRGB"><feColorMatrix type="matrix" values="' +
        item.redGain / 100 + " 0 0 0 0 0 " + item.greenGain / 100 + " 0 0 0 0 0 " + item.blueGain / 100 + ' 0 0 0 0 0 1 0"/></filter>';
      box.appendChild(svg);
      filter += " url(#" + id + ")";
    }
    var scale = +get("scale") || 1;
    look.style.filter = filter;
    look.style.transform = "translate(" + (get("offsetX") || 0) + "%," + (get("offsetY") || 0) + "%) rotate(" +
      (get("rotation") || 0) + "deg) scale(" + scale * (get("scaleX") || 1) + "," + scale * (get("scaleY") || 1) + ")";
    look.style.clipPath = "inset(" + (get("cropTop") || 0) + "% " + (get("cropRight") || 0) + "% " +
      (get("cropBottom") || 0) + "% " + (get("cropLeft") || 0) + "%)";

    function media(tag, src) {
      var m = el(tag, null, look);
      m.style.objectFit = fit;
      if (src) m.src = src;
      return m;
    }
    function textBox(text) {
      var d = el("div", "srt", look);
      d.style.color = item.color;
      d.textContent = text || "";
      return d;
    }
    function every(ms, fn) { fn(); timers.push(setInterval(fn, ms)); }

    var kind = item.kind, src = item.url || "/media/" + encodeURIComponent(item.id);
    if (kind === "color") look.style.background = item.color;
    else if (kind === "image") media("img", src);
    else if (kind === "video") {
      video = media("video", src);
      video.loop = !!item.loop;
      video.playsInline = true;
      // Sound only where the caller allows it (one output, never the preview).
      video.muted = item.muted || !options.audio;
      video.volume = Math.max(0, Math.min(1, item.volume / 100));
      var sync = function () {
        var pos = position(), d = video.duration;
        if (d > 0) pos = item.loop ? pos % d : Math.min(pos, d);
        // Small drift is left alone; seeking on every tick would stutter.
        if (Math.abs(video.currentTime - pos) > (pb.playbackPaused ? 0.05 : 0.3)) video.currentTime = pos;
        if (pb.playbackPaused) video.pause();
        else if (video.paused && !video.ended) video.play().catch(function () {});
      };
      video.addEventListener("loadedmetadata", function () { every(1000, sync); });
    } else if (kind === "text") textBox(item.text).className = "srt srm";
    else if (kind === "widget") widget();
    else if (kind === "source") source(item.sourceConfig || {});

    function widget() {
      var w = item.widgetData || {}, type = item.widgetType || w.type;
      var d = textBox(""), title = el("div", null, d), main = el("div", "srm", d);
      title.textContent = w.title || "";
      if (type === "clock") every(1000, function () { main.textContent = new Date(clock()).toLocaleTimeString("zh-CN", { hour12: false }); });
      else if (type === "weather") main.textContent = [w.city, w.temperature, w.condition].join(" ");
      else if (type === "countdown") {
        var start = /^\d+$/.test(w.startedAt) ? +w.startedAt : Date.parse(w.startedAt);
        if (isNaN(start)) start = Date.now();
        every(1000, function () {
          var left = Math.max(0, Math.ceil(w.running ? w.durationSeconds - (clock() - start) / 1000 : w.durationSeconds));
          var h = Math.floor(left / 3600), m = Math.floor(left / 60) % 60, s = left % 60;
          main.textContent = (h ? h + ":" : "") + (m < 10 ? "0" : "") + m + ":" + (s < 10 ? "0" : "") + s;
        });
      } else if (type === "lottery") {
        var names = (w.candidates || "").split(/[,，]/).map(function (s) { return s.trim(); }).filter(Boolean);
        main.textContent = names[Math.floor(Math.random() * names.length)] || "";
      } else if (type === "table") {
        var table = el("table", null, main);
        main.className = "";
        (w.tableData || "").split("\n").filter(function (r) { return r.trim(); }).forEach(function (row, i) {
          var tr = el("tr", null, table);
          row.split(",").forEach(function (cell) { el(i ? "td" : "th", null, tr).textContent = cell.trim(); });
        });
      }
      el("div", null, d).textContent = w.primaryText || "";
      el("div", null, d).textContent = w.secondaryText || "";
    }

    function source(sc) {
      if (sc.url) media("iframe", sc.url).allow = "autoplay; fullscreen";
      else if (sc.slides && sc.slides.length) {
        var img = media("img"), shownSlide = -1;
        every(200, function () {
          var n = root.SyncUtils.slideAt(sc.slides.length, sc.intervalSec, sc.loop, position());
          if (n === shownSlide) return;
          shownSlide = n;
          // A slide given only by its address shows that address.
          img.src = sc.slides[n].path ? "/media/" + encodeURIComponent(item.id) + "/slides/" + n : sc.slides[n].url;
        });
      } else {
        var label = textBox(sc.deviceName || sc.sourceId);
        var md = navigator.mediaDevices;
        if (!md || !md.getUserMedia) return;
        md.getUserMedia({ audio: false, video: {
          deviceId: sc.sourceId ? { exact: sc.sourceId } : undefined,
          frameRate: sc.fps || undefined, width: sc.width || undefined, height: sc.height || undefined
        } }).then(function (s) {
          stream = s;
          if (dead) return stopStream();
          var v = media("video");
          v.muted = true;
          v.srcObject = s;
          v.play().catch(function () {});
          look.removeChild(label);
        }, function () {});
      }
    }
    function stopStream() { if (stream) stream.getTracks().forEach(function (k) { k.stop(); }); }

    (item.effects || []).forEach(function (e) {
      if (!e.enabled) return;
      var o = el("div", null, area);
      o.style.opacity = e.amount / 100;
      if (e.text) {
        o.className = "srt";
        o.style.color = e.color || "#fff";
        o.textContent = e.text;
      } else {
        o.style.background = e.color || "#fff";
        o.style.mixBlendMode = e.blendMode || "normal";
      }
      if (e.animated) o.style.animation = "srpulse " + (e.cycleSec || 2) + "s ease-in-out infinite";
    });

    return {
      dispose: function () {
        dead = true;
        timers.forEach(clearInterval);
        stopStream();
        // Dropping the source stops the decoder at once instead of when the element is collected.
        if (video) { video.pause(); video.removeAttribute("src"); video.load(); }
        container.innerHTML = "";
      }
    };
  }

  var api = { render: render };
  if (typeof module !== "undefined") module.exports = api; else root.SourceRender = api;
})(this);
