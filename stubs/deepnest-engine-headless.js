// STAND-IN for the DeepNest core (deepnest-engine-headless.js) that PriveVia's DeepNest runner loads.
// The real DeepNest core is outside code that is not available here; this script is NOT DeepNest.
// It reads the job's solver-clean SVG, places each part's bounding box in columns inside the strip
// height (no overlap, no rotation, the job's buffer as gap), writes the result SVG and the status
// files the bridge reads back (deepnest-headless-status_PATCH752.json and the PATCH 785 live status).
'use strict';
const fs = require('fs');
const path = require('path');

function attr(tag, name) {
  const m = new RegExp('\\s' + name + '\\s*=\\s*"([^"]*)"', 'i').exec(tag);
  return m ? m[1] : '';
}

const round = v => Math.round(v * 1000) / 1000;

exports.run = function run(job) {
  const manifest = JSON.parse(fs.readFileSync(job.manifest, 'utf8'));
  const svg = fs.readFileSync(manifest.paths.solverCleanSvg, 'utf8');
  const svgTag = (/<svg\b[^>]*>/i.exec(svg) || [''])[0];
  const stripHeight = Number(attr(svgTag, 'data-strip-height-mm')) || Number(manifest.strip && manifest.strip.heightMm) || 0;
  const gap = Number(attr(svgTag, 'data-buffer-mm')) || 0;

  const parts = [];
  for (const [tag] of svg.matchAll(/<path\b[^>]*>/gi)) {
    const id = attr(tag, 'data-piece-id') || attr(tag, 'id');
    const nums = (attr(tag, 'd').match(/[-+]?(?:\d+\.?\d*|\.\d+)(?:e[-+]?\d+)?/gi) || []).map(Number);
    if (!id || nums.length < 6) continue;
    const xs = nums.filter((_, i) => i % 2 === 0);
    const ys = nums.filter((_, i) => i % 2 === 1);
    const minX = Math.min(...xs);
    const minY = Math.min(...ys);
    parts.push({ tag, id, minX, minY, w: Math.max(...xs) - minX, h: Math.max(...ys) - minY });
  }
  parts.sort((a, b) => b.h - a.h || b.w - a.w);

  // One column after the other along the length; in a column the parts go one below the other.
  let x = 0, y = 0, column = 0, length = 0;
  const placed = [];
  const unplaced = [];
  for (const p of parts) {
    if (p.h > stripHeight) { unplaced.push(p.id); continue; }
    if (y > 0 && y + p.h > stripHeight) { x += column + gap; y = 0; column = 0; }
    placed.push(`  <g data-role="piece" data-piece-id="${p.id}" transform="translate(${round(x - p.minX)} ${round(y - p.minY)})">\n    ${p.tag}\n  </g>`);
    y += p.h + gap;
    column = Math.max(column, p.w);
    length = Math.max(length, x + p.w);
  }

  const width = round(Math.max(1, length));
  fs.writeFileSync(job.output,
    '<?xml version="1.0" encoding="UTF-8"?>\n' +
    `<svg xmlns="http://www.w3.org/2000/svg" version="1.1" width="${width}mm" height="${stripHeight}mm" viewBox="0 0 ${width} ${stripHeight}" data-strip-height-mm="${stripHeight}">\n` +
    placed.join('\n') + '\n</svg>\n');

  const ready = placed.length > 0 && unplaced.length === 0;
  fs.writeFileSync(path.join(job.statusFolder, 'deepnest-headless-status_PATCH752.json'), JSON.stringify({
    patch: 752, standIn: true, ready, resultReady: ready, deepnestLoaded: false,
    piecesConverted: parts.length, realPlacementComplete: ready, realPlacementCount: placed.length,
    realPlacementUnplaced: unplaced.length, realPlacementFitness: round(length), realPlacementSvgWritten: true,
    realPlacementOutput: job.output, realPlacementMode: 'stand-in-bbox-columns'
  }, null, 2));
  fs.writeFileSync(path.join(job.benchmarkFolder, 'DeepNest_QUALITY_LIVE_STATUS_PATCH785.json'), JSON.stringify({
    patch: 785, runId: job.runId, state: ready ? 'done' : 'incomplete', solutions: ready ? 1 : 0,
    bestLengthMm: ready ? round(length) : 0, bestFitness: ready ? round(length) : 0,
    budgetSeconds: job.budgetSeconds, bestFile: ready ? job.output : '', updated: new Date().toISOString()
  }, null, 2));
};
