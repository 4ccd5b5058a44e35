const test = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const path = require('path');
const readline = require('readline');
const { spawn } = require('child_process');
const server = path.join(__dirname, '..', 'stubs', 'server');

function helper(url, t) {
  const app = path.join(fs.mkdtempSync('/tmp/dalgona-'), 'app');
  fs.mkdirSync(app);
  const child = spawn('node', [path.join(__dirname, '../main.cjs')], { cwd: app, env: { ...process.env, DALGONA_SERVER: url } });
  t.after(() => child.stdin.end());
  const lines = readline.createInterface({ input: child.stdout })[Symbol.asyncIterator]();
  const ask = async (action) => {
    child.stdin.write(JSON.stringify({ action }) + '\n');
    const replies = [];
    do replies.push(JSON.parse((await lines.next()).value));
    while (!['done', 'error', 'started'].includes(replies.at(-1).type));
    return replies;
  };
  return { game: path.join(app, '../local/game'), lines, ask };
}

test('repair and play against the file server', async (t) => {
  const http = spawn('python3', ['-u', '-m', 'http.server', '0', '--bind', '127.0.0.1'], { cwd: server });
  t.after(() => http.kill());
  const port = (await readline.createInterface({ input: http.stdout })[Symbol.asyncIterator]().next()).value.match(/port (\d+)/)[1];
  const { game, lines, ask } = helper(`http://127.0.0.1:${port}/`, t);
  assert.deepStrictEqual(JSON.parse((await lines.next()).value), { type: 'online' });
  assert.deepStrictEqual((await ask('repair')).at(-1), { type: 'done', replaced: 2 });

  fs.writeFileSync(path.join(game, 'data/level1.txt'), 'changed');
  fs.rmSync(path.join(game, 'game.sh'));
  assert.deepStrictEqual((await ask('repair')).map((r) => r.replaced ?? r.type), ['progress', 'progress', 2]);
  assert.match(fs.readFileSync(path.join(game, 'data/level1.txt'), 'utf8'), /level/);

  assert.deepStrictEqual((await ask('play')).at(-1), { type: 'started' });
  for (let i = 0; i < 50 && !fs.existsSync(path.join(game, 'played.txt')); i++) await new Promise((r) => setTimeout(r, 100));
  assert.ok(fs.existsSync(path.join(game, 'played.txt')));
});

test('an error comes back when the server does not answer', async (t) => {
  const { lines, ask } = helper('http://127.0.0.1:9/', t);
  await lines.next();
  assert.match((await ask('play'))[0].message, /fetch failed/);
});
