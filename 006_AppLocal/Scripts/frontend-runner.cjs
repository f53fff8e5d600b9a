'use strict';
// Runs the Vite dev server for the react-app in the working directory, with a TypeScript watch
// (noEmit) beside it. Started by App.Local's NodeProcessAccessor.RunFrontendAsync, which reads these
// JSON lines from stdout (everything else is passed through as log text):
//   {"type":"started","url":"http://127.0.0.1:5173"}
//   {"type":"vite-error","message":"..."}
//   {"type":"diagnostics","diagnostics":[{filePath,line,column,code,category,message}]}
// VITE_* variables (VITE_API_URL among them) come from the environment. Extra arguments such as
// --ride-run-marker=... only tag the process for App.Local's cleanup and are ignored.
const path = require('path');
const { createRequire } = require('module');
const { toDiagnostic } = require('./diagnostics.cjs');
const { pathToFileURL } = require('url');

const cwd = process.cwd();
const projectRequire = createRequire(path.join(cwd, 'package.json'));
const ansi = /\x1B\[[0-9;]*[A-Za-z]/g;

function emit(obj) {
  process.stdout.write(JSON.stringify(obj) + '\n');
}


// Emits one diagnostics snapshot per compilation (an empty list when clean), so App.Local can
// replace the previous set each time.
function startTypeCheck() {
  let ts;
  try {
    ts = projectRequire('typescript');
  } catch {
    emit({ type: 'diagnostics', diagnostics: [] });
    return;
  }
  const configPath = ts.findConfigFile(cwd, ts.sys.fileExists, 'tsconfig.json');
  if (!configPath) {
    emit({ type: 'diagnostics', diagnostics: [] });
    return;
  }

  let pending = [];
  const host = ts.createWatchCompilerHost(
    configPath,
    { noEmit: true },
    ts.sys,
    ts.createSemanticDiagnosticsBuilderProgram,
    (d) => pending.push(toDiagnostic(ts, d)),
    (status, _newLine, _options, errorCount) => {
      // A "Found N errors" status carries the count and closes one compilation.
      if (typeof errorCount === 'number') {
        emit({ type: 'diagnostics', diagnostics: pending });
        pending = [];
      } else {
        pending = [];
      }
    });
  ts.createWatchProgram(host);
}

async function startVite() {
  // The CommonJS entry, imported, may expose its members only on `default`.
  const mod = await import(pathToFileURL(projectRequire.resolve('vite')).href);
  const vite = mod.createLogger ? mod : mod.default;
  const logger = vite.createLogger();
  const logError = logger.error.bind(logger);
  logger.error = (msg, options) => {
    emit({ type: 'vite-error', message: String(msg).replace(ansi, '').trim() });
    logError(msg, options);
  };

  const server = await vite.createServer({ root: cwd, customLogger: logger, clearScreen: false });
  await server.listen();
  server.printUrls();

  const urls = server.resolvedUrls || { local: [], network: [] };
  const url = urls.local[0] || urls.network[0] || `http://localhost:${server.config.server.port}/`;
  emit({ type: 'started', url: url.replace(/\/$/, '') });

  const stop = () => server.close().finally(() => process.exit(0));
  process.on('SIGTERM', stop);
  process.on('SIGINT', stop);
}

startVite()
  .then(startTypeCheck)
  .catch((err) => {
    emit({ type: 'vite-error', message: String((err && err.stack) || err).replace(ansi, '') });
    process.exit(1);
  });
