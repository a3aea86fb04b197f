// Rules of the control page (ScreenConsole/web/app.js) that decide what it sends the host.
const test = require("node:test");
const assert = require("node:assert");
const app = require("../../ScreenConsole/web/app.js");

test("zone grid mirrors the host's template rules", () => {
  assert.deepStrictEqual(app.grid({ template: "grid-4", columns: 7, rows: 7 }), { columns: 2, rows: 2 });
  assert.deepStrictEqual(app.grid({ template: "bogus" }), { columns: 1, rows: 1 });
  // custom: each side 1..8, at most 36 zones by cutting rows
  assert.strictEqual(app.zoneCount({ template: "custom", columns: 8, rows: 8 }), 32);
  assert.deepStrictEqual(app.grid({ template: "custom", columns: 0, rows: 12 }), { columns: 1, rows: 8 });
});

test("shortcut keys match one character, any case", () => {
  const scenes = [{ id: "a", shortcutKey: "" }, { id: "b", shortcutKey: "Q" }];
  assert.strictEqual(app.sceneForKey(scenes, "q").id, "b");
  assert.strictEqual(app.sceneForKey(scenes, "Enter"), null);
  assert.strictEqual(app.sceneForKey(scenes, ""), null);
});

test("zone lists are typed from 1 and kept distinct", () => {
  assert.deepStrictEqual(app.parseZones("2, 1，x 2 0 1.5"), [1, 0]);
});

test("removing a zone's last layer clears its media mirror so the host does not rebuild it", () => {
  const layout = { zoneMediaIds: ["m1", "m2"], zoneLayers: [[{ mediaId: "m1" }], [{ mediaId: "m3" }, { mediaId: "m2" }]] };
  app.removeLayer(layout, 0, 0);
  app.removeLayer(layout, 1, 1);
  assert.deepStrictEqual(layout.zoneMediaIds, [null, "m3"]);
});

test("panel join grows by free zones only", () => {
  const state = { outputLayouts: [{ screenId: "S1", template: "columns-2" }], panelJoin: null };
  const screens = [{ id: "s1" }, { id: "S2" }];
  assert.ok(app.joinAdd(state, screens));
  // the first add makes the two members a join needs, side by side
  assert.deepStrictEqual(state.panelJoin.members.map(m => [m.screenId, m.zoneIndex, m.slice.left]), [["s1", 0, 0], ["s1", 1, 0.5]]);
  assert.ok(app.joinAdd(state, screens));
  // a screen without a layout gets one, so the member's zone exists
  assert.deepStrictEqual(state.outputLayouts.map(l => l.screenId), ["S1", "S2"]);
  assert.strictEqual(app.joinAdd(state, screens), false);
});

test("a scene keeps its own copy of the layouts", () => {
  const state = { outputLayouts: [{ screenId: "s1", zoneLayers: [[]] }], panelJoin: null };
  const scene = app.sceneFromMedia({ id: "m1", name: "A" }, []);
  assert.strictEqual(scene.outputLayouts, null);
  app.keepLayouts(scene, state);
  state.outputLayouts[0].zoneLayers[0].push({ mediaId: "m1" });
  assert.deepStrictEqual(scene.outputLayouts[0].zoneLayers, [[]]);
});

test("a restarted layer restarts its sync group on every screen and scene with one stamp", () => {
  const a = { startSec: 2, syncGroup: "g" }, b = { startSec: 0, syncGroup: "g" }, c = { startSec: 0, syncGroup: "", playbackStartedAt: 5 };
  const state = { outputLayouts: [{ zoneLayers: [[a], [c]] }], scenes: [{ outputLayouts: null }, { outputLayouts: [{ zoneLayers: [[b]] }] }] };
  app.restartLayer(state, a, 1000, false);
  assert.deepStrictEqual([a, b].map(l => [l.playbackStartedAt, l.playbackOffsetSec, l.playbackPaused]), [[1000, 2, false], [1000, 0, false]]);
  assert.strictEqual(c.playbackStartedAt, 5);
  // a layer outside any group restarts alone
  app.restartLayer(state, c, 2000, true);
  assert.deepStrictEqual([a.playbackStartedAt, c.playbackStartedAt, c.playbackPaused], [1000, 2000, true]);
});
