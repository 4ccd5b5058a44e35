// The launcher's helper: one JSON object a line on stdin and stdout.
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const readline = require('readline');
const { spawn } = require('child_process');

const game = path.resolve('..', 'local', 'game');
const send = (message) => process.stdout.write(JSON.stringify(message) + '\n');
const sha1 = (data) => crypto.createHash('sha1').update(data).digest('hex');

async function download(name) {
  const response = await fetch(new URL(name, process.env.DALGONA_SERVER));
  if (!response.ok) throw new Error(`${name}: HTTP ${response.status}`);
  return Buffer.from(await response.arrayBuffer());
}

// manifest.json: {"start": file, "files": {file: SHA-1}}
async function check() {
  const manifest = JSON.parse(await download('manifest.json'));
  const names = Object.keys(manifest.files);
  let replaced = 0;
  for (const [i, name] of names.entries()) {
    const file = path.join(game, name);
    if (!fs.existsSync(file) || sha1(fs.readFileSync(file)) != manifest.files[name]) {
      const data = await download(name);
      fs.mkdirSync(path.dirname(file), { recursive: true });
      fs.writeFileSync(file, data, { mode: 0o755 });
      replaced++;
    }
    send({ type: 'progress', file: name, checked: i + 1, total: names.length });
  }
  return { manifest, replaced };
}

const jobs = {
  async repair() {
    const { replaced } = await check();
    send({ type: 'done', replaced });
  },
  async play() {
    const { manifest } = await check();
    const child = spawn(path.join(game, manifest.start), [], { cwd: game, detached: true, stdio: 'ignore' });
    await new Promise((resolve, reject) => child.on('spawn', resolve).on('error', reject));
    child.unref();
    send({ type: 'started' });
  },
};

(async () => {
  fs.mkdirSync(path.resolve('..', 'local'), { recursive: true });
  send({ type: 'online' });
  for await (const line of readline.createInterface({ input: process.stdin })) {
    try {
      await jobs[JSON.parse(line).action]();
    } catch (error) {
      send({ type: 'error', message: error.message });
    }
  }
})();
