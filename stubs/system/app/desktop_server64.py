# Stand-in for the CRM's bundled backend, speaking what the launcher expects of it: it serves on
# 127.0.0.1:--port, prints SHCRM_READY once it serves (SHCRM_ERROR <reason> and exit 1 when it
# cannot), serves a small /login page, logs requests to stderr, and exits on STOP or closed input.
import argparse
import http.server
import os
import sys
import threading

LOGIN = b"<!doctype html><html><head><meta charset='utf-8'><title>ObmeDex CRM</title></head><body><h1>ObmeDex CRM</h1><form method='post'><input name='user'><input name='password' type='password'><button>Login</button></form></body></html>"


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/login":
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(LOGIN)))
        self.end_headers()
        self.wfile.write(LOGIN)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    port = parser.parse_args().port
    os.makedirs(os.environ["CRM_DATA_DIR"], exist_ok=True)
    try:
        server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    except OSError as failure:
        print("SHCRM_ERROR 127.0.0.1:%d: %s" % (port, failure.strerror), flush=True)
        return 1
    threading.Thread(target=server.serve_forever, daemon=True).start()
    print("SHCRM_READY", flush=True)
    for line in sys.stdin:
        if line.strip() == "STOP":
            break
    server.shutdown()
    return 0


if __name__ == "__main__":
    sys.exit(main())
