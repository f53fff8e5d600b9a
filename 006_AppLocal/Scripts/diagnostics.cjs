'use strict';
// One TypeScript diagnostic in the shape App.Local reads: {filePath,line,column,code,category,message}.
const path = require('path');

function toDiagnostic(ts, d) {
  const out = {
    filePath: null,
    line: null,
    column: null,
    code: 'TS' + d.code,
    category: ts.DiagnosticCategory[d.category],
    message: ts.flattenDiagnosticMessageText(d.messageText, '\n'),
  };
  if (d.file && typeof d.start === 'number') {
    const pos = d.file.getLineAndCharacterOfPosition(d.start);
    out.filePath = path.resolve(d.file.fileName);
    out.line = pos.line + 1;
    out.column = pos.character + 1;
  }
  return out;
}

module.exports = { toDiagnostic };
