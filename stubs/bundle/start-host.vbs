// Stand-in for the installer's start-host.vbs, written in JavaScript for the wscript.exe stand-in.
// Run plain, it starts itself again in the background, detached and with its output closed, and
// returns at once. Run with "serve", it is the host stand-in: GET /health on 127.0.0.1:43110
// answers 200, and 127.0.0.1:43111 serves a page.
const http = require('http');
const { spawn } = require('child_process');

if (process.argv[2] !== 'serve') {
  spawn(process.execPath, [__filename, 'serve'], { detached: true, stdio: 'ignore' }).unref();
} else {
  http.createServer((request, response) => {
    const healthy = request.method === 'GET' && request.url === '/health';
    response.writeHead(healthy ? 200 : 404, { 'Content-Type': 'application/json' });
    response.end(JSON.stringify(healthy ? { status: 'ok' } : { error: 'not_found' }));
  }).listen(43110, '127.0.0.1');
  http.createServer((request, response) => {
    response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    response.end('<!doctype html><title>Code Remote Manager</title><h1>Code Remote Manager</h1><p>The host stand-in is running.</p>');
  }).listen(43111, '127.0.0.1');
}
