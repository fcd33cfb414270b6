#!/usr/bin/env node
// Navicraft MCP サーバー（stdio）。本体 exe の CLI モード（--navi-mode / --mcp-quota / --lens-capture / --export-viewer）を呼ぶ。
import { McpServer } from '@modelcontextprotocol/sdk/server/mcp.js';
import { StdioServerTransport } from '@modelcontextprotocol/sdk/server/stdio.js';
import { z } from 'zod';
import { spawn } from 'node:child_process';
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const here = path.dirname(fileURLToPath(import.meta.url));

// App.xaml.cs の終了コード
const EXIT = {
  0: '成功 / OK',
  2: '不明な操作です / Unknown action',
  3: '対象の manual.md が見つかりません / Manual not found',
  4: '失敗しました / Failure',
  5: 'Pro版の機能です（ロック中） / Locked: requires Navicraft Pro',
  6: '本日の無料撮影回数（1日3回）を使い切りました / Daily free capture limit reached',
  7: '「画面構造の取得」スイッチがオフです / Screen structure capture is off',
  8: 'ナビクラモードではありません（/navicraft で開始） / Navicraft mode is off',
};

// exe の場所: NAVICRAFT_EXE → 親フォルダの Navicraft.exe（インストール版 mcp/）→ 開発ビルド（新しい方）
function findExe() {
  if (process.env.NAVICRAFT_EXE) return process.env.NAVICRAFT_EXE;
  const ship = path.join(here, '..', 'Navicraft.exe');
  if (fs.existsSync(ship)) return ship;
  const dev = ['Debug', 'Release']
    .map(c => path.join(here, '..', 'Docflow2', 'bin', c, 'net8.0-windows', 'Navicraft.exe'))
    .filter(f => fs.existsSync(f))
    .sort((a, b) => fs.statSync(b).mtimeMs - fs.statSync(a).mtimeMs);
  return dev[0] ?? null;
}

// CLI モードを実行して終了コードを返す（.js/.mjs/.cjs は node で実行）
function run(args) {
  const exe = findExe();
  if (!exe) return Promise.resolve({ code: -1, error: 'Navicraft.exe が見つかりません（NAVICRAFT_EXE で指定できます） / Navicraft.exe not found (set NAVICRAFT_EXE)' });
  const [cmd, pre] = /\.[cm]?js$/i.test(exe) ? [process.execPath, [exe]] : [exe, []];
  return new Promise(resolve => {
    const p = spawn(cmd, [...pre, ...args], { stdio: 'ignore', windowsHide: true, timeout: 120000 });
    p.on('error', e => resolve({ code: -1, error: e.message }));
    p.on('close', code => resolve({ code }));
  });
}

function readJson(file) {
  try { return JSON.parse(fs.readFileSync(file, 'utf8').replace(/^\uFEFF/, '')); } catch { return null; }
}

// 終了コードの意味と結果ファイルのメッセージをまとめた結果
function report(r, json, extra = []) {
  const meaning = r.error ?? EXIT[r.code] ?? (r.code == null ? '中断されました（タイムアウト） / Interrupted (timeout)' : '不明な終了コード / Unknown exit code');
  const msg = json && (json.message ?? json.error ?? json.reason);
  const lines = [`exit ${r.code}: ${meaning}`];
  if (msg) lines.push(`message: ${msg}`);
  if (json) lines.push(JSON.stringify(json));
  return { content: [{ type: 'text', text: lines.join('\n') }, ...extra], isError: r.code !== 0 };
}

const server = new McpServer({ name: 'navicraft', version: '1.0.0' });

server.registerTool('start_navi_mode', {
  description: 'ナビクラモードを開始します（30分。撮影成功ごとに延長）。 / Start Navicraft mode (30 min, extended by each successful capture).',
}, async () => report(await run(['--navi-mode', 'start']), null));

server.registerTool('end_navi_mode', {
  description: 'ナビクラモードを終了します。 / End Navicraft mode.',
}, async () => report(await run(['--navi-mode', 'end']), null));

server.registerTool('capture_screen', {
  description: '画面構造（UI要素の一覧と位置）とウィンドウの画像を取得します。ナビクラモード中かつ「画面構造の取得」スイッチがオンのときのみ。無料版は1日3回。 / Capture the UI element structure and a PNG of a window. Requires Navicraft mode and the structure capture switch; free plan: 3 captures a day.',
  inputSchema: { window: z.string().optional().describe('ウィンドウ名の一部（省略時は前面のウィンドウ） / Part of the window title (default: foreground window)') },
}, async ({ window }) => {
  const tmp = fs.mkdtempSync(path.join(os.tmpdir(), 'navicraft-lens-'));
  try {
    const q = await run(['--mcp-quota', tmp]);
    const quota = readJson(path.join(tmp, 'mcp-quota.json'));
    if (q.code !== 0) return report(q, quota);
    const r = await run(['--lens-capture', tmp, ...(window ? [window] : [])]);
    const lens = readJson(path.join(tmp, 'lens-result.json'));
    const img = [];
    if (r.code === 0 && lens?.image && fs.existsSync(lens.image))
      img.push({ type: 'image', data: fs.readFileSync(lens.image).toString('base64'), mimeType: 'image/png' });
    const out = report(r, lens, img);
    if (quota?.limit != null) out.content[0].text += `\n本日の撮影 / captures today: ${quota.used}/${quota.limit}`;
    return out;
  } finally {
    fs.rmSync(tmp, { recursive: true, force: true });
  }
});

server.registerTool('export_viewer', {
  description: 'manual.md から配布ビューアー（単一HTML）をフォルダに出力します（Pro版）。 / Export the distributable viewer (single HTML) for a manual.md into a folder (Pro).',
  inputSchema: {
    manualPath: z.string().describe('manual.md のフルパス / Full path of manual.md'),
    outDir: z.string().describe('出力先フォルダ / Output folder'),
  },
}, async ({ manualPath, outDir }) => {
  const md = path.resolve(manualPath), out = path.resolve(outDir);
  const r = await run(['--export-viewer', md, out]);
  return report(r, r.error ? null : readJson(path.join(out, 'export-result.json')));
});

await server.connect(new StdioServerTransport());
