/* Timing rules shared by the pages: every output computes playback and the panel chase from the
 * same stored timestamps, so separate windows agree without talking to each other. */
(function (root) {
  var api = {
    // Seconds into a playback at `now` (unix ms). A paused or never started playback (no start
    // time) stays at its offset.
    position: function (startedAt, offsetSec, paused, now) {
      var offset = +offsetSec || 0;
      return paused || !(startedAt > 0) ? offset : offset + Math.max(0, now - startedAt) / 1000;
    },
    // The slide shown `positionSec` into a show of `count` slides, each `intervalSec` long (at
    // least 0.2 s, 3 s when unset); without loop the last one stays.
    slideAt: function (count, intervalSec, loop, positionSec) {
      var n = Math.floor(positionSec / Math.max(0.2, +intervalSec || 3));
      return loop ? n % count : Math.min(n, count - 1);
    },
    // The sequence of step indices one chase cycle walks through.
    stepOrder: function (n, direction) {
      var forward = [], i;
      for (i = 0; i < n; i++) forward.push(i);
      var reverse = forward.slice().reverse();
      // The turning steps are not repeated, so a pingpong never lingers twice on an end.
      if (direction === "pingpong") return forward.concat(reverse.slice(1, -1));
      if (direction === "reverse-pingpong") return reverse.concat(forward.slice(1, -1));
      return direction === "reverse" ? reverse : forward;
    },
    // For the fixed rhythm: durations (ms) of each entry of the order, each followed by gapMs of
    // darkness; returns which entry is due `elapsedMs` into the chase, whether that is its gap, and
    // how many whole cycles have passed.
    stepAt: function (durations, gapMs, elapsedMs) {
      var gap = Math.max(0, +gapMs || 0), cycle = 0, i;
      for (i = 0; i < durations.length; i++) cycle += durations[i] + gap;
      if (!(cycle > 0)) return { index: 0, gap: false, cycle: 0 };
      // Double modulo keeps a start time in the future (clock skew) inside the cycle.
      var t = ((elapsedMs % cycle) + cycle) % cycle, n = Math.floor(elapsedMs / cycle);
      for (i = 0; i < durations.length; i++) {
        if (t < durations[i]) return { index: i, gap: false, cycle: n };
        t -= durations[i];
        if (t < gap) return { index: i, gap: true, cycle: n };
        t -= gap;
      }
      return { index: durations.length - 1, gap: gap > 0, cycle: n };
    }
  };
  if (typeof module !== "undefined") module.exports = api; else root.SyncUtils = api;
})(this);
