#!/usr/bin/env python3
# Stand-in for the remote test-running web service. The real service runs the
# uploaded NUnit tests on devices and is not rebuilt here; this small server
# only mimics its HTTP interface so the command-line tool can be tried and
# tested locally. Tests "run" instantly: a test fails when its name contains
# "Fail", every other test passes.
#
# Usage: python3 stubs/service.py PORT   (listens on 127.0.0.1:PORT)
# Routes match the last path segment(s) under any base path, e.g. /ci/check_hash.
import hashlib
import html
import io
import json
import re
import sys
import threading
import time
import uuid
import xml.etree.ElementTree as ET
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

FILES = {}  # sha256 hex -> bytes
RUNS = {}   # run id -> dict(tests, app_filename, test_parameters, polls, base)
LOCK = threading.Lock()


def parse_multipart(body, content_type):
    """Return a list of (name, filename or None, bytes) for each part."""
    m = re.search(r'boundary="?([^";]+)"?', content_type or "")
    if not m:
        return []
    parts = []
    for chunk in body.split(b"--" + m.group(1).encode())[1:]:
        if chunk.startswith(b"--"):
            break
        head, _, data = chunk.lstrip(b"\r\n").partition(b"\r\n\r\n")
        if data.endswith(b"\r\n"):
            data = data[:-2]
        head = head.decode("utf-8", "replace")
        name = re.search(r'\bname="?([^";\r\n]*)"?', head)
        filename = re.search(r'\bfilename="?([^";\r\n]*)"?', head)
        if name:
            parts.append((name.group(1), filename.group(1) if filename else None, data))
    return parts


def select_tests(params):
    """All method chunks as (assembly file name, target), filtered by -run=."""
    tests = []
    for assembly, chunks in ((params.get("tests") or {}).get("method") or {}).items():
        for chunk in chunks:
            tests.append((chunk.get("assembly_file_name") or assembly, chunk["test_target"]))
    m = re.search(r'-run="?([^"\s]*)"?', str(params.get("nunit_parameters") or ""))
    if m and m.group(1):
        names = [n.strip() for n in m.group(1).split(",") if n.strip()]
        tests = [t for t in tests if any(
            t[1] == n or t[1].startswith(n + ".") or t[1].startswith(n + "(") for n in names)]
    return tests


