// Stand-in for the backend's device pairing command. It reads {"origin"} on standard input and the
// settings from the file that CODE_REMOTE_MANAGER_CONFIG_PATH names, refuses an origin that
// allowedOrigins lacks, and makes a fresh random code of three groups of four characters from
// digits and capitals without I, L, O and U, valid for five minutes. The pending pairing is kept,
// with the code hashed, in pending-pairings.json under the settings' dataDir, and
// {"code","expiresAt","qrPayload"} is printed; the payload carries origin, code and expiry.
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');

const alphabet = '0123456789ABCDEFGHJKMNPQRSTVWXYZ';

function fail(code) {
  console.error(code);
  process.exit(1);
}

let input = '';
process.stdin.setEncoding('utf8');
process.stdin.on('data', (chunk) => { input += chunk; });
process.stdin.on('end', () => {
  let origin;
  let settings;
  try {
    origin = JSON.parse(input).origin;
    settings = JSON.parse(fs.readFileSync(process.env.CODE_REMOTE_MANAGER_CONFIG_PATH, 'utf8'));
  } catch {
    fail('pairing_input_invalid');
  }
  if (typeof origin !== 'string' || !Array.isArray(settings.allowedOrigins) || !settings.allowedOrigins.includes(origin)) {
    fail('pairing_origin_not_allowed');
  }
  const group = () => Array.from({ length: 4 }, () => alphabet[crypto.randomInt(alphabet.length)]).join('');
  const code = `${group()}-${group()}-${group()}`;
  const expiresAt = new Date(Date.now() + 5 * 60 * 1000).toISOString();
  const qrPayload = `crm-pair:v1:${Buffer.from(JSON.stringify({ origin, code, expiresAt })).toString('base64url')}`;

  const pendingPath = path.join(settings.dataDir, 'pending-pairings.json');
  let pending = [];
  try {
    pending = JSON.parse(fs.readFileSync(pendingPath, 'utf8')).filter((entry) => Date.parse(entry.expiresAt) > Date.now());
  } catch {}
  pending.push({ codeHash: crypto.createHash('sha256').update(code).digest('hex'), origin, expiresAt });
  fs.mkdirSync(settings.dataDir, { recursive: true });
  fs.writeFileSync(pendingPath, JSON.stringify(pending, null, 2));
  process.stdout.write(JSON.stringify({ code, expiresAt, qrPayload }));
});
