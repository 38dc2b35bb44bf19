// The terminal page in headless Chromium, with a window.chrome.webview that records what the page posts.
import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import { fileURLToPath } from 'node:url';
import { chromium } from 'playwright-core';

const folder = new URL('../src/bin/Debug/net10.0-windows/TerminalWeb/', import.meta.url);
let browser;
before(async () => browser = await chromium.launch({ executablePath: '/usr/bin/chromium',
  args: ['--no-sandbox', '--disable-gpu', '--disable-background-networking', '--disable-component-update'] }));
after(() => browser.close());

const posted = page => page.evaluate(() => chrome.webview.posted);
const send = (page, data) => page.evaluate(data => chrome.webview.dispatchEvent(Object.assign(new Event('message'), { data })), data);
async function waitFor(page, type) {
  for (let tries = 0; tries < 100; tries++, await page.waitForTimeout(50)) {
    const found = (await posted(page)).filter(message => message.type === type);
    if (found.length) return found;
  }
  assert.fail(`no ${type} message`);
}

async function open() {
  const page = await browser.newPage({ viewport: { width: 800, height: 400 } });
  await page.addInitScript(() => {
    const webview = Object.assign(new EventTarget(), { posted: [] });
    webview.postMessage = message => webview.posted.push(message);
    window.chrome = { webview };
  });
  await page.route('https://terminal.local/**', route =>
    route.fulfill({ path: fileURLToPath(new URL(new URL(route.request().url()).pathname.slice(1), folder)) }));
  await page.goto('https://terminal.local/index.html');
  const [ready] = await waitFor(page, 'ready');
  assert.ok(ready.cols > 0 && ready.rows > 0);
  return page;
}

test('typing gives input and output shows', async () => {
  const page = await open();
  await page.keyboard.type('ls');
  assert.deepEqual(await waitFor(page, 'input'), [{ type: 'input', data: 'l' }, { type: 'input', data: 's' }]);
  await send(page, { type: 'output', data: 'hello from the shell' });
  await page.waitForFunction(() => document.querySelector('.xterm-rows').textContent.includes('hello from the shell'));
});

test('the bell gives bell, and OSC 133;D gives commandCompleted only after a command', async () => {
  const page = await open();
  await send(page, { type: 'output', data: '\x07\x1b]133;D;0\x07' });
  await waitFor(page, 'bell');
  await page.keyboard.press('Enter');
  await send(page, { type: 'output', data: '\x1b]133;D;2\x07' });
  assert.deepEqual(await waitFor(page, 'commandCompleted'), [{ type: 'commandCompleted', exitCode: 2 }]);
});

test('appearance applies; its shortcuts give appShortcut and no input; Ctrl+Tab gives tabShortcut', async () => {
  const page = await open();
  await send(page, { type: 'appearance', locale: 'de', buffer: 'Terminalverlauf', shortcuts: [{ action: 'NewTab', key: 84, modifiers: 6 }],
    options: { FontFamily: 'monospace', FontSize: 20, Foreground: '#ffffff', Background: '#000000', BackgroundOpacity: 100 } });
  assert.equal(await page.evaluate(() => document.documentElement.lang + ' ' + document.getElementById('terminal').ariaLabel), 'de Terminalverlauf');
  await page.keyboard.press('Control+Shift+T');
  assert.deepEqual(await waitFor(page, 'appShortcut'), [{ type: 'appShortcut', action: 'NewTab' }]);
  await page.keyboard.press('Control+Tab');
  await page.keyboard.press('Control+Shift+PageUp');
  assert.deepEqual(await waitFor(page, 'tabShortcut'), [{ type: 'tabShortcut', direction: 1, move: false }, { type: 'tabShortcut', direction: -1, move: true }]);
  assert.equal((await posted(page)).filter(message => message.type === 'input').length, 0);
});

test('copy then copied clears the selection; paste data comes back as input', async () => {
  const page = await open();
  await send(page, { type: 'output', data: 'copy me' });
  await page.evaluate(() => term.selectAll());
  await page.keyboard.press('Control+Shift+C');
  const [copy] = await waitFor(page, 'copy');
  assert.match(copy.data, /copy me/);
  await send(page, { type: 'copied', selectionVersion: copy.selectionVersion });
  assert.equal(await page.evaluate(() => term.hasSelection()), false);
  await page.keyboard.press('Control+Shift+V');
  await waitFor(page, 'paste');
  await send(page, { type: 'paste', data: 'pasted' });
  assert.deepEqual(await waitFor(page, 'input'), [{ type: 'input', data: 'pasted' }]);
});

test('a smaller viewport then layout gives resize', async () => {
  const page = await open();
  const [ready] = await waitFor(page, 'ready');
  await page.setViewportSize({ width: 400, height: 200 });
  await send(page, { type: 'layout' });
  await page.waitForFunction(() => chrome.webview.posted.at(-1).type === 'resize');
  const resize = (await posted(page)).at(-1);
  assert.ok(resize.cols < ready.cols && resize.rows < ready.rows);
});

test('Ctrl+Shift and the wheel give opacity', async () => {
  const page = await open();
  await page.mouse.move(100, 100);
  await page.keyboard.down('Control');
  await page.keyboard.down('Shift');
  await page.mouse.wheel(0, -100);
  assert.deepEqual(await waitFor(page, 'opacity'), [{ type: 'opacity', steps: 1 }]);
});
