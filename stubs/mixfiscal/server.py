#!/usr/bin/env python3
"""Stand-in for the MixFiscal web API, for CORE's tests and example on this machine.

Answers GET /v1/consultas/produtos_mix/icms and /pis from catalogue.json beside this file: by `ean`
(leading zeros trimmed) or by `descricao` (contained, case-insensitive), always with a JSON array,
empty when nothing matches. A request whose X-API-Key is not MIXFISCAL_STUB_TOKEN gets 401. Serves
the catalogue's images under /imagens/, and gives url_imagem as an address of this server.
"""
import json
import os
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
HOST = os.environ.get("MIXFISCAL_STUB_HOST", "127.0.0.1")
PORT = int(os.environ.get("MIXFISCAL_STUB_PORT", "5545"))
TOKEN = os.environ.get("MIXFISCAL_STUB_TOKEN", "mixfiscal-stub-token")
RECORDS = {"/v1/consultas/produtos_mix/icms": "icms", "/v1/consultas/produtos_mix/pis": "pis"}


def find(products, query):
    ean = query.get("ean", [""])[0].lstrip("0")
    text = query.get("descricao", [""])[0].strip().upper()
    if ean:
        return [p for p in products if p["ean"].lstrip("0") == ean]
    if text:
        return [p for p in products if text in p["icms"].get("descritivo_produto", "").upper()]
    return []


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path.startswith("/imagens/"):
            return self.image(os.path.basename(url.path))
        if url.path not in RECORDS:
            return self.reply(404, {"erro": "rota desconhecida"})
        if self.headers.get("X-API-Key") != TOKEN:
            return self.reply(401, {"erro": "X-API-Key invalida"})
        with open(os.path.join(HERE, "catalogue.json"), encoding="utf-8") as f:
            products = json.load(f)["produtos"]
        record = RECORDS[url.path]
        base = f"http://{self.headers.get('Host', f'{HOST}:{PORT}')}"
        found = []
        for product in find(products, parse_qs(url.query)):
            if record in product:
                item = dict(product[record])
                if item.get("url_imagem", "").startswith("/"):
                    item["url_imagem"] = base + item["url_imagem"]
                found.append(item)
        self.reply(200, found)

    def image(self, name):
        path = os.path.join(HERE, "imagens", name)
        if not os.path.isfile(path):
            return self.reply(404, {"erro": "imagem nao encontrada"})
        with open(path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "image/png")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def reply(self, status, value):
        body = json.dumps(value, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer((HOST, PORT), Handler).serve_forever()
