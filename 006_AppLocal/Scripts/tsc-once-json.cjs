'use strict';
// Type-checks the react-app in the working directory once (tsc --noEmit) with the project's own
// TypeScript and prints one JSON line:
//   {"type":"diagnostics","diagnostics":[{filePath,line,column,code,category,message}]}
// Run by App.Local's NodeProcessAccessor (EnsureDependenciesAndTypecheckAsync). Extra arguments such
// as --ride-run-marker=... are ignored.
const path = require('path');
const { createRequire } = require('module');
const { toDiagnostic } = require('./diagnostics.cjs');

const cwd = process.cwd();
const projectRequire = createRequire(path.join(cwd, 'package.json'));


let ts;
try {
  ts = projectRequire('typescript');
} catch (err) {
  process.stderr.write('TypeScript is not installed in ' + cwd + ': ' + err.message + '\n');
  process.exit(1);
}

const diagnostics = [];
const configPath = ts.findConfigFile(cwd, ts.sys.fileExists, 'tsconfig.json');
if (!configPath) {
  diagnostics.push({ filePath: null, line: null, column: null, code: null, category: 'Error', message: 'tsconfig.json not found in ' + cwd });
} else {
  const configErrors = [];
  const parsed = ts.getParsedCommandLineOfConfigFile(configPath, { noEmit: true }, {
    ...ts.sys,
    onUnRecoverableConfigFileDiagnostic: (d) => configErrors.push(d),
  });
  if (parsed) {
    const program = ts.createProgram({
      rootNames: parsed.fileNames,
      options: parsed.options,
      projectReferences: parsed.projectReferences,
    });
    configErrors.push(...parsed.errors, ...ts.getPreEmitDiagnostics(program));
  }
  for (const d of configErrors) diagnostics.push(toDiagnostic(ts, d));
}

process.stdout.write(JSON.stringify({ type: 'diagnostics', diagnostics }) + '\n');
process.exitCode = diagnostics.some((d) => d.category === 'Error') ? 1 : 0;
