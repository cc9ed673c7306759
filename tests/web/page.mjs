// Opens src/Web/index.html from disk in Debian's chromium with a small window.chrome.webview
// stand-in: window.posted records what the page posts, window.deliver(message) sends a host message.
// openPage(url) opens another page the same way.
import { chromium } from "playwright-core";

const pageUrl = new URL("../../src/Web/index.html", import.meta.url).href;

export async function openPage(url = pageUrl) {
  const browser = await chromium.launch({
    executablePath: process.env.CHROMIUM_PATH || "/usr/bin/chromium",
    args: ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run"],
  });
  const page = await browser.newPage({ viewport: { width: 1400, height: 900 } });
  await page.addInitScript(() => {
    const listeners = [];
    window.posted = [];
    window.chrome = window.chrome || {};
    window.chrome.webview = {
      postMessage: (message) => window.posted.push(JSON.parse(JSON.stringify(message))),
      addEventListener: (type, listener) => type === "message" && listeners.push(listener),
    };
    window.deliver = (message) => listeners.forEach((listener) => listener({ data: message }));
  });
  await page.goto(url);
  return { browser, page };
}
