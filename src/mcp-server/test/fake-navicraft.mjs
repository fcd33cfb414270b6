// テスト用の Navicraft.exe の代役（NAVICRAFT_EXE で指定）。FAKE_NAVICRAFT=limit で本日の上限（exit 6）を返す。
import fs from 'node:fs';
import path from 'node:path';

const [mode, dir, win] = process.argv.slice(2);
const put = (name, o) => { fs.mkdirSync(dir, { recursive: true }); fs.writeFileSync(path.join(dir, name), JSON.stringify(o)); };
if (mode === '--mcp-quota') {
  if (process.env.FAKE_NAVICRAFT === 'limit') { put('mcp-quota.json', { ok: false, navi: false, used: 3, limit: 3, reason: 'daily_limit' }); process.exit(6); }
  put('mcp-quota.json', { ok: true, navi: false, used: 1, limit: 3 });
  process.exit(0);
}
if (mode === '--lens-capture') {
  const image = path.join(dir, 'lens.png');
  fs.writeFileSync(image, Buffer.from(process.env.FAKE_PNG, 'base64'));
  put('lens-result.json', { ok: true, window: win ?? '無題 - メモ帳', process: 'notepad',
    elements: [{ name: 'ファイル', type: 'MenuItem', automationId: 'File', x: 10, y: 30, width: 40, height: 20 }], image, error: null });
  process.exit(0);
}
process.exit(2);
