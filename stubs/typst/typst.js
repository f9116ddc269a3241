#!/usr/bin/env node
// Stand-in for the `typst` program (not a Debian package; the typst builds npm serves are
// Typst 0.10, without standard input, `context` or HTML export). It takes the arguments the
// program passes, `typst compile [--root R] [--font-path D] [--features html]
// [--format pdf|html] INPUT|- OUTPUT`, and hands the compile on to the served package
// @myriaddreamin/typst-ts-node-compiler (Typst 0.14). As that HTML export drops grid, stack and
// align with their content, HTML compiles first show them as <div> elements or their bare body.
'use strict';
const fs = require('fs');
const path = require('path');
const { NodeCompiler } = require('@myriaddreamin/typst-ts-node-compiler');

const HTML_PRELUDE =
  '#show grid: it => html.elem("div", attrs: (style: "display: grid; column-gap: 10pt; grid-template-columns: repeat(" + ' +
  'str(if type(it.columns) == array { it.columns.len() } else if type(it.columns) == int { it.columns } else { 1 }) + ", auto)"), ' +
  'it.children.filter(c => c.func() == grid.cell).map(c => html.elem("div", c.body)).join())\n' +
  '#show stack: it => html.elem("div", it.children.filter(c => type(c) == content).map(c => html.elem("div", c)).join())\n' +
  '#show align: it => it.body\n';

function fail(message) {
  process.stderr.write(`error: ${message}\n`);
  process.exit(1);
}

function report(compiler, diagnostics, kind, input) {
  if (!diagnostics) return;
  const lines = compiler.fetchDiagnostics(diagnostics).map(d =>
    `${d.severity === 1 ? 'error' : kind}: ${d.message}${d.path ? ` (${input === '-' ? '<stdin>' : d.path}${d.range ? ':' + d.range : ''})` : ''}\n`);
  process.stderr.write([...new Set(lines)].join(''));
}

function compile(args) {
  const fontPaths = [];
  const features = [];
  const positional = [];
  let root = null;
  let format = null;
  const pdfStandards = [];
  for (let i = 0; i < args.length; i++) {
    const [flag, inline] = args[i].startsWith('--') && args[i].includes('=') ? args[i].split(/=(.*)/s, 2) : [args[i], undefined];
    const value = () => (inline !== undefined ? inline : args[++i]);
    switch (flag) {
      case '--font-path': fontPaths.push(...value().split(path.delimiter).filter(Boolean)); break;
      case '--root': root = value(); break;
      case '--features': features.push(...value().split(',')); break;
      case '--format': case '-f': format = value(); break;
      case '--pdf-standard': pdfStandards.push(...value().split(',').filter(Boolean)); break;
      default:
        if (flag.startsWith('-') && flag !== '-') fail(`unsupported argument '${flag}'`);
        positional.push(flag);
    }
  }
  if (positional.length !== 2) fail('expected an input (or - for standard input) and an output path');
  const [input, output] = positional;
  format = format || path.extname(output).slice(1).toLowerCase() || 'pdf';
  if (format !== 'pdf' && format !== 'html') fail(`unsupported format '${format}'`);
  if (format === 'html' && !features.includes('html')) fail('html export is only available when `--features html` is passed');

  let source;
  try {
    source = input === '-' ? fs.readFileSync(0, 'utf8') : fs.readFileSync(input, 'utf8');
  } catch (e) {
    fail(`input file not found (searched at ${input})`);
  }
  // As with typst itself, the root for absolute paths is the input's folder, or the working
  // folder when the source comes from standard input.
  const workspace = path.resolve(root || (input === '-' ? process.cwd() : path.dirname(input)));
  const compiler = NodeCompiler.create({ workspace, fontArgs: [{ fontPaths }] });

  const result = format === 'html'
    ? compiler.compileHtml({ mainFileContent: HTML_PRELUDE + source })
    : compiler.compile({ mainFileContent: source });
  report(compiler, result.takeWarnings(), 'warning', input);
  if (result.hasError()) {
    report(compiler, result.takeError() || result.takeDiagnostics(), 'error', input);
    process.exit(1);
  }
  const bytes = format === 'html' ? Buffer.from(compiler.html(result.result), 'utf8') : compiler.pdf(result.result, pdfStandards.length ? { pdfStandard: pdfStandards[0] } : undefined);
  fs.writeFileSync(output, bytes);
}

const [command, ...rest] = process.argv.slice(2);
if (command === '--version' || command === '-V') {
  const version = require('@myriaddreamin/typst-ts-node-compiler/package.json').version;
  process.stdout.write(`typst stand-in (typst-ts-node-compiler ${version})\n`);
} else if (command === 'compile' || command === 'c') {
  compile(rest);
} else {
  fail(`unsupported command '${command ?? ''}'; this stand-in runs 'typst compile' only`);
}
