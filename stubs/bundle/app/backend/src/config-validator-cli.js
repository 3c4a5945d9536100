// Stand-in for the backend's settings validator: exits 0 only when the file that
// CODE_REMOTE_MANAGER_CONFIG_PATH names holds settings of the shape that ConfigurationMigration
// writes; otherwise it prints what is wrong on standard error and exits 1.
const fs = require('fs');

const isText = (value) => typeof value === 'string' && value.length > 0;
const isObject = (value) => value !== null && typeof value === 'object' && !Array.isArray(value);
const isList = (value, keys) => Array.isArray(value)
  && value.every((entry) => isObject(entry) && isText(entry.id) && keys.every((key) => typeof entry[key] === 'string'))
  && new Set(value.map((entry) => entry.id)).size === value.length;

function problem(settings) {
  if (!isObject(settings)) return 'settings';
  if (settings.schemaVersion !== 1) return 'schemaVersion';
  for (const key of ['engine', 'bindHost', 'dataDir', 'projectsRoot', 'codexCliPath']) {
    if (!isText(settings[key])) return key;
  }
  if (!Number.isInteger(settings.port) || settings.port < 1 || settings.port > 65535) return 'port';
  if (!isObject(settings.permissionCeiling)) return 'permissionCeiling';
  if (!Array.isArray(settings.allowedOrigins) || !settings.allowedOrigins.every(isText)) return 'allowedOrigins';
  if (!isList(settings.accounts, ['label', 'codexHome'])) return 'accounts';
  if (!isList(settings.workspaces, ['label', 'path'])) return 'workspaces';
  return null;
}

let reason;
try {
  reason = problem(JSON.parse(fs.readFileSync(process.env.CODE_REMOTE_MANAGER_CONFIG_PATH, 'utf8')));
} catch (error) {
  reason = error.message;
}
if (reason) {
  console.error(`configuration_invalid: ${reason}`);
  process.exit(1);
}
