/*
 * Stands in for the phone's page of the relay: what the page does after the phone opens the
 * program's link. Usage: node phone.js LINK FILE.jpg [--other-id]
 * It takes the session id, invite and key from the link's fragment, pairs with the invite,
 * encrypts the file with AES-256-GCM (12-byte random nonce, associated data
 * "<session id>/<photo id>", payload = nonce + ciphertext + 16-byte tag) and uploads it under a
 * random 22-character base64url photo id, which it prints. --other-id seals the payload for
 * another photo id than the one it is uploaded under, so the program must refuse it.
 * To trust a self-signed relay, set NODE_EXTRA_CA_CERTS to its certificate file.
 */
'use strict';
const https = require('https');
const crypto = require('crypto');
const fs = require('fs');

const [link, file, flag] = process.argv.slice(2);
const [session, invite, secret] = new URL(link).hash.slice(1).split('.');
const api = new URL('api/', link);

function request(op, key, body, photo) {
  const url = new URL(api);
  url.search = new URLSearchParams(Object.assign({ op, s: session }, photo ? { p: photo } : {})).toString();
  return new Promise((resolve, reject) => {
    const req = https.request(url, { method: 'POST', headers: { 'X-Wiz-Protocol': '2', 'X-Wiz-Key': key, 'Content-Length': body.length } }, res => {
      const chunks = [];
      res.on('data', chunk => chunks.push(chunk));
      res.on('end', () => res.statusCode < 300 ? resolve(Buffer.concat(chunks).toString()) : reject(new Error(op + ': HTTP ' + res.statusCode)));
    });
    req.on('error', reject);
    req.end(body);
  });
}

(async () => {
  const access = await request('pair', invite, Buffer.alloc(0));
  const photo = crypto.randomBytes(16).toString('base64url');
  const sealedFor = flag === '--other-id' ? crypto.randomBytes(16).toString('base64url') : photo;
  const nonce = crypto.randomBytes(12);
  const cipher = crypto.createCipheriv('aes-256-gcm', Buffer.from(secret, 'base64url'), nonce);
  cipher.setAAD(Buffer.from(session + '/' + sealedFor, 'ascii'));
  const sealed = Buffer.concat([nonce, cipher.update(fs.readFileSync(file)), cipher.final(), cipher.getAuthTag()]);
  await request('upload', access, sealed, photo);
  console.log(photo);
})().catch(error => { console.error(error.message); process.exit(1); });
