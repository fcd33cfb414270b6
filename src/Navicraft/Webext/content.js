// 左クリック（mousedown・キャプチャ段階）で要素の情報を集めてバックグラウンドへ渡す
addEventListener('mousedown', e => {
  if (e.button !== 0 || !(e.target instanceof Element)) return;
  const el = e.target.closest('a,button,input,select,textarea,label,[role],[onclick]') || e.target;
  if (el === document.body || el === document.documentElement) return; // 背景のクリックは名前を送らない
  const r = el.getBoundingClientRect();
  const msg = {
    label: label(el),
    tagName: el.tagName.toUpperCase(),
    selector: el.id ? '#' + CSS.escape(el.id)
      : el.tagName.toLowerCase() + [...el.classList].slice(0, 2).map(c => '.' + CSS.escape(c)).join(''),
    url: location.href,
    rect: { left: r.left, top: r.top, width: r.width, height: r.height },
    dpr: devicePixelRatio,
    timestamp: Date.now()
  };
  try { chrome.runtime.sendMessage(msg).catch(() => {}); } catch (_) { } // 拡張の再読み込み後は送れない
}, true);

// 名前: アクセシブル名 → 表示テキスト → title → alt → value → placeholder
function label(el) {
  const by = el.getAttribute('aria-labelledby');
  const ref = by && document.getElementById(by.split(' ')[0]);
  const s = el.getAttribute('aria-label') || (ref && ref.innerText) || (el.labels && el.labels[0] && el.labels[0].innerText)
    || el.innerText || el.title || el.alt || (el.type !== 'password' && el.value) || el.placeholder || '';
  return String(s).replace(/\s+/g, ' ').trim().slice(0, 100);
}
