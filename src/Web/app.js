// The preview page: a document of manga pages drawn on canvases, driven by the host window through
// window.panelApp and web messages. Lengths are millimetres in page coordinates (origin at the
// trim's top-left corner); every function the host calls answers synchronously.
"use strict";
(() => {
  const SCREEN_SCALE = 3; // CSS pixels per millimetre on screen
  const EXPORT_DPI = 300;
  const GOLDEN = 0.618;
  const CELLS = ["top-left", "top-center", "top-right", "middle-left", "middle-center", "middle-right", "bottom-left", "bottom-center", "bottom-right"];
  const DEFAULTS = { noOfPanels: 5, dynamic: 5, vanishing: 5, verticalRatio: 5, goldenRatio: 5, bordering: 5, pageWidth: 148, pageHeight: 210, innerWidth: 125, innerHeight: 180, bleed: 5, horizontalMargin: 1, verticalMargin: 2.6, readingOrderLeft: true, isLeftPage: true };

  const doc = { pages: [], current: 0, selected: null };
  let nextId = 1;
  const post = (message) => window.chrome?.webview?.postMessage(message);
  const pagesHost = document.getElementById("pages");
  const tools = document.getElementById("panelTools");
  const measure = document.createElement("canvas").getContext("2d");

  // ---- balloon shapes: SVG path strings around (0,0) for a w x h box ----
  const f = (n) => +n.toFixed(2);
  const ellipse = (a, b) => `M${f(-a)} 0A${f(a)} ${f(b)} 0 1 0 ${f(a)} 0A${f(a)} ${f(b)} 0 1 0 ${f(-a)} 0Z`;
  const polygon = (points) => "M" + points.map(([x, y]) => `${f(x)} ${f(y)}`).join("L") + "Z";
  const roundRect = (w, h, r) => `M${f(-w / 2 + r)} ${f(-h / 2)}H${f(w / 2 - r)}Q${f(w / 2)} ${f(-h / 2)} ${f(w / 2)} ${f(-h / 2 + r)}V${f(h / 2 - r)}Q${f(w / 2)} ${f(h / 2)} ${f(w / 2 - r)} ${f(h / 2)}H${f(-w / 2 + r)}Q${f(-w / 2)} ${f(h / 2)} ${f(-w / 2)} ${f(h / 2 - r)}V${f(-h / 2 + r)}Q${f(-w / 2)} ${f(-h / 2)} ${f(-w / 2 + r)} ${f(-h / 2)}Z`;
  const around = (n, a, b, radius) => Array.from({ length: n }, (_, i) => {
    const t = (i / n) * Math.PI * 2;
    const r = radius(i);
    return [Math.cos(t) * a * r, Math.sin(t) * b * r];
  });
  // Scallops: each edge of an n-gon on the ellipse bulges outwards by `bulge`.
  const cloud = (a, b, n, bulge) => {
    const p = around(n, a * 0.9, b * 0.85, () => 1);
    return `M${f(p[0][0])} ${f(p[0][1])}` + p.map(([x, y], i) => {
      const [nx, ny] = p[(i + 1) % n];
      const mx = (x + nx) / 2, my = (y + ny) / 2;
      const len = Math.hypot(mx, my) || 1;
      return `Q${f(mx + (mx / len) * bulge)} ${f(my + (my / len) * bulge)} ${f(nx)} ${f(ny)}`;
    }).join("") + "Z";
  };
  const spikes = (a, b, n, inner, jitter) => polygon(around(n * 2, a, b, (i) => (i % 2 ? inner : 1) * (1 - jitter * (((i * 7919) % 13) / 13))));

  // id: [name, family, description, path(w, h), options]
  const PRESETS = {
    "speech-oval": ["Oval", "Speech", "Plain oval speech balloon", (w, h) => ellipse(w / 2, h / 2)],
    "speech-round": ["Round", "Speech", "Round balloon for short lines", (w, h) => roundRect(w, h, Math.min(w, h) / 2)],
    "speech-soft-box": ["Soft box", "Speech", "Box with soft corners", (w, h) => roundRect(w, h, Math.min(w, h) / 4)],
    "speech-cloud": ["Cloud", "Speech", "Fluffy balloon for gentle talk", (w, h) => cloud(w / 2, h / 2, 12, 2)],
    "speech-double": ["Double", "Speech", "Doubled outline for echoing voices", (w, h) => ellipse(w / 2, h / 2), { inner: 1.2 }],
    "speech-whisper": ["Whisper", "Speech", "Dashed outline for whispers", (w, h) => ellipse(w / 2, h / 2), { dash: [1.5, 1.2] }],
    "speech-rect": ["Rectangle", "Speech", "Square-cornered box for flat voices", (w, h) => roundRect(w, h, 0.01)],
    "speech-long-box": ["Long box", "Speech", "Wide box for long lines", (w, h) => roundRect(w * 1.2, h * 0.8, 1.5)],
    "speech-parallelogram": ["Parallelogram", "Speech", "Slanted box for hurried lines", (w, h) => polygon([[-w / 2 + 3, -h / 2], [w / 2 + 3, -h / 2], [w / 2 - 3, h / 2], [-w / 2 - 3, h / 2]])],
    "speech-hex": ["Hexagon", "Speech", "Hexagon for machine or radio voices", (w, h) => polygon([[-w / 2, 0], [-w / 3, -h / 2], [w / 3, -h / 2], [w / 2, 0], [w / 3, h / 2], [-w / 3, h / 2]])],
    "speech-octagon": ["Octagon", "Speech", "Octagon for stiff, formal voices", (w, h) => polygon(around(8, w / 1.85, h / 1.85, () => 1))],
    "thought-cloud": ["Thought cloud", "Thought", "Cloud with trailing bubbles", (w, h) => cloud(w / 2, h / 2, 10, 3), { thought: true }],
    "thought-drift": ["Drifting thought", "Thought", "Dashed cloud for vague thoughts", (w, h) => cloud(w / 2, h / 2, 8, 2.5), { thought: true, dash: [1, 1] }],
    "thought-cluster": ["Thought cluster", "Thought", "Cluster of small bubbles", (w, h) => cloud(w / 2, h / 2, 16, 1.5), { thought: true }],
    "scream-jagged": ["Jagged", "Scream", "Jagged edge for shouting", (w, h) => spikes(w / 1.8, h / 1.7, 14, 0.85, 0)],
    "scream-burst": ["Burst", "Scream", "Bursting spikes for screams", (w, h) => spikes(w / 1.6, h / 1.5, 12, 0.7, 0)],
    "scream-chaos": ["Chaos", "Scream", "Irregular spikes for panic", (w, h) => spikes(w / 1.6, h / 1.5, 16, 0.72, 0.25)],
    "impact-star": ["Impact star", "Impact", "Star burst for sound effects", (w, h) => spikes(w / 1.5, h / 1.4, 8, 0.55, 0)],
    "caption-box": ["Caption box", "Caption", "Narration box without a tail", (w, h) => roundRect(w, h, 0.01), { caption: true }],
    "caption-angled": ["Angled caption", "Caption", "Tilted narration box", (w, h) => polygon([[-w / 2, -h / 2 + 1.5], [w / 2, -h / 2 - 1.5], [w / 2, h / 2 - 1.5], [-w / 2, h / 2 + 1.5]]), { caption: true }],
  };
  const presetOptions = (id) => PRESETS[id]?.[4] ?? {};

  // ---- geometry ----
  const settingsOf = (s) => ({ ...DEFAULTS, ...(s || {}) });
  const lerp = (a, b, t) => [a[0] + (b[0] - a[0]) * t, a[1] + (b[1] - a[1]) * t];
  const bbox = (poly) => {
    const xs = poly.map((p) => p[0]), ys = poly.map((p) => p[1]);
    const x = Math.min(...xs), y = Math.min(...ys);
    return { x, y, w: Math.max(...xs) - x, h: Math.max(...ys) - y };
  };
  const inside = (poly, x, y) => {
    let hit = false;
    for (let i = 0, j = poly.length - 1; i < poly.length; j = i++) {
      const [xi, yi] = poly[i], [xj, yj] = poly[j];
      if ((yi > y) !== (yj > y) && x < ((xj - xi) * (y - yi)) / (yj - yi) + xi) hit = !hit;
    }
    return hit;
  };
  const innerFrame = (s) => {
    // The wider margin lies on the binding side: right of a left page, left of a right page.
    const spare = s.pageWidth - s.innerWidth;
    return { x: spare * (s.isLeftPage ? 0.4 : 0.6), y: (s.pageHeight - s.innerHeight) / 2, w: s.innerWidth, h: s.innerHeight };
  };
  const seeded = (seed) => () => ((seed = (seed * 1664525 + 1013904223) >>> 0) / 4294967296);

  // Splits quad [tl, tr, br, bl] into n panels in reading order.
  function layout(s, random) {
    const frame = innerFrame(s);
    const quad = [[frame.x, frame.y], [frame.x + frame.w, frame.y], [frame.x + frame.w, frame.y + frame.h], [frame.x, frame.y + frame.h]];
    const out = [];
    const split = (q, n) => {
      if (n <= 1) return void out.push(q);
      const box = bbox(q);
      // verticalRatio 10 always stacks rows, 0 always sets columns; tall boxes lean to rows.
      const rowBias = s.verticalRatio / 10 + (box.h / box.w - 1.3) * 0.35;
      const rows = random() < rowBias;
      const firstCount = Math.min(Math.max(Math.round(n / 2 + (random() - 0.5)), 1), n - 1);
      let ratio = firstCount / n;
      // goldenRatio pulls the cut from the even share towards the golden section.
      const golden = firstCount * 2 === n ? (random() < 0.5 ? GOLDEN : 1 - GOLDEN) : ratio < 0.5 ? 1 - GOLDEN : GOLDEN;
      ratio += (golden - ratio) * (s.goldenRatio / 10);
      const slant = (random() - 0.5) * 0.3 * (s.dynamic / 10);
      const [tl, tr, br, bl] = q;
      if (rows) {
        const gap = s.verticalMargin / 2;
        const l = Math.hypot(bl[0] - tl[0], bl[1] - tl[1]), r = Math.hypot(br[0] - tr[0], br[1] - tr[1]);
        const tLeft = ratio - slant, tRight = ratio + slant;
        split([tl, tr, lerp(tr, br, tRight - gap / r), lerp(tl, bl, tLeft - gap / l)], firstCount);
        split([lerp(tl, bl, tLeft + gap / l), lerp(tr, br, tRight + gap / r), br, bl], n - firstCount);
      } else {
        const gap = s.horizontalMargin / 2;
        const t = Math.hypot(tr[0] - tl[0], tr[1] - tl[1]), b = Math.hypot(br[0] - bl[0], br[1] - bl[1]);
        const tTop = ratio + slant, tBottom = ratio - slant;
        const left = [tl, lerp(tl, tr, tTop - gap / t), lerp(bl, br, tBottom - gap / b), bl];
        const right = [lerp(tl, tr, tTop + gap / t), tr, br, lerp(bl, br, tBottom + gap / b)];
        // Columns are read left to right, or right to left for manga order.
        if (s.readingOrderLeft) { split(left, firstCount); split(right, n - firstCount); }
        else { split(right, firstCount); split(left, n - firstCount); }
      }
    };
    split(quad, Math.max(1, Math.round(s.noOfPanels)));
    // Vanishing: some panels that touch the frame bleed off the page edge on those sides.
    const eps = 0.01;
    const outX = (x) => (Math.abs(x - frame.x) < eps ? -s.bleed : Math.abs(x - frame.x - frame.w) < eps ? s.pageWidth + s.bleed : null);
    const outY = (y) => (Math.abs(y - frame.y) < eps ? -s.bleed : Math.abs(y - frame.y - frame.h) < eps ? s.pageHeight + s.bleed : null);
    return out.map((poly) => {
      if (random() >= s.vanishing / 20) return poly;
      // A corner on one frame side slides out along its gutter side, so that side keeps its line and
      // the panel grows only outwards; a corner of the frame itself goes to the bleed's corner.
      const grown = poly.map(([x, y], i) => {
        const toX = outX(x), toY = outY(y);
        const across = [poly[(i + 3) % 4], poly[(i + 1) % 4]].find(([nx, ny]) => (toX !== null ? outX(nx) !== toX : outY(ny) !== toY));
        if (!across || (toX === null) === (toY === null)) return [toX ?? x, toY ?? y];
        const [gx, gy] = across;
        return lerp(across, [x, y], toX !== null ? (toX - gx) / (x - gx) : (toY - gy) / (y - gy));
      });
      // Gutters that close in towards the edge would cross before reaching it: that panel stays inside.
      const turned = grown.some(([x, y], i) => {
        const [nx, ny] = grown[(i + 1) % 4], [px, py] = poly[i], [qx, qy] = poly[(i + 1) % 4];
        return (nx - x) * (qx - px) + (ny - y) * (qy - py) < 0;
      });
      return turned ? poly : grown;
    });
  }

  // A page added on one side of the spread keeps that side.
  const withSide = (page, settings) => {
    const s = settingsOf(settings);
    return { ...s, isLeftPage: page.side ? page.side === "left" : s.isLeftPage };
  };
  const newPage = (settings, side) => {
    const page = { id: nextId++, side, panels: [] };
    page.settings = withSide(page, settings);
    return page;
  };
  const fillPage = (page, settings) => {
    page.settings = withSide(page, settings);
    const random = seeded((Math.random() * 4294967296) >>> 0);
    page.panels = layout(page.settings, random).map((poly) => ({ id: nextId++, poly, image: null, preview: null, busy: false, balloons: [], automaticBalloons: [] }));
  };
  const currentPage = () => doc.pages[doc.current];
  const selectedPage = () => doc.selected && doc.pages.find((p) => p.panels.includes(doc.selected));
  const findPanel = (pageId, panelId) => {
    const page = doc.pages.find((p) => p.id === Number(pageId));
    return page && page.panels.find((p) => p.id === Number(panelId));
  };
  const loadImage = (dataUrl) => {
    const img = new Image();
    img.onload = () => render();
    img.src = dataUrl;
    return img;
  };

  // ---- balloons ----
  const FONT = 3.4; // mm
  const wrap = (text, maxWidth) => {
    measure.font = `${FONT}px sans-serif`;
    const lines = [];
    for (const paragraph of String(text).split("\n")) {
      let line = "";
      // Words wider than the line, as in unspaced Japanese, break between characters.
      for (const token of paragraph.match(/\S+\s*|\s+/g) || [""]) {
        const parts = measure.measureText(token).width > maxWidth ? [...token] : [token];
        for (const part of parts) {
          if (line && measure.measureText(line + part).width > maxWidth) { lines.push(line.trim()); line = ""; }
          line += part;
        }
      }
      lines.push(line.trim());
    }
    return lines;
  };
  const sizeFor = (text, maxWidth) => {
    const lines = wrap(text, maxWidth);
    const width = Math.max(...lines.map((l) => measure.measureText(l).width), FONT * 2);
    return { w: width / 0.72 + 4, h: (lines.length * FONT * 1.25) / 0.72 + 4 };
  };
  const cellCenter = (box, cell) => {
    const i = Math.max(0, CELLS.indexOf(cell));
    return [box.x + ((i % 3) + 0.5) * (box.w / 3), box.y + (Math.floor(i / 3) + 0.5) * (box.h / 3)];
  };
  const makeBalloon = (presetId, text, cx, cy, tail, maxWidth) => {
    const { w, h } = sizeFor(text, maxWidth);
    return { id: nextId++, presetId: PRESETS[presetId] ? presetId : "speech-oval", text, x: cx - w / 2, y: cy - h / 2, w, h, tail: presetOptions(presetId).caption ? null : tail };
  };
  // HostAutomaticBalloon -> balloon in the panel's box; the tail goes to the anchor, else to the
  // speaker's cell.
  const placeAutomatic = (panel, b) => {
    const box = bbox(panel.poly);
    const [cx, cy] = cellCenter(box, b.placement);
    const tail = b.anchorX != null && b.anchorY != null ? [box.x + b.anchorX * box.w, box.y + b.anchorY * box.h] : cellCenter(box, b.speakerPlacement);
    const balloon = makeBalloon(b.presetId, b.text || "", cx, cy, tail, Math.max(12, Math.min(box.w * 0.4, 40)));
    balloon.x = Math.min(Math.max(balloon.x, box.x + 1), box.x + box.w - balloon.w - 1);
    balloon.y = Math.min(Math.max(balloon.y, box.y + 1), box.y + box.h - balloon.h - 1);
    return balloon;
  };

  function drawBalloon(ctx, b, line) {
    const options = presetOptions(b.presetId);
    const cx = b.x + b.w / 2, cy = b.y + b.h / 2;
    const shape = new Path2D(PRESETS[b.presetId][3](b.w, b.h));
    ctx.save();
    ctx.lineWidth = line;
    ctx.strokeStyle = "#000";
    ctx.fillStyle = "#fff";
    ctx.lineJoin = "round";
    let tail = null;
    if (b.tail && !options.thought) {
      const [tx, ty] = b.tail;
      const angle = Math.atan2(ty - cy, tx - cx) + Math.PI / 2, base = Math.min(b.w, b.h) * 0.15;
      tail = new Path2D(polygon([[cx + Math.cos(angle) * base, cy + Math.sin(angle) * base], [tx, ty], [cx - Math.cos(angle) * base, cy - Math.sin(angle) * base]]));
      ctx.stroke(tail);
    }
    ctx.translate(cx, cy);
    ctx.setLineDash(options.dash || []);
    ctx.stroke(shape);
    ctx.setLineDash([]);
    ctx.translate(-cx, -cy);
    if (tail) ctx.fill(tail);
    ctx.translate(cx, cy);
    ctx.fill(shape);
    if (options.inner) ctx.stroke(new Path2D(ellipse(b.w / 2 - options.inner, b.h / 2 - options.inner)));
    ctx.translate(-cx, -cy);
    if (b.tail && options.thought) {
      // Thought balloons trail three shrinking circles towards the thinker.
      const [tx, ty] = b.tail;
      for (let i = 1; i <= 3; i++) {
        const t = 0.45 + i * 0.17, r = Math.min(b.w, b.h) * (0.13 - i * 0.03);
        const circle = new Path2D(ellipse(r, r));
        ctx.save();
        ctx.translate(cx + (tx - cx) * t, cy + (ty - cy) * t);
        ctx.stroke(circle);
        ctx.fill(circle);
        ctx.restore();
      }
    }
    ctx.fillStyle = "#000";
    ctx.font = `${FONT}px sans-serif`;
    ctx.textAlign = "center";
    ctx.textBaseline = "middle";
    const lines = wrap(b.text, (b.w - 4) * 0.72 + 0.01);
    lines.forEach((l, i) => ctx.fillText(l, cx, cy + (i - (lines.length - 1) / 2) * FONT * 1.25));
    ctx.restore();
  }

  // ---- drawing: one routine for the screen and for export ----
  const tracePoly = (poly) => {
    const path = new Path2D();
    poly.forEach(([x, y], i) => (i ? path.lineTo(x, y) : path.moveTo(x, y)));
    path.closePath();
    return path;
  };
  const drawCover = (ctx, img, box) => {
    if (!img || !img.complete || !img.naturalWidth) return;
    const scale = Math.max(box.w / img.naturalWidth, box.h / img.naturalHeight);
    const w = img.naturalWidth * scale, h = img.naturalHeight * scale;
    ctx.drawImage(img, box.x + (box.w - w) / 2, box.y + (box.h - h) / 2, w, h);
  };
  function drawPanel(ctx, panel, s, screen) {
    const path = tracePoly(panel.poly);
    const box = bbox(panel.poly);
    ctx.save();
    ctx.clip(path);
    ctx.fillStyle = "#fff";
    ctx.fill(path);
    drawCover(ctx, panel.image, box);
    if (panel.preview) { ctx.globalAlpha = 0.85; drawCover(ctx, panel.preview, box); ctx.globalAlpha = 1; }
    if (panel.busy) {
      ctx.fillStyle = "rgba(58,123,213,.25)";
      ctx.fill(path);
      ctx.fillStyle = "#1d4e89";
      ctx.font = "5px sans-serif";
      ctx.textAlign = "center";
      ctx.fillText("drawing…", box.x + box.w / 2, box.y + box.h / 2);
    }
    ctx.restore();
    if (s.bordering > 0) {
      ctx.lineWidth = s.bordering * 0.12;
      ctx.strokeStyle = "#000";
      ctx.stroke(path);
    }
    if (screen && doc.selected === panel) {
      ctx.lineWidth = 1;
      ctx.strokeStyle = "#3a7bd5";
      ctx.stroke(path);
    }
  }
  function drawPage(ctx, page, screen) {
    const s = page.settings;
    ctx.fillStyle = "#fff";
    ctx.fillRect(-s.bleed, -s.bleed, s.pageWidth + 2 * s.bleed, s.pageHeight + 2 * s.bleed);
    if (screen) {
      const frame = innerFrame(s);
      ctx.lineWidth = 0.3;
      ctx.setLineDash([2, 1.5]);
      ctx.strokeStyle = "#e0506a";
      ctx.strokeRect(0, 0, s.pageWidth, s.pageHeight);
      ctx.strokeStyle = "#5fa8d3";
      ctx.strokeRect(frame.x, frame.y, frame.w, frame.h);
      ctx.setLineDash([]);
    }
    page.panels.forEach((panel) => drawPanel(ctx, panel, s, screen));
    page.panels.forEach((panel) => panel.balloons.forEach((b) => drawBalloon(ctx, b, 0.35)));
    if (screen) {
      ctx.fillStyle = "#3a7bd5";
      ctx.font = "4px sans-serif";
      page.panels.forEach((panel, i) => { const box = bbox(panel.poly); ctx.fillText(String(i + 1), Math.max(box.x, 0) + 1.5, Math.max(box.y, 0) + 5); });
    }
  }
  const pageCanvas = (page, pxPerMm, screen, canvas = document.createElement("canvas")) => {
    const s = page.settings;
    canvas.width = Math.round((s.pageWidth + 2 * s.bleed) * pxPerMm);
    canvas.height = Math.round((s.pageHeight + 2 * s.bleed) * pxPerMm);
    const ctx = canvas.getContext("2d");
    ctx.setTransform(pxPerMm, 0, 0, pxPerMm, s.bleed * pxPerMm, s.bleed * pxPerMm);
    drawPage(ctx, page, screen);
    return canvas;
  };

  // print: for the host's PDF, pages at their real size in millimetres, without guides.
  function render(print = false) {
    const ratio = print ? EXPORT_DPI / 25.4 / SCREEN_SCALE : window.devicePixelRatio || 1;
    // Canvases are reused, so a double-click's second click lands on the element of its first.
    pagesHost.replaceChildren(...doc.pages.map((page, index) => {
      const canvas = pageCanvas(page, SCREEN_SCALE * ratio, !print, pagesHost.children[index]);
      const s = page.settings;
      // A page taller or wider than the paper's printable area is scaled down to fit on one sheet.
      const w = s.pageWidth + 2 * s.bleed, h = s.pageHeight + 2 * s.bleed;
      canvas.style.width = print ? `min(${w}mm, 100vw, ${(100 * w) / h}vh)` : canvas.width / ratio + "px";
      canvas.style.height = print ? "auto" : canvas.height / ratio + "px";
      canvas.dataset.index = index;
      canvas.className = index === doc.current ? "current" : "";
      return canvas;
    }));
    const page = selectedPage();
    tools.style.display = page ? "flex" : "none";
    if (page) {
      const rect = pagesHost.children[doc.pages.indexOf(page)].getBoundingClientRect();
      const box = bbox(doc.selected.poly), s = page.settings;
      // The buttons sit at the panel's top-left, moved down below any balloon of the page they would
      // cover, so that a double-click on a balloon reaches it.
      const w = tools.offsetWidth / SCREEN_SCALE, h = tools.offsetHeight / SCREEN_SCALE, x = Math.max(box.x, -s.bleed) + 4 / SCREEN_SCALE;
      const balloons = page.panels.flatMap((p) => p.balloons);
      let y = Math.max(box.y, -s.bleed) + 4 / SCREEN_SCALE;
      for (let b; (b = balloons.find((o) => o.x < x + w && x < o.x + o.w && o.y < y + h && y < o.y + o.h)); ) y = b.y + b.h + 1;
      tools.style.left = window.scrollX + rect.left + (x + s.bleed) * SCREEN_SCALE + "px";
      tools.style.top = window.scrollY + rect.top + (y + s.bleed) * SCREEN_SCALE + "px";
    }
  }
  const changed = () => { render(); notifyPageState(); };
  function notifyPageState() {
    post({ type: "page-state", canGenerate: !currentPage() || currentPage().panels.length === 0 });
  }

  // Client point -> { page, index, x, y } in page millimetres, or null off the pages.
  const pointToPage = (clientX, clientY) => {
    const canvas = document.elementFromPoint(clientX, clientY);
    if (!canvas || canvas.parentElement !== pagesHost) return null;
    const index = Number(canvas.dataset.index), page = doc.pages[index], rect = canvas.getBoundingClientRect();
    return { page, index, x: (clientX - rect.left) / SCREEN_SCALE - page.settings.bleed, y: (clientY - rect.top) / SCREEN_SCALE - page.settings.bleed };
  };
  const balloonAt = (page, x, y) => page.panels.flatMap((p) => p.balloons).reverse().find((b) => x >= b.x && x <= b.x + b.w && y >= b.y && y <= b.y + b.h);

  // One path for host-drop and for HTML5 file drops: the first image into the panel under the
  // point, or a balloon of presetId there.
  function dropAt(clientX, clientY, files, presetId) {
    const hit = pointToPage(clientX, clientY);
    const panel = hit && hit.page.panels.find((p) => inside(p.poly, hit.x, hit.y));
    if (!panel) return void post({ type: "host-drop-error", reason: "Nothing to drop onto at this point: drop onto a panel." });
    doc.current = hit.index;
    if (presetId) {
      if (!PRESETS[presetId]) return void post({ type: "host-drop-error", reason: `Unknown balloon preset ${presetId}.` });
      const box = bbox(panel.poly);
      const text = presetOptions(presetId).caption ? "Meanwhile..." : "...!";
      panel.balloons.push(makeBalloon(presetId, text, hit.x, hit.y, [hit.x - box.w * 0.15, Math.min(hit.y + box.h * 0.3, box.y + box.h)], 30));
    } else {
      const file = (files || []).find((item) => /^image\//i.test(item.contentType || "") && item.dataUrl);
      if (!file) return void post({ type: "host-drop-error", reason: "No image in the dropped items." });
      panel.image = loadImage(file.dataUrl);
    }
    doc.selected = panel;
    changed();
  }

  // ---- page events ----
  pagesHost.addEventListener("click", (event) => {
    const hit = pointToPage(event.clientX, event.clientY);
    if (!hit) return;
    doc.current = hit.index;
    doc.selected = hit.page.panels.find((p) => inside(p.poly, hit.x, hit.y)) || null;
    changed();
  });
  pagesHost.addEventListener("dblclick", (event) => {
    const hit = pointToPage(event.clientX, event.clientY);
    const balloon = hit && balloonAt(hit.page, hit.x, hit.y);
    if (!balloon) return;
    const text = window.prompt("Balloon text", balloon.text);
    if (text == null) return;
    const { w, h } = sizeFor(text, Math.max(balloon.w - 4, 30));
    Object.assign(balloon, { text, x: balloon.x + (balloon.w - w) / 2, y: balloon.y + (balloon.h - h) / 2, w, h });
    render();
  });
  document.addEventListener("dragover", (event) => event.preventDefault());
  document.addEventListener("drop", (event) => {
    event.preventDefault();
    const { clientX, clientY } = event;
    const images = [...(event.dataTransfer?.files || [])].filter((file) => file.type.startsWith("image/"));
    if (!images.length) return void post({ type: "host-drop-error", reason: "No image in the dropped items." });
    const reader = new FileReader();
    reader.onload = () => dropAt(clientX, clientY, [{ name: images[0].name, contentType: images[0].type, dataUrl: reader.result }]);
    reader.readAsDataURL(images[0]);
  });
  const postForSelected = (type, extra) => {
    const page = selectedPage();
    if (page) post({ type, pageId: page.id, panelId: doc.selected.id, ...extra });
  };
  document.getElementById("animaButton").addEventListener("click", () => postForSelected("generate-anima-request"));
  document.getElementById("exportButton").addEventListener("click", () => postForSelected("panel-export", { automaticBalloons: doc.selected.automaticBalloons }));
  window.chrome?.webview?.addEventListener("message", (event) => {
    const message = event.data || {};
    if (message.type === "host-drop") {
      dropAt(message.x, message.y, message.files, message.presetId);
    } else if (message.type === "anima-preview") {
      const panel = findPanel(message.pageId, message.panelId);
      if (!panel) return;
      panel.preview = message.dataUrl ? loadImage(message.dataUrl) : null;
      panel.busy = !!message.busy;
      render();
    }
  });

  // ---- the host's API ----
  window.panelApp = {
    doc,
    generate(settings) {
      if (!currentPage()) doc.pages.push(newPage(settings));
      fillPage(currentPage(), settings);
      doc.selected = null;
      changed();
    },
    addPage(side, settings) {
      const page = newPage(settings, side);
      if (side === "left") doc.pages.unshift(page); else doc.pages.push(page);
      doc.current = doc.pages.indexOf(page);
      changed();
    },
    clearPage() {
      if (currentPage()) currentPage().panels = [];
      doc.selected = null;
      changed();
    },
    exportImage(format, pageIndex) {
      const page = doc.pages[pageIndex ?? doc.current];
      if (!page) return null;
      const jpeg = /^jpe?g$/i.test(format || "");
      return pageCanvas(page, EXPORT_DPI / 25.4, false).toDataURL(jpeg ? "image/jpeg" : "image/png", 0.92);
    },
    // Draws the balloons the panel holds now, as the page shows them; the automatic ones the host
    // passes back are among them already.
    exportPanelImage(pageId, panelId) {
      const page = doc.pages.find((p) => p.id === Number(pageId));
      const panel = findPanel(pageId, panelId);
      if (!panel) return null;
      const box = bbox(panel.poly), scale = 1024 / Math.max(box.w, box.h);
      const canvas = document.createElement("canvas");
      canvas.width = Math.round(box.w * scale);
      canvas.height = Math.round(box.h * scale);
      const ctx = canvas.getContext("2d");
      ctx.setTransform(scale, 0, 0, scale, -box.x * scale, -box.y * scale);
      drawPanel(ctx, panel, page.settings, false);
      panel.balloons.forEach((b) => drawBalloon(ctx, b, 0.35));
      return canvas.toDataURL("image/png");
    },
    createAutomaticDocument(pages) {
      doc.pages = [];
      doc.selected = null;
      const targets = (pages || []).map((settings) => {
        const page = newPage(settings);
        fillPage(page, settings);
        doc.pages.push(page);
        return {
          pageId: page.id,
          panels: page.panels.map((panel) => {
            const box = bbox(panel.poly), longer = Math.max(box.w, box.h);
            const size = (side) => Math.max(64, Math.round((1024 * side) / longer / 64) * 64);
            return { panelId: panel.id, width: size(box.w), height: size(box.h) };
          }),
        };
      });
      doc.current = 0;
      changed();
      return targets;
    },
    addAutomaticBalloonsToPanel(pageId, panelId, balloons) {
      const panel = findPanel(pageId, panelId);
      if (!panel) return false;
      (balloons || []).forEach((b) => panel.balloons.push(placeAutomatic(panel, b)));
      panel.automaticBalloons = panel.automaticBalloons.concat(balloons || []);
      render();
      return true;
    },
    placePanelImage(pageId, panelId, file, balloons) {
      const panel = findPanel(pageId, panelId);
      if (!panel || !file?.dataUrl) return false;
      panel.image = loadImage(file.dataUrl);
      return (balloons || []).length ? this.addAutomaticBalloonsToPanel(pageId, panelId, balloons) : (render(), true);
    },
    exportBubblePreviewImages() {
      return Object.entries(PRESETS).map(([id, [name]]) => {
        const canvas = document.createElement("canvas");
        canvas.width = 240;
        canvas.height = 160;
        const ctx = canvas.getContext("2d");
        ctx.setTransform(5, 0, 0, 5, 0, 0);
        const b = makeBalloon(id, name, 26, 14, [12, 31], 24);
        drawBalloon(ctx, b, 0.5);
        return { id, dataUrl: canvas.toDataURL("image/png") };
      });
    },
    notifyPageState,
  };

  doc.pages.push(newPage(DEFAULTS));
  changed();
  window.addEventListener("resize", () => render());
  window.addEventListener("beforeprint", () => render(true));
  window.addEventListener("afterprint", () => render());
  post({ type: "preview-ready" });
})();
