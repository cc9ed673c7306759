// The chat drawer's bridge script (MainWindow's BuildChatGptBridgeScript) on a small chat-like page.
import { test, before, after } from "node:test";
import assert from "node:assert/strict";
import { readFileSync, writeFileSync, mkdtempSync } from "node:fs";
import { tmpdir } from "node:os";
import { join } from "node:path";
import { pathToFileURL } from "node:url";
import { openPage } from "./page.mjs";

const source = readFileSync(new URL("../../src/MainWindow.xaml.cs", import.meta.url), "utf8");
const bridge = /BuildChatGptBridgeScript\(\) => """\n([\s\S]*?)\n""";/.exec(source)[1];
const chatPage = join(mkdtempSync(join(tmpdir(), "chat-")), "chat.html");
writeFileSync(chatPage, `<textarea id="prompt-textarea"></textarea><script>
  window.received = []; window.acceptDrop = true;
  const box = document.getElementById("prompt-textarea");
  const files = (list) => [...list].map((f) => f.name + "|" + f.type + "|" + f.size);
  box.addEventListener("drop", (e) => { if (window.acceptDrop) { e.preventDefault(); window.received.push(["drop", ...files(e.dataTransfer.files)]); } });
  box.addEventListener("paste", (e) => { e.preventDefault(); window.received.push(["paste", ...files(e.clipboardData.files)]); });
</script>`);
const PIXEL = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==";
const item = { type: "host-drag-item", itemId: "1", file: { name: "panel.png", contentType: "image/png", dataUrl: PIXEL } };

let browser, page;
before(async () => {
  ({ browser, page } = await openPage(pathToFileURL(chatPage).href));
  await page.evaluate(bridge);
});
after(() => browser.close());

test("the bridge reports the prompt box and that it listens", async () => {
  const posted = await page.evaluate(() => window.posted);
  assert.deepEqual(posted.slice(0, 2), [{ type: "chat-readiness", composerReady: true }, { type: "drag-state", state: "ready" }]);
});

test("a host-drag-item ends as a File in the prompt box's drop, else its paste, else an error", async () => {
  await page.evaluate((message) => window.deliver(message), item);
  await page.evaluate((message) => { window.acceptDrop = false; window.deliver(message); }, item);
  assert.deepEqual(await page.evaluate(() => window.received), [["drop", "panel.png|image/png|70"], ["paste", "panel.png|image/png|70"]]);
  await page.evaluate((message) => { document.getElementById("prompt-textarea").remove(); window.deliver(message); }, item);
  assert.equal((await page.evaluate(() => window.posted.at(-1))).type, "host-drop-error");
});