def nunit_xml(assembly, targets):
    failures = sum("Fail" in t for t in targets)
    ok = failures == 0
    root = ET.Element("test-results", {
        "name": assembly, "total": str(len(targets)), "errors": "0",
        "failures": str(failures), "not-run": "0", "inconclusive": "0", "ignored": "0",
        "skipped": "0", "invalid": "0", "date": time.strftime("%Y-%m-%d"),
        "time": time.strftime("%H:%M:%S")})
    suite = ET.SubElement(root, "test-suite", {
        "type": "Assembly", "name": assembly, "executed": "True",
        "result": "Success" if ok else "Failure", "success": str(ok), "time": "0"})
    results = ET.SubElement(suite, "results")
    for target in targets:
        passed = "Fail" not in target
        case = ET.SubElement(results, "test-case", {
            "name": target, "executed": "True", "result": "Success" if passed else "Failure",
            "success": str(passed), "time": "0"})
        if not passed:
            failure = ET.SubElement(case, "failure")
            ET.SubElement(failure, "message").text = "Stand-in service: test name contains Fail"
    return ET.tostring(root, encoding="utf-8", xml_declaration=True)


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("service: %s %s\n" % (self.command, self.path))

    def send(self, code, body, ctype="application/json"):
        if ctype == "application/json":
            body = json.dumps(body).encode()
        elif isinstance(body, str):
            body = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def url(self, base, rest):
        return "http://127.0.0.1:%d%s/%s" % (self.server.server_address[1], base, rest)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = urlsplit(self.path).path.rstrip("/")
        base, _, last = path.rpartition("/")
        try:
            if last == "check_hash":
                hashes = json.loads(body or b"{}").get("hashes") or []
                with LOCK:
                    return self.send(200, {h: h.lower() in FILES for h in hashes})
            if last in ("upload2", "anonymous_uploads"):
                return self.upload(body, base, last == "anonymous_uploads")
            if last == "status":
                return self.status(json.loads(body or b"{}").get("id"))
        except (ValueError, KeyError, TypeError, AttributeError) as e:
            return self.send(400, {"error": "bad request: %s" % e})
        self.send(404, {"error": "not found"})

    def do_GET(self):
        segs = urlsplit(self.path).path.rstrip("/").split("/")
        if len(segs) >= 3 and segs[-3] == "runs":
            run_id, what = segs[-2], segs[-1]
            if what == "status":
                return self.status(run_id)
            with LOCK:
                run = RUNS.get(run_id)
            if run and what == "launch":
                return self.send(200, "<html><body><h1>Run %s received</h1><p>App: %s</p>"
                                 "<p>Tests: %d</p></body></html>" % (
                                     run_id, html.escape(run["app_filename"]), len(run["tests"])),
                                 "text/html; charset=utf-8")
            if run and what == "nunit.zip":
                by_assembly = {}
                for assembly, target in run["tests"]:
                    by_assembly.setdefault(assembly, []).append(target)
                buf = io.BytesIO()
                with zipfile.ZipFile(buf, "w") as zf:
                    for assembly, targets in by_assembly.items():
                        name = assembly[:-4] if assembly.lower().endswith(".dll") else assembly
                        zf.writestr(name + ".xml", nunit_xml(assembly, targets))
                return self.send(200, buf.getvalue(), "application/zip")
        self.send(404, {"error": "not found"})

    def upload(self, body, base, anonymous):
        fields, blobs = {}, {}
        for name, filename, data in parse_multipart(body, self.headers.get("Content-Type")):
            if name in ("app_file", "dsym_file", "files"):
                if filename is not None:
                    digest = hashlib.sha256(data).hexdigest()
                    blobs[digest] = data
                else:
                    digest = data.decode().strip().lower()
                    with LOCK:
                        known = digest in FILES or digest in blobs
                    if not known:
                        return self.send(400, {"error": "unknown file hash %s" % digest})
                fields.setdefault(name, []).append(digest)
            else:
                fields.setdefault(name, []).append(data.decode("utf-8", "replace"))
        if not anonymous and not "".join(fields.get("api_key", [])).strip():
            return self.send(401, {"error": "api_key is required"})
        if "app_file" not in fields:
            return self.send(400, {"error": "app_file is required"})
        params = json.loads((fields.get("test_parameters") or ["{}"])[0] or "{}")
        run_id = uuid.uuid4().hex
        with LOCK:
            FILES.update(blobs)
            RUNS[run_id] = {"tests": select_tests(params), "test_parameters": params, "polls": 0,
                            "app_filename": (fields.get("app_filename") or [""])[0], "base": base}
        if not anonymous:
            return self.send(200, {"id": run_id})
        self.send(200, {"id": run_id, "status_url": self.url(base, "runs/%s/status" % run_id),
                        "launch_url": self.url(base, "runs/%s/launch" % run_id)})

    def status(self, run_id):
        with LOCK:
            run = RUNS.get(run_id)
            if run:
                run["polls"] += 1
        if not run:
            return self.send(404, {"error": "unknown run id %s" % run_id})
        if run["polls"] == 1:
            return self.send(200, {"id": run_id, "status": "running",
                                   "status_description": "Running tests"})
        n = len(run["tests"])
        failed = sum("Fail" in t for _, t in run["tests"])
        self.send(200, {
            "id": run_id, "status": "finished", "status_description": "Finished",
            "share_link": self.url(run["base"], "runs/%s/launch" % run_id),
            "nunit_reports_url": self.url(run["base"], "runs/%s/nunit.zip" % run_id),
            "ui_test_data": {"scenarios": {"total": n, "passed": n - failed, "failed": failed,
                                           "skipped": 0}, "steps": {"total": n}}})


if __name__ == "__main__":
    port = int(sys.argv[1])
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("listening on http://127.0.0.1:%d" % port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
