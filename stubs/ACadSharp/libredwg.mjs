// Stands in for the ACadSharp library's DWG reading: node libredwg.mjs <in.dwg> <out.dxf>
import { readFileSync, writeFileSync } from 'node:fs';
import { LibreDwg } from '@mlightcad/libredwg-web';

const lib = await LibreDwg.create();
const dwg = readFileSync(process.argv[2]);
const dxf = lib.dwg_write_dxf(dwg.buffer.slice(dwg.byteOffset, dwg.byteOffset + dwg.byteLength));
if (!dxf) {
  console.error('cannot convert ' + process.argv[2]);
  process.exit(1);
}
writeFileSync(process.argv[3], dxf);
