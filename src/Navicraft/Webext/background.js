// content.js から受けたクリック情報をアプリの ElementListener（localhost:18080〜18085 の /click）へ POST する
let port = 18080; // 最後に応答したポート

chrome.runtime.onMessage.addListener(msg => { post(JSON.stringify(msg)); });

async function post(body) {
  for (let i = 0; i < 6; i++) {
    const p = 18080 + (port - 18080 + i) % 6;
    try {
      const r = await fetch(`http://localhost:${p}/click`, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body });
      if (r.ok) { port = p; return; }
    } catch (_) { }
  }
}
