#!/usr/bin/env python3
"""Stand-in for the Dynamics 365 Finance & Operations OData service, which can't be had here.

Serves HTTPS on localhost and keeps records in memory, per entity:
  GET    /data/{Entity}?$filter=...&$select=...&$top=N   records that match, as {"value": [...]}
  POST   /data/{Entity}                                  stores the JSON body (201 Created)
  PATCH  /data/{Entity}(Key='v',Key2=3)                  updates the records that match every key (204, 404)
  DELETE /data/{Entity}(Key='v',Key2=3)                  removes them (204, 404)
  POST   /data/$batch                                    multipart/mixed changesets of the requests above
  POST   /api/services/Experlogix/ExperlogixServices/activateBOMVersion and .../ActivateRouteVersion
Usage: d365_server.py PORT CERTFILE KEYFILE [RECORDS.json]   (RECORDS: entity name to a list of records)
"""
import email
import json
import re
import ssl
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

STORE = {}
LOCK = threading.Lock()
REASONS = {200: "OK", 201: "Created", 204: "No Content", 400: "Bad Request", 404: "Not Found"}
LITERAL = r"'(?:[^']|'')*'|[\w.]+'[^']*'|[^\s,']+"
SERVICES = {  # the two services: the entity whose version they activate, and its id field
    "activateBOMVersion": ("BillOfMaterialsVersions", "bomId", "BOMId"),
    "ActivateRouteVersion": ("RouteVersions", "routeId", "RouteId"),
}
SERVICE_FIELDS = {"itemId": "ItemNumber", "configId": "ProductConfigurationId", "colorId": "ProductColorId",
                  "sizeId": "ProductSizeId", "styleId": "ProductStyleId", "siteId": "ProductionSiteId"}


def literal(text):
    """The text of an OData literal: 'text' (with '' for a quote), an enum such as Ns.Type'Value', a number or a bare GUID."""
    if text.startswith("'"):
        return text[1:-1].replace("''", "'")
    enum = re.fullmatch(r"[\w.]+'([^']*)'", text)
    return enum.group(1) if enum else text


def same(stored, wanted):
    """Compares as text, without case, as D365 does; a missing value is empty."""
    return ("" if stored is None else str(stored)).lower() == ("" if wanted is None else str(wanted)).lower()


def matches(record, terms):
    return all(same(record.get(field), value) for field, value in terms)


def parse_filter(text):
    return [(f, literal(v)) for f, v in re.findall(r"(\w+)\s+eq\s+(" + LITERAL + ")", text)]


def parse_keys(text):
    return [(f, literal(v)) for f, v in re.findall(r"(\w+)=(" + LITERAL + ")", text)]


def handle(method, target, body):
    """Runs one request; returns (status, JSON-able body or None)."""
    parts = urlsplit(target)
    path = unquote(parts.path)
    query = {}
    for pair in parts.query.split("&"):
        if pair:
            name, _, value = pair.partition("=")
            query[unquote(name).strip()] = unquote(value).strip()
    service = re.fullmatch(r"/api/services/Experlogix/ExperlogixServices/(\w+)", path)
    if service and service.group(1) in SERVICES and method == "POST":
        return activate(service.group(1), json.loads(body or "{}"))
    found = re.fullmatch(r"/data/(\w+)(?:\((.*)\))?", path)
    if not found:
        return 404, {"error": {"message": "No such resource: " + path}}
    entity, keys = found.group(1), found.group(2)
    with LOCK:
        records = STORE.setdefault(entity, [])
        if method == "GET" and keys is None:
            terms = parse_filter(query.get("$filter", ""))
            chosen = [r for r in records if matches(r, terms)]
            if "$top" in query:
                chosen = chosen[:int(query["$top"])]
            if "$select" in query:
                fields = query["$select"].split(",")
                chosen = [{f: r.get(f) for f in fields} for r in chosen]
            return 200, {"value": chosen}
        if method == "POST" and keys is None:
            record = json.loads(body)
            records.append(record)
            return 201, record
        if method in ("PATCH", "DELETE") and keys is not None:
            terms = parse_keys(keys)
            chosen = [r for r in records if matches(r, terms)]
            if not chosen:
                return 404, {"error": {"message": "No %s record matches (%s)" % (entity, keys)}}
            for record in chosen:
                if method == "DELETE":
                    records.remove(record)
                else:
                    record.update(json.loads(body or "{}"))
            return 204, None
    return 400, {"error": {"message": "Unsupported request: %s %s" % (method, path)}}


def activate(name, args):
    entity, id_arg, id_field = SERVICES[name]
    terms = [(field, args.get(arg)) for arg, field in SERVICE_FIELDS.items()] + [(id_field, args.get(id_arg))]
    with LOCK:
        chosen = [r for r in STORE.get(entity, []) if matches(r, terms)]
        for record in chosen:
            record["IsActive"] = "Yes"
    if not chosen:
        return 200, "No %s version matches %s" % (entity, json.dumps(args))
    return 200, None


def run_batch(content_type, body):
    """Runs every application/http request of a multipart/mixed batch; returns its multipart/mixed answer."""
    message = email.message_from_bytes(b"Content-Type: " + content_type.encode() + b"\r\n\r\n" + body)
    return answer_parts(message.get_payload() if message.is_multipart() else [])


def answer_parts(parts):
    boundary = "batchresponse_%s" % uuid.uuid4()
    out = []
    for part in parts:
        out.append("--%s\r\n" % boundary)
        if part.is_multipart():
            inner_type, inner = answer_parts(part.get_payload())
            out.append("Content-Type: %s\r\n\r\n%s\r\n" % (inner_type, inner))
            continue
        text = part.get_payload(decode=True).decode("utf-8")
        head, _, request_body = text.replace("\r\n", "\n").partition("\n\n")
        method, target = head.split()[0:2]
        status, result = handle(method, target, request_body.strip())
        out.append("Content-Type: application/http\r\nContent-Transfer-Encoding: binary\r\n")
        if part["Content-ID"]:
            out.append("Content-ID: %s\r\n" % part["Content-ID"])
        out.append("\r\nHTTP/1.1 %d %s\r\n" % (status, REASONS.get(status, "Error")))
        if result is not None:
            out.append("Content-Type: application/json; odata.metadata=minimal\r\n\r\n%s\r\n" % json.dumps(result))
        else:
            out.append("\r\n\r\n")
    out.append("--%s--\r\n" % boundary)
    return "multipart/mixed; boundary=%s" % boundary, "".join(out)


class Handler(BaseHTTPRequestHandler):
    def respond(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        if self.command == "POST" and urlsplit(self.path).path == "/data/$batch":
            content_type, text = run_batch(self.headers.get("Content-Type", ""), body)
            status = 200
        else:
            status, result = handle(self.command, self.path, body.decode("utf-8"))
            content_type = "application/json; odata.metadata=minimal"
            if isinstance(result, str):
                content_type, text = "text/plain", result
            else:
                text = "" if result is None else json.dumps(result)
        data = text.encode("utf-8")
        self.send_response(status)
        if data:
            self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = do_PATCH = do_DELETE = respond

    def log_message(self, format, *args):
        sys.stderr.write("%s %s\n" % (self.command, unquote(self.path)))


def main():
    port, cert, key = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    if len(sys.argv) > 4:
        with open(sys.argv[4]) as records:
            STORE.update(json.load(records))
    server = ThreadingHTTPServer(("localhost", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
