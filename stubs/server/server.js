// Stand-in for AldeLix's bundled Node.js service (the web UI and its transcoding), which is not in this
// repository. It serves one page that drives every message the desktop host handles and lists what the
// host calls back. Node's own http module only; the host starts it with PORT set.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');

const port = Number(process.env.PORT) || 3000;
const pagePath = path.join(__dirname, 'app.html');

const server = http.createServer((req, res) => {
  const { pathname } = new URL(req.url, 'http://localhost');
  if (req.method !== 'GET' || pathname !== '/') {
    res.writeHead(404, { 'Content-Type': 'text/plain; charset=utf-8' });
    res.end('Not found');
    return;
  }
  fs.readFile(pagePath, (err, page) => {
    if (err) {
      res.writeHead(500, { 'Content-Type': 'text/plain; charset=utf-8' });
      res.end('The page could not be read.');
      return;
    }
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8', 'Cache-Control': 'no-store' });
    res.end(page);
  });
});

server.listen(port, '127.0.0.1', () => {
  console.log(`AldeLix service stand-in listening on http://localhost:${port}`);
});
