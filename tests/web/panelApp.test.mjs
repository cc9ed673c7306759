import { test, before, after } from "node:test";
import assert from "node:assert/strict";
import { openPage } from "./page.mjs";

let browser, page;
before(async () => ({ browser, page } = await openPage()));
after(() => browser.close());

const app = (fn, ...args) => page.evaluate(fn, args);
const reset = () => app(() => { window.panelApp.createAutomaticDocument([{}]); window.panelApp.clearPage(); window.posted.length = 0; });
const lastState = () => app(() => window.posted.filter((m) => m.type === "page-state").at(-1));
const decodedSize = (dataUrl) => app(([url]) => new Promise((done) => { const img = new Image(); img.onload = () => done([img.naturalWidth, img.naturalHeight]); img.src = url; }), dataUrl);
const PIXEL = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==";

test("generate lays the asked panels inside the inner frame in reading order", async () => {
  await reset();
  // A landscape frame 180 x 125 mm with verticalRatio 0 splits three panels into one row.
  const settings = { noOfPanels: 3, vanishing: 0, verticalRatio: 0, pageWidth: 210, pageHeight: 148, innerWidth: 180, innerHeight: 125 };
  for (const readingOrderLeft of [true, false]) {
    await app(() => window.panelApp.clearPage());
    const panels = await app(([s]) => {
      window.panelApp.generate(s);
      return window.panelApp.doc.pages[0].panels.map((p) => p.poly);
    }, { ...settings, readingOrderLeft });
    assert.equal(panels.length, 3);
    // The wider margin lies on the binding side, right of a left page: x 12..192, y 11.5..136.5.
    for (const [x, y] of panels.flat()) assert.ok(x >= 12 - 1e-6 && x <= 192 + 1e-6 && y >= 11.5 - 1e-6 && y <= 136.5 + 1e-6);
    const centres = panels.map((poly) => poly.reduce((sum, p) => sum + p[0], 0) / 4);
    assert.deepEqual(centres, [...centres].sort((a, b) => (readingOrderLeft ? a - b : b - a)));
  }
  assert.deepEqual(await lastState(), { type: "page-state", canGenerate: false });
});

test("addPage makes an empty current page; clearPage empties it and posts page-state", async () => {
  await reset();
  await app(() => window.panelApp.generate({ noOfPanels: 3 }));
  await app(() => window.panelApp.addPage("right", { noOfPanels: 4 }));
  const doc = await app(() => ({ count: window.panelApp.doc.pages.length, current: window.panelApp.doc.current, panels: window.panelApp.doc.pages.map((p) => p.panels.length), left: window.panelApp.doc.pages[1].settings.isLeftPage }));
  assert.deepEqual(doc, { count: 2, current: 1, panels: [3, 0], left: false });
  assert.equal((await lastState()).canGenerate, true);
  await app(() => { window.panelApp.doc.current = 0; window.panelApp.clearPage(); });
  assert.equal(await app(() => window.panelApp.doc.pages[0].panels.length), 0);
  assert.equal((await lastState()).canGenerate, true);
});

test("exportImage gives PNG and JPEG of the page plus bleed", async () => {
  await reset();
  await app(() => window.panelApp.generate({ noOfPanels: 2, pageWidth: 100, pageHeight: 150, bleed: 5 }));
  for (const [format, prefix] of [["png", "data:image/png;"], ["jpeg", "data:image/jpeg;"]]) {
    const url = await app(([f]) => window.panelApp.exportImage(f), format);
    assert.ok(url.startsWith(prefix));
    const [w, h] = await decodedSize(url);
    assert.ok(Math.abs(w / h - 110 / 160) < 0.01);
  }
});

test("createAutomaticDocument returns per-page panel targets in multiples of 64", async () => {
  const targets = await app(() => window.panelApp.createAutomaticDocument([{ noOfPanels: 3 }, { noOfPanels: 5, isLeftPage: false }]));
  assert.deepEqual(targets.map((t) => t.panels.length), [3, 5]);
  for (const { width, height } of targets.flatMap((t) => t.panels)) {
    assert.equal(width % 64, 0);
    assert.equal(height % 64, 0);
    assert.equal(Math.max(width, height), 1024);
  }
  assert.equal(new Set(targets.flatMap((t) => [t.pageId, ...t.panels.map((p) => p.panelId)])).size, 10);
});

test("addAutomaticBalloonsToPanel places balloons with tails, and rejects unknown panels", async () => {
  const [{ pageId, panels: [{ panelId }] }] = await app(() => window.panelApp.createAutomaticDocument([{ noOfPanels: 1, vanishing: 0 }]));
  const balloons = [
    { presetId: "speech-oval", text: "Run!", placement: "top-left", speaker: "Aki", speakerPlacement: "bottom-right", anchorX: 0.5, anchorY: 1 },
    { presetId: "caption-box", text: "Later.", placement: "bottom-left", speaker: "narrator", speakerPlacement: "bottom-left" },
  ];
  assert.equal(await app(([a, b, c]) => window.panelApp.addAutomaticBalloonsToPanel(a, b, c), pageId, panelId, balloons), true);
  const placed = await app(() => window.panelApp.doc.pages[0].panels[0].balloons);
  assert.deepEqual(placed.map((b) => b.text), ["Run!", "Later."]);
  assert.ok(Math.abs(placed[0].tail[0] - 71.7) < 1e-9 && placed[0].tail[1] === 195);
  assert.equal(placed[1].tail, null);
  assert.equal(await app(([a, c]) => window.panelApp.addAutomaticBalloonsToPanel(a, 9999, c), pageId, balloons), false);
});

