// Stand-in do companion: o servico de verdade e outro programa, que este projeto nao tem.
// So responde o que a bandeja e o navegador chamam, em 127.0.0.1:8788; nao guarda contas.
import http from 'node:http';

const PAINEL = '<!doctype html><meta charset="utf-8"><title>Painel</title><h1>Painel</h1><p>Stand-in do companion: nenhuma conta.</p>';

function json(res, status, obj) {
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8' });
  res.end(JSON.stringify(obj));
}

const servidor = http.createServer((req, res) => {
  const comHeader = req.headers['x-companion'] === '1';
  console.log(req.method + ' ' + req.url + (comHeader ? ' (X-Companion)' : ''));
  req.resume();
  if (req.method === 'GET' && req.url === '/') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(PAINEL);
  } else if (req.method === 'GET' && req.url === '/api/contas') {
    json(res, 200, []);
  } else if (req.method === 'POST' && req.url === '/api/kick-fechar') {
    if (!comHeader) return json(res, 403, { erro: 'falta o header X-Companion' });
    console.log('pediram para fechar');
    json(res, 200, { ok: true });
  } else {
    json(res, 404, { erro: 'nao existe' });
  }
});

servidor.on('error', (e) => { console.error('erro: ' + e.message); process.exit(1); });
servidor.listen(8788, '127.0.0.1', () => console.log('ouvindo em http://127.0.0.1:8788'));
