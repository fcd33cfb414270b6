// MCP サーバーのテスト: ツール一覧と、代役 exe を通したツール呼び出し
import { test } from 'node:test';
import assert from 'node:assert/strict';
import path from 'node:path';
import { fileURLToPath } from 'node:url';
import { Client } from '@modelcontextprotocol/sdk/client/index.js';
import { StdioClientTransport } from '@modelcontextprotocol/sdk/client/stdio.js';

const dir = path.dirname(fileURLToPath(import.meta.url));
const PNG = 'iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==';

async function connect(env = {}) {
  const client = new Client({ name: 'test', version: '1.0.0' });
  await client.connect(new StdioClientTransport({
    command: process.execPath,
    args: [path.join(dir, '..', 'server.mjs')],
    env: { ...process.env, NAVICRAFT_EXE: path.join(dir, 'fake-navicraft.mjs'), FAKE_PNG: PNG, ...env },
  }));
  return client;
}

test('tools/list', async () => {
  const c = await connect();
  try {
    const { tools } = await c.listTools();
    assert.deepEqual(tools.map(t => t.name).sort(), ['capture_screen', 'end_navi_mode', 'export_viewer', 'start_navi_mode']);
    const cap = tools.find(t => t.name === 'capture_screen');
    assert.ok(cap.inputSchema.properties.window);
    assert.deepEqual(tools.find(t => t.name === 'export_viewer').inputSchema.required.sort(), ['manualPath', 'outDir']);
  } finally { await c.close(); }
});

test('capture_screen: 本日の上限 (exit 6)', async () => {
  const c = await connect({ FAKE_NAVICRAFT: 'limit' });
  try {
    const r = await c.callTool({ name: 'capture_screen', arguments: {} });
    assert.equal(r.isError, true);
    assert.equal(r.content.length, 1);
    assert.match(r.content[0].text, /^exit 6: .*Daily free capture limit/);
    assert.match(r.content[0].text, /message: daily_limit/);
  } finally { await c.close(); }
});

test('capture_screen: lens の結果と画像', async () => {
  const c = await connect();
  try {
    const r = await c.callTool({ name: 'capture_screen', arguments: { window: 'メモ帳' } });
    assert.ok(!r.isError);
    const [txt, img] = r.content;
    assert.match(txt.text, /^exit 0: /);
    const json = JSON.parse(txt.text.slice(txt.text.indexOf('{'), txt.text.lastIndexOf('}') + 1));
    assert.equal(json.window, 'メモ帳');
    assert.equal(json.elements[0].automationId, 'File');
    assert.match(txt.text, /1\/3/);
    assert.deepEqual(img, { type: 'image', data: PNG, mimeType: 'image/png' });
  } finally { await c.close(); }
});