test("exportBubblePreviewImages draws all 20 presets", async () => {
  const previews = await app(() => window.panelApp.exportBubblePreviewImages());
  assert.equal(new Set(previews.map((p) => p.id)).size, 20);
  assert.ok(previews.every((p) => p.dataUrl.startsWith("data:image/png;base64,")));
});

test("drops put an image or a balloon into the panel under the point, or report an error", async () => {
  await reset();
  await app(() => window.panelApp.generate({ noOfPanels: 1, vanishing: 0 }));
  const box = await page.locator("#pages canvas").boundingBox();
  const centre = { x: box.x + box.width / 2, y: box.y + box.height / 2 };
  await app(([p, url]) => window.deliver({ type: "host-drop", x: p.x, y: p.y, files: [{ name: "a.png", contentType: "image/png", dataUrl: url }], presetId: null }), centre, PIXEL);
  await app(([p]) => window.deliver({ type: "host-drop", x: p.x, y: p.y, files: [], presetId: "scream-burst" }), centre);
  const panel = () => app(() => { const p = window.panelApp.doc.pages[0].panels[0]; return { image: p.image?.src, balloons: p.balloons.map((b) => b.text) }; });
  assert.deepEqual(await panel(), { image: PIXEL, balloons: ["...!"] });
  await app(() => window.deliver({ type: "host-drop", x: 2, y: 2, files: [], presetId: "speech-oval" }));
  assert.equal((await app(() => window.posted.at(-1))).type, "host-drop-error");

  // A plain HTML5 file drop takes the same path.
  const dropped = await app(async ([p]) => {
    const canvas = Object.assign(document.createElement("canvas"), { width: 2, height: 2 });
    const blob = await new Promise((done) => canvas.toBlob(done, "image/png"));
    const transfer = new DataTransfer();
    transfer.items.add(new File([blob], "b.png", { type: "image/png" }));
    document.elementFromPoint(p.x, p.y).dispatchEvent(new DragEvent("drop", { bubbles: true, cancelable: true, dataTransfer: transfer, clientX: p.x, clientY: p.y }));
    return canvas.toDataURL("image/png");
  }, centre);
  await page.waitForFunction((url) => window.panelApp.doc.pages[0].panels[0].image.src === url, dropped, { timeout: 2000 });

  // Double-clicking the balloon edits its text.
  page.once("dialog", (dialog) => dialog.accept("Edited!"));
  await page.mouse.dblclick(centre.x, centre.y);
  assert.deepEqual((await panel()).balloons, ["Edited!"]);
});

test("the selected panel's buttons ask for ANIMA and for the panel export", async () => {
  const [{ pageId, panels: [{ panelId }] }] = await app(() => window.panelApp.createAutomaticDocument([{ noOfPanels: 1, vanishing: 0 }]));
  const box = await page.locator("#pages canvas").boundingBox();
  await page.mouse.click(box.x + box.width / 2, box.y + box.height / 2);
  await page.click("#animaButton");
  await page.click("#exportButton");
  assert.deepEqual(await app(() => window.posted.slice(-2)), [
    { type: "generate-anima-request", pageId, panelId },
    { type: "panel-export", pageId, panelId, automaticBalloons: [] },
  ]);
});

test("placePanelImage and anima-preview update the panel", async () => {
  const [{ pageId, panels: [{ panelId }] }] = await app(() => window.panelApp.createAutomaticDocument([{ noOfPanels: 2 }]));
  await app(([a, b, url]) => window.deliver({ type: "anima-preview", pageId: a, panelId: b, dataUrl: url, busy: true }), pageId, panelId, PIXEL);
  const state = () => app(() => { const p = window.panelApp.doc.pages[0].panels[0]; return { image: p.image?.src ?? null, preview: p.preview?.src ?? null, busy: p.busy }; });
  assert.deepEqual(await state(), { image: null, preview: PIXEL, busy: true });
  await app(([a, b]) => window.deliver({ type: "anima-preview", pageId: a, panelId: b, dataUrl: null, busy: false }), pageId, panelId);
  assert.equal(await app(([a, b, url]) => window.panelApp.placePanelImage(a, b, { name: "p.png", contentType: "image/png", dataUrl: url }, []), pageId, panelId, PIXEL), true);
  assert.deepEqual(await state(), { image: PIXEL, preview: null, busy: false });
  assert.equal(await app(([a, url]) => window.panelApp.placePanelImage(a, 9999, { dataUrl: url }, []), pageId, PIXEL), false);
});

