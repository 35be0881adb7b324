/*
 * Stands in for the relay that on a real install is a PHP package on the user's own web server:
 * an HTTPS server on 127.0.0.1 speaking the protocol of src/PhoneSession.cs, plus the phone's
 * side (pairing with the invite, uploading a payload under a photo id). Everything is kept in
 * memory. Usage: node server.js PORT (0 picks a free port). At start it makes a self-signed
 * certificate with openssl and prints the address and the certificate file, so a caller can
 * trust it.
 *
 * Every request is {site}api/?op=OP&s=SESSION[&p=PHOTO] with X-Wiz-Protocol: 2 and, but for
 * start, the key of its op in X-Wiz-Key:
 *   start        body "invite\nrefresh\naccess"; 201 with X-Wiz-Protocol: 2
 *   rotate-read  refresh key; body "refresh\naccess\ninvite" replaces them (the invite only
 *                while unpaired); the same rotation sent again with the old key is accepted again
 *   next         access key; 204 when nothing waits, else 200 with X-Photo-Id and the payload
 *   ack          access key, p = photo id; removes that photo
 *   close        access key; ends the session
 *   pair         the invite as key, once; answers with the phone's key
 *   upload       the phone's key, p = photo id, body = payload
 * A wrong key gives 401, a closed or unknown session 410, and answers carry X-Wiz-Paired: 1 once
 * a phone has paired.
 */
'use strict';
const https = require('https');
const crypto = require('crypto');
const fs = require('fs');
const os = require('os');
const path = require('path');
const { execFileSync } = require('child_process');

const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'wiz-relay-'));
const certFile = path.join(dir, 'cert.pem');
const keyFile = path.join(dir, 'key.pem');
execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '2', '-subj', '/CN=127.0.0.1',
  '-addext', 'subjectAltName=IP:127.0.0.1', '-keyout', keyFile, '-out', certFile], { stdio: 'ignore' });
const tls = { key: fs.readFileSync(keyFile), cert: fs.readFileSync(certFile) };
fs.unlinkSync(keyFile);

const token = /^[A-Za-z0-9_-]{16,}$/;
// Session and photo ids are 16 random bytes in base64url.
const shortId = /^[A-Za-z0-9_-]{22}$/;
const sessions = new Map();

function handle(req, body, res) {
  const url = new URL(req.url, 'https://127.0.0.1');
  const op = url.searchParams.get('op'), id = url.searchParams.get('s') || '', photo = url.searchParams.get('p');
  const key = req.headers['x-wiz-key'];
  const session = sessions.get(id);
  const reply = (status, headers = {}, data) => {
    if (session && session.paired) headers['X-Wiz-Paired'] = '1';
    res.writeHead(status, headers);
    res.end(data);
  };
  if (!url.pathname.endsWith('/api/')) return reply(404);
  if (req.headers['x-wiz-protocol'] !== '2') return reply(426);
  const lines = body.toString('ascii').split('\n');
  if (op === 'start') {
    if (!shortId.test(id) || lines.length !== 3 || !lines.every(t => token.test(t))) return reply(400);
    if (sessions.has(id)) return reply(409);
    sessions.set(id, { invite: lines[0], refresh: lines[1], access: lines[2], paired: false, photos: new Map() });
    return reply(201, { 'X-Wiz-Protocol': '2' });
  }
  if (!session) return reply(410);
  switch (op) {
    case 'rotate-read':
      if (lines.length !== 3 || !lines.every(t => token.test(t))) return reply(400);
      if (key === session.refresh) {
        session.previous = { refresh: key, rotation: body.toString('ascii') };
        [session.refresh, session.access] = lines;
        if (!session.paired) session.invite = lines[2];
        return reply(200);
      }
      // A repeated rotation whose answer was lost: same old key, same proposal.
      if (session.previous && key === session.previous.refresh && body.toString('ascii') === session.previous.rotation) return reply(200);
      return reply(401);
    case 'next':
    case 'ack':
    case 'close':
      if (key !== session.access) return reply(401);
      if (op === 'close') { sessions.delete(id); return reply(200); }
      if (op === 'ack') { session.photos.delete(photo); return reply(200); }
      if (session.photos.size === 0) return reply(204);
      const [first, payload] = session.photos.entries().next().value;
      return reply(200, { 'X-Photo-Id': first, 'Content-Type': 'application/octet-stream' }, payload);
    case 'pair':
      if (session.paired || key !== session.invite) return reply(401);
      session.paired = true;
      session.phone = crypto.randomBytes(32).toString('base64url');
      return reply(200, { 'Content-Type': 'text/plain' }, session.phone);
    case 'upload':
      if (key !== session.phone) return reply(401);
      if (!shortId.test(photo || '') || body.length <= 28) return reply(400);
      session.photos.set(photo, body);
      return reply(201);
    default:
      return reply(400);
  }
}

const server = https.createServer(tls, (req, res) => {
  const chunks = [];
  req.on('data', chunk => chunks.push(chunk));
  req.on('end', () => handle(req, Buffer.concat(chunks), res));
});
server.listen(Number(process.argv[2] || 0), '127.0.0.1', () => {
  console.log('site https://127.0.0.1:' + server.address().port + '/wiz');
  console.log('certificate ' + certFile);
});
for (const signal of ['SIGINT', 'SIGTERM']) process.on(signal, () => { fs.rmSync(dir, { recursive: true, force: true }); process.exit(0); });
