const test = require("node:test");
const assert = require("node:assert");
const S = require("../../ScreenConsole/web/sync-utils.js");

test("position runs from the start time, stays at the offset when paused or not started", () => {
  assert.strictEqual(S.position(1000, 2, false, 4000), 5);
  assert.strictEqual(S.position(1000, 2, true, 4000), 2);
  assert.strictEqual(S.position(0, 2, false, 4000), 2);
});

test("step order by direction", () => {
  assert.deepStrictEqual(S.stepOrder(4, "forward"), [0, 1, 2, 3]);
  assert.deepStrictEqual(S.stepOrder(4, "reverse"), [3, 2, 1, 0]);
  assert.deepStrictEqual(S.stepOrder(4, "pingpong"), [0, 1, 2, 3, 2, 1]);
  assert.deepStrictEqual(S.stepOrder(4, "reverse-pingpong"), [3, 2, 1, 0, 1, 2]);
  assert.deepStrictEqual(S.stepOrder(2, "pingpong"), [0, 1]);
});

test("step due at a time: own durations, gaps, cycling", () => {
  const d = [100, 300];
  assert.deepStrictEqual(S.stepAt(d, 50, 0), { index: 0, gap: false, cycle: 0 });
  assert.deepStrictEqual(S.stepAt(d, 50, 120), { index: 0, gap: true, cycle: 0 });
  assert.deepStrictEqual(S.stepAt(d, 50, 150), { index: 1, gap: false, cycle: 0 });
  assert.deepStrictEqual(S.stepAt(d, 50, 470), { index: 1, gap: true, cycle: 0 });
  assert.deepStrictEqual(S.stepAt(d, 50, 2 * 500 + 160), { index: 1, gap: false, cycle: 2 });
  assert.deepStrictEqual(S.stepAt(d, 0, -50), { index: 1, gap: false, cycle: -1 });
});

test("slide due at a position: loops, or stays on the last", () => {
  assert.strictEqual(S.slideAt(3, 2, true, 7), 0);
  assert.strictEqual(S.slideAt(3, 2, false, 7), 2);
  assert.strictEqual(S.slideAt(3, 0, false, 3.5), 1);
});