test("bleeding panels never overlap a neighbour", async () => {
  const overlaps = await app(() => {
    // Convex panels overlap unless some side of one separates them (with 0.01 mm to spare).
    const apart = (a, b) => [a, b].some((poly) => poly.some(([px, py], i) => {
      const [qx, qy] = poly[(i + 1) % poly.length], along = ([x, y]) => x * (qy - py) - y * (qx - px);
      const [sa, sb] = [a.map(along), b.map(along)];
      return Math.max(...sa) <= Math.min(...sb) + 0.01 || Math.max(...sb) <= Math.min(...sa) + 0.01;
    }));
    let count = 0;
    for (let i = 0; i < 400; i++) {
      window.panelApp.clearPage();
      window.panelApp.generate({ noOfPanels: 3 + (i % 6), dynamic: i % 2 ? 5 : 10, vanishing: i % 2 ? 5 : 10 });
      const polys = window.panelApp.doc.pages[0].panels.map((p) => p.poly);
      count += polys.filter((a, j) => polys.some((b, k) => k > j && !apart(a, b))).length;
    }
    return count;
  });
  assert.equal(overlaps, 0);
});

test("pages that overflow the view can all be scrolled to; a single page stays centred", async () => {
  await reset();
  const edges = () => app(() => [...document.querySelectorAll("#pages canvas")].map((c) => c.getBoundingClientRect()).map((r) => [r.left, innerWidth - r.right]));
  const [[left, right]] = await edges();
  assert.ok(Math.abs(left - right) < 1);
  await app(() => { window.panelApp.addPage("left", {}); window.panelApp.addPage("right", {}); window.scrollTo(0, 0); });
  assert.ok((await edges())[0][0] >= 0);
});

test("printing to PDF puts each page whole on one white sheet", async () => {
  const b5 = { pageWidth: 182, pageHeight: 257, innerWidth: 160, innerHeight: 230 };
  await app(([s]) => window.panelApp.createAutomaticDocument([s, s, s]), b5);
  const pdf = await page.pdf({ format: "Letter", margin: { top: "1cm", right: "1cm", bottom: "1cm", left: "1cm" }, printBackground: true });
  assert.equal(pdf.toString("latin1").match(/\/Type\s*\/Page\b/g).length, 3);
  await page.emulateMedia({ media: "print" });
  assert.equal(await app(() => getComputedStyle(document.documentElement).backgroundColor), "rgb(255, 255, 255)");
  await page.emulateMedia({ media: null });
});

test("double-clicking a balloon at the panel's top-left edits it, not the buttons", async () => {
  await reset();
  await app(() => window.panelApp.generate({ noOfPanels: 1, vanishing: 0 }));
  const rect = await page.locator("#pages canvas").boundingBox();
  // A balloon dropped 8 x 4 mm into the panel's top-left corner, where the buttons used to sit.
  const [x, y] = await app(([r]) => { const [[px, py]] = window.panelApp.doc.pages[0].panels[0].poly; return [r.x + (px + 13) * 3, r.y + (py + 9) * 3]; }, rect);
  await app(([px, py]) => window.deliver({ type: "host-drop", x: px, y: py, files: [], presetId: "speech-oval" }), x, y);
  await page.mouse.click(rect.x + 2, rect.y + 2);
  page.once("dialog", (dialog) => dialog.accept("Edited!"));
  await page.mouse.dblclick(x, y);
  assert.deepEqual(await app(() => window.panelApp.doc.pages[0].panels[0].balloons.map((b) => b.text)), ["Edited!"]);
  assert.ok(!(await app(() => window.posted.some((m) => m.type === "generate-anima-request"))));
});

test("the panel sent to the chat shows the balloons it holds now", async () => {
  const [{ pageId, panels: [{ panelId }] }] = await app(() => window.panelApp.createAutomaticDocument([{ noOfPanels: 1, vanishing: 0 }]));
  await app(([a, b]) => window.panelApp.addAutomaticBalloonsToPanel(a, b, [{ presetId: "speech-oval", text: "Hi", placement: "top-left", speakerPlacement: "bottom-left" }]), pageId, panelId);
  const box = await page.locator("#pages canvas").boundingBox();
  const centre = { x: box.x + box.width / 2, y: box.y + box.height / 2 };
  await page.mouse.click(centre.x, centre.y);
  // As the host does: the button's message hands its automaticBalloons back to exportPanelImage.
  const exported = async () => {
    await page.click("#exportButton");
    return app(([a, b]) => window.panelApp.exportPanelImage(a, b, window.posted.at(-1).automaticBalloons), pageId, panelId);
  };
  const first = await exported();
  await app(() => { window.panelApp.doc.pages[0].panels[0].balloons[0].text = "Bye"; });
  const edited = await exported();
  assert.notEqual(edited, first);
  await app(([p]) => window.deliver({ type: "host-drop", x: p.x, y: p.y, files: [], presetId: "scream-burst" }), centre);
  assert.notEqual(await exported(), edited);
});
